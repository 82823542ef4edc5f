/*
 * Creates .lnk shortcut files through the WScript.Shell COM object by late binding. CreateShortcut
 * is invoked by reflection, and its result is cast to the locally declared IWshShortcut interface.
 * The shortcut's properties are assigned through that interface, and Save then writes the file.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Briraria.Installer.Common.Helpers
{
	[SupportedOSPlatform("windows")]
	internal class ShortcutHelper
	{
		/// <summary>
		/// The COM type is looked up once, by ProgID, when the class is first used, and shared by
		/// all calls.
		/// </summary>
		private static readonly Type ShellType = Type.GetTypeFromProgID("WScript.Shell")!;

		public static void Create(string fileName, string targetPath, string arguments, string workingDirectory, string description, string hotkey, string iconPath)
		{
			var shell = Activator.CreateInstance(ShellType) ?? throw new InvalidOperationException("Cannot create instance of " + ShellType.FullName);

			// Throws when the object returned by CreateShortcut does not implement IWshShortcut.
			if (ShellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { fileName }) is not IWshShortcut shortcut)
			{
				throw new InvalidOperationException("Failed to create shortcut");
			}
			shortcut.Description = description;
			shortcut.Hotkey = hotkey ?? string.Empty;
			shortcut.TargetPath = targetPath;
			shortcut.WorkingDirectory = workingDirectory ?? string.Empty;
			shortcut.Arguments = arguments ?? string.Empty;
			// IconLocation is assigned only when an icon path is given; otherwise the shortcut
			// keeps its default icon.
			if (!string.IsNullOrEmpty(iconPath))
			{
				shortcut.IconLocation = iconPath;
			}
			shortcut.Save();
		}

		/// <summary>
		/// The GUID and the DispId values bind each member to the shell's shortcut object.
		/// RelativePath is declared set-only.
		/// </summary>
		[ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
		private interface IWshShortcut
		{
			[DispId(0)]
			string FullName
			{
				[DispId(0)]
				[return: MarshalAs(UnmanagedType.BStr)]
				get;
			}

			[DispId(1000)]
			string Arguments
			{
				[DispId(1000)]
				[return: MarshalAs(UnmanagedType.BStr)]
				get;
				[DispId(1000)]
				[param: In]
				[param: MarshalAs(UnmanagedType.BStr)]
				set;
			}

			[DispId(1001)]
			string Description
			{
				[DispId(1001)]
				[return: MarshalAs(UnmanagedType.BStr)]
				get;
				[DispId(1001)]
				[param: In]
				[param: MarshalAs(UnmanagedType.BStr)]
				set;
			}

			[DispId(1002)]
			string Hotkey
			{
				[DispId(1002)]
				[return: MarshalAs(UnmanagedType.BStr)]
				get;
				[DispId(1002)]
				[param: In]
				[param: MarshalAs(UnmanagedType.BStr)]
				set;
			}

			[DispId(1003)]
			string IconLocation
			{
				[DispId(1003)]
				[return: MarshalAs(UnmanagedType.BStr)]
				get;
				[DispId(1003)]
				[param: In]
				[param: MarshalAs(UnmanagedType.BStr)]
				set;
			}

			[DispId(1004)]
			string RelativePath
			{
				[DispId(1004)]
				[param: In]
				[param: MarshalAs(UnmanagedType.BStr)]
				set;
			}

			[DispId(1005)]
			string TargetPath
			{
				[DispId(1005)]
				[return: MarshalAs(UnmanagedType.BStr)]
				get;
				[DispId(1005)]
				[param: In]
				[param: MarshalAs(UnmanagedType.BStr)]
				set;
			}

			[DispId(1006)]
			int WindowStyle
			{
				[DispId(1006)]
				get;
				[DispId(1006)]
				[param: In]
				set;
			}

			[DispId(1007)]
			string WorkingDirectory
			{
				[DispId(1007)]
				[return: MarshalAs(UnmanagedType.BStr)]
				get;
				[DispId(1007)]
				[param: In]
				[param: MarshalAs(UnmanagedType.BStr)]
				set;
			}

			[DispId(2000)]
			void Load([In, MarshalAs(UnmanagedType.BStr)] string PathLink);

			[DispId(2001)]
			void Save();
		}
	}
}
