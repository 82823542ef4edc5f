/*
 * Describes an available package at one version, together with optional details of the copy
 * already installed. The Can* properties compare Version with InstalledVersion. For example, with
 * Version 2.0.0 and InstalledVersion 1.5.0, CanInstall and CanUpdate are both true. With equal
 * versions both are false and only CanUninstall is true. With nothing installed, only CanInstall
 * is true.
 */
using Briraria.Installer.Common.Abstraction;
using NuGet.Versioning;

namespace Briraria.Installer.Common;

public class Package : IPackage
{
	public string Id { get; }

	public SemanticVersion Version { get; }

	public static Package FromManifest(Manifest manifest, SemanticVersion? version = null)
	{
		// An explicit version overrides the manifest's version. The descriptive fields still come
		// from the manifest.
		var package = new Package(manifest.Id, version ?? manifest.Version);
		package.CopyFromManifest(manifest);

		return package;
	}

	public DirectoryInfo? InstalledFolder { get; set; }

	public string? Title { get; set; }

	public string? Description { get; set; }

	public byte[]? IconData { get; set; }

	public SemanticVersion? InstalledVersion { get; set; }

	public string? InstalledBy { get; set; }

	public bool CanInstall => InstalledVersion == null || this.Version > InstalledVersion;

	public bool CanUpdate => InstalledVersion != null && this.Version > InstalledVersion;

	public bool CanUninstall => InstalledVersion != null;

	public bool? RequiresMachineScope { get; private set; }

	public Package(string id, SemanticVersion version)
	{
		Id      = id;
		Version = version;
	}

	public string GetInstallFolder(string root, bool withCreate = false)
	{
		// For example, root "C:\Apps", Id "tool" and Version 1.2.0 give "C:\Apps\tool\1.2.0". The
		// folder is created only when withCreate is set.
		var folder = Path.Combine(root, this.Id, $"{this.Version}");

		if (withCreate && !Directory.Exists(folder)) Directory.CreateDirectory(folder);

		return folder;
	}

	protected void CopyFromManifest(Manifest manifest)
	{
		Title                = manifest.Title;
		Description          = manifest.Description;
		RequiresMachineScope = manifest.RequiresMachineScope;
	}
    /// <summary>
    /// Returns false only when RequiresMachineScope is true and the scope is the user scope. A null
    /// value counts as not required.
    /// </summary>
    public bool IsAllowedInScope(InstallerScope scope)
    {
        var isOtherScope = scope.Id != Constants.UserScopeId;
        return RequiresMachineScope != true || isOtherScope;
    }
}
