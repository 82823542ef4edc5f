/*
 * Registers a file-extension association for the current user in the registry. The extension key's
 * default value names the ProgId, the ProgId key holds the file type description, and its
 * shell\open\command key holds the quoted executable plus an optional argument. A key is written
 * only when its default value differs, and the shell is notified only if at least one value
 * changed. The properties are marked for opt-in JSON serialization.
 */
using Hsp.Extensions.Io;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Briraria.Installer.Common.Helpers
{
	[JsonObject(MemberSerialization.OptIn)]
	[SupportedOSPlatform("windows")]
	public class FileAssociation
	{
		private const int ShcneAssocchanged = 0x08000000;
		private const int ShcnfFlush = 0x00001000;

		[DllImport("Shell32.dll", SetLastError = false)]
		private static extern int SHChangeNotify(int eventId, int flags, nint item1, nint item2);

		[JsonProperty] public string? Extension { get; set; }
		[JsonProperty] public string? ProgId { get; set; }
		[JsonProperty] public string? FileTypeDescription { get; set; }
		[JsonProperty] public string? ExecuteCommand { get; set; }
		[JsonProperty] public string? ExecuteCommandArgument { get; set; }

		/// <summary>
		/// Registers the association for current user.
		/// </summary>
		public void Register(string appFolder, ILogger? logger = null)
		{
			var dirty = false;
			ArgumentNullException.ThrowIfNull(ProgId, nameof(ProgId));
			ArgumentNullException.ThrowIfNull(FileTypeDescription, nameof(FileTypeDescription));

			logger?.LogInformation("Commmand: {command}", ExecuteCommand);
			logger?.LogInformation("Arguments: {args}", ExecuteCommandArgument);

			// The executable is resolved against appFolder and wrapped in double quotes. The
			// argument is appended unquoted, so "app.exe" with argument "--open" becomes
			// "\"<resolved app.exe>\" --open".
			var command = ExecuteCommand!.ResolvePathFrom(appFolder).Enclose("\"");
			if (!string.IsNullOrEmpty(ExecuteCommandArgument))
			{
				command += " " + ExecuteCommandArgument;
			}

#pragma warning disable CA1416
			// The non-short-circuit |= makes all three writes run, and dirty ends true if any one
			// of them changed the registry.
			dirty |= SetKeyDefaultValue(@"Software\Classes\" + Extension, ProgId);
			dirty |= SetKeyDefaultValue(@"Software\Classes\" + ProgId, FileTypeDescription);
			dirty |= SetKeyDefaultValue(@"Software\Classes\" + ProgId + @"\shell\open\command", command);
#pragma warning restore CA1416

			if (dirty)
			{
				// Tells the shell that associations changed. The flush flag makes the call return
				// only after the notification has been handled.
				SHChangeNotify(ShcneAssocchanged, ShcnfFlush, IntPtr.Zero, IntPtr.Zero);
			}
		}

		[SupportedOSPlatform("windows")]
		private static bool SetKeyDefaultValue(string keyPath, string value)
		{
			// CreateSubKey opens the key or creates it. GetValue(null) reads the default value,
			// and a missing or non-string value never equals the new value, so it gets written.
			using var key = Registry.CurrentUser.CreateSubKey(keyPath);
			if (key.GetValue(null) as string == value)
			{
				return false;
			}
			key.SetValue(null, value);
			return true;
		}
	}
}
