/*
 * Lays out a working folder for one deployment: a root with content and deployer subfolders,
 * installer-manifest.json inside content, deploy.json at the root and the deployer executable
 * inside deployer. The constructor creates the directories but not the files. Dispose deletes the
 * whole root recursively, including a folder supplied by the caller.
 */
using System;
using System.IO;

namespace Briraria.Installer.Common;

public sealed class DeploymentFolder : IDisposable
{
    public DirectoryInfo Folder { get; }
    public FileInfo ManifestFile { get; }
    public FileInfo DeploymentManifestFile { get; }
    public DirectoryInfo ContentFolder { get; }
    
    public DirectoryInfo DeployerFolder { get; }
    public FileInfo DeployerExecutable { get; }

    public DeploymentFolder(string? folder = null)
    {
        // When no folder is given, a new GUID-named folder under the temp path is used, so
        // separate deployments do not share a folder.
        if (!string.IsNullOrEmpty(folder))
            Folder = new DirectoryInfo(folder);
        else
            Folder = new(Path.Combine(Path.GetTempPath(), "Briraria.Installer.Deploy-Temp", Guid.NewGuid().ToString("N")));

        // DirectoryInfo.Create does nothing if the folder already exists, so an existing folder
        // can be opened again.
        Folder.Create();

        ContentFolder = new DirectoryInfo(Path.Combine(Folder.FullName, Constants.ContentFolderName));
        ContentFolder.Create();

        DeployerFolder = new DirectoryInfo(Path.Combine(Folder.FullName, Constants.DeployerFolderName));
        DeployerFolder.Create();

        ManifestFile = new(Path.Combine(ContentFolder.FullName, Constants.ManifestFileName));

        DeploymentManifestFile = new(Path.Combine(Folder.FullName, Constants.DeploymentManifestFileName));

        DeployerExecutable = new(Path.Combine(DeployerFolder.FullName, "Briraria.Installer.Deploy.exe"));
    }

    public void Dispose()
    {
        Folder.Delete(true);
    }

    /// <summary>
    /// Returns false without copying when the source folder has no manifest; otherwise any existing
    /// manifest here is overwritten.
    /// </summary>
    public bool CopyManifestFromFolder(string sourceFolder)
    {
        var m = new FileInfo(Path.Combine(sourceFolder, Constants.ManifestFileName));
        if (!m.Exists)
            return false;
        
        m.CopyTo(ManifestFile.FullName, overwrite: true);
        return true;
    }

    public void CreateEmptyManifest(string id, NuGet.Versioning.SemanticVersion version)
    {
        var m = new Manifest(id, version);
        m.SaveToFile(ManifestFile.FullName);
    }
}
