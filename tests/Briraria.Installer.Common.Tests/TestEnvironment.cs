/*
 * Sets up, once per test run, a temporary root folder holding the test home and a local blob
 * storage server reached over HTTP, plus helpers that build package folders, sessions backed by a
 * folder feed, and published versions. Initialize runs as a module initializer, so HOME,
 * XDG_DATA_HOME and BRIRARIA_BLOB_ENDPOINT are set before any test code runs, and the server and
 * root folder are removed when the process exits.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using BlobStorage;
using Briraria.Installer.Common.Abstraction;
using Briraria.Installer.Common.Feeds;
using Briraria.Installer.Common.Helpers;

// The tests share the process environment (home folder, blob endpoint, containers root): they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Briraria.Installer.Common.Tests;

/// <summary>
/// One temporary home and data folder, and one blob storage stand-in serving deployer.zip, for the whole test run.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>
    /// A new GUID per run keeps separate runs from sharing or deleting each other's files.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "briraria-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// This folder lies under the blobs folder that the server serves, so files placed here can be
    /// fetched from it.
    /// </summary>
    private static readonly string BlobContainerFolder = Path.Combine(Root, "blobs", "eospublictoolsstorage", "installer");

    public static readonly string DeployerBlob = Path.Combine(BlobContainerFolder, "deployer.zip");

    private static BlobStorageServer? _storage;

#pragma warning disable CA2255
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Initialize()
    {
        SetHome(Path.Combine(Root, "home"));
        Directory.CreateDirectory(BlobContainerFolder);
        // Copies the built deployer.zip into the served folder; this fails at startup if the zip
        // has not been built.
        File.Copy(FindDeployerZip(), DeployerBlob);

        // Binding to port 0 lets the OS choose a free loopback port; the listener is stopped so
        // that the server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _storage = new BlobStorageServer(port, Path.Combine(Root, "blobs"));
        // Set only after the server exists, with the same port it listens on.
        Environment.SetEnvironmentVariable("BRIRARIA_BLOB_ENDPOINT", $"http://127.0.0.1:{port}");

        // At exit the server is disposed and the whole Root is deleted, including every folder
        // made by NewFolder.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            _storage.Dispose();
            Directory.Delete(Root, true);
        };
    }

    private static string FindDeployerZip()
    {
        // Walks up from the test binaries' folder toward the filesystem root and checks each level
        // for the built zip.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var zip = Path.Combine(dir.FullName, "stubs", "Briraria.Installer.Deploy", "bin", "deployer.zip");
            if (File.Exists(zip))
                return zip;
        }

        throw new FileNotFoundException("deployer.zip is not built.");
    }

    public static void SetHome(string home)
    {
        // GetFolderPath gives an empty path for a data folder that does not exist.
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
    }

    /// <summary>
    /// Each call returns a new, existing, absolute folder under Root.
    /// </summary>
    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    public static string IconBlob(string packageId) => Path.Combine(BlobContainerFolder, "icons", packageId + ".png");

    /// <summary>A session whose "public" feed is a new, empty local folder feed, and its installer.</summary>
    public static async Task<(InstallerSession Session, PackageInstaller Installer)> CreateSession()
    {
        var session = await InstallerSession.Create(new FolderFeedProvider(NewFolder()), "Tests");
        return (session, new PackageInstaller(session));
    }

    /// <summary>A folder holding installer-manifest.json and app.txt, and icon.png when an icon is given.</summary>
    public static string CreatePackageFolder(string id, string version, byte[]? icon = null)
    {
        var folder = NewFolder();
        // The text is the id and version, e.g. "app 1.0.0", so copies of different versions have
        // different content.
        File.WriteAllText(Path.Combine(folder, "app.txt"), id + " " + version);
        if (icon is not null)
            File.WriteAllBytes(Path.Combine(folder, "icon.png"), icon);
        // IconFilePath is relative to the package folder and is set only when icon.png was
        // written.
        new Manifest(id, version.ToSemVerNotNull()) { Title = id, IconFilePath = icon is null ? null : "icon.png" }.SaveToFolder(folder);
        return folder;
    }

    public static async Task Publish(PackageInstaller installer, string id, params string[] versions)
    {
        // Versions are published one at a time, in the order given, each from its own new folder.
        foreach (var version in versions)
            await installer.PublishPackage(PackageWithContent.Create(CreatePackageFolder(id, version)), "key");
    }

    private sealed class FolderFeedProvider : IFeedProvider
    {
        private readonly string _folder;

        public FolderFeedProvider(string folder)
        {
            _folder = folder;
        }

        public Task<Feed[]> GetFeeds() =>
            Task.FromResult(new[] { new Feed(Constants.PublicFeedName, "Local", new AzureArtifactsFeed(new Uri(_folder), null)) });
    }
}
