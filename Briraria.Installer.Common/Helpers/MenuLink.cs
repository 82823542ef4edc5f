using Hsp.Extensions.Io;
using Newtonsoft.Json;
using System.Runtime.Versioning;

namespace Briraria.Installer.Common.Helpers
{
	[JsonObject(MemberSerialization.OptIn)]
	public class MenuLink
	{
		/// <summary>
		/// Title of the shortcut.
		/// </summary>
		[JsonProperty] public string? Title { get; set; }

		/// <summary>
		/// Link which is opened when executing the link.
		/// </summary>
		[JsonProperty] public string? LinkTarget { get; set; }

		/// <summary>
		/// Link to the icon to display.
		/// </summary>
		[JsonProperty] public string? Icon { get; set; }

		/// <summary>
		/// Group in which the link is contained.
		/// </summary>
		[JsonProperty] public string? LinkGroup { get; set; }

		/// <summary>
		/// Arguments which are passed to an application, if Link is of a file.
		/// </summary>
		[JsonProperty] public string? Arguments { get; set; }

		/// <summary>
		/// Working director, if Link is of a file.
		/// </summary>
		[JsonProperty] public string? WorkingDirectory { get; set; }

		/// <summary>
		/// Keyboard shortcut, combine keys with &quot;+&quot; sign.
		/// <para>Keys like &quot;Del&quot; and keys not in text are not possible.</para>
		/// </summary>
		[JsonProperty] public string? HotKey { get; set; }

		/// <summary>
		/// Creates a menu item in the windows startmenu.
		/// </summary>
		/// <exception cref="ArgumentException"></exception>
		public void Create(string appFolder)
		{
			if (!OperatingSystem.IsWindows())
			{
				return;
			}

			if (string.IsNullOrEmpty(LinkGroup))
			{
				throw new ArgumentException(nameof(LinkGroup));
			}
			if (string.IsNullOrEmpty(Title))
			{
				throw new ArgumentException(nameof(Title));
			}

			var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
			var path = Path.Combine(programs, LinkGroup);
			Directory.CreateDirectory(path);

			ShortcutHelper.Create(
				fileName: Path.Combine(path, Title + ".lnk"),
				targetPath: LinkTarget!.ResolvePathFrom(appFolder),
				arguments: Arguments ?? string.Empty,
				workingDirectory: WorkingDirectory!.ResolvePathFrom(appFolder),
				description: Title,
				hotkey: HotKey ?? string.Empty,
				iconPath: Icon ?? string.Empty);
		}
	}
}
