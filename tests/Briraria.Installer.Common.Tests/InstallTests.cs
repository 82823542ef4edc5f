/*
 * Exercises the installer end to end: installing into the user scope and updating, uninstalling
 * with and without force, refusing zip entries that point outside the content, failing when the
 * deployer download is not a zip, storing icons only after write access is enabled, preparing a
 * self-update through UpdateContext, and finding the installed package of a loaded assembly. The
 * deployer test overwrites a shared blob file and restores it in a finally block.
 */
using System.Runtime.Loader;
using Ionic.Zip;
using NuGet.Versioning;
using static Briraria.Installer.Common.Tests.TestEnvironment;

namespace Briraria.Installer.Common.Tests;

public class InstallTests
{
    private static readonly SemanticVersion V100 = new(1, 0, 0);

    [Fact]
    public async Task Install_AsTheDownloaderDoesIt_PutsThePackageIntoTheUserScope_AndANewerVersionReplacesIt()
    {
        var (session, installer) = await CreateSession();
        await Publish(installer, "install-app", "1.0.0");
        // Picks the feed named public and the user scope by id, and makes the feed non-interactive
        // so no credential prompt can block the test.
        session.CurrentFeed = await session.Provider.ByName("public");
        session.AssertCurrentFeed().PackageFeed.NonInteractive = true;
        session.CurrentScope = await InstallerScope.ById(Constants.UserScopeId);

        var package = (await installer.ListPackages(true)).Single(p => p.Id == "install-app");
        // A listed package that is not yet installed must be installable.
        Assert.True(package.CanInstall);
        await installer.Install(package, null);
        package = (await installer.ListPackages(true)).Single(p => p.Id == "install-app");
        // The install folder is the scope's base folder, then the id, then the version, as in
        // install-app/1.0.0.
        Assert.Equal((V100, Path.Combine(session.CurrentScope.BaseFolder, "install-app", "1.0.0")), (package.InstalledVersion, package.InstalledFolder?.FullName));
        Assert.Equal("install-app 1.0.0", File.ReadAllText(Path.Combine(package.InstalledFolder!.FullName, "app.txt")));

        // Publishing 1.1.0 makes the installed 1.0.0 outdated, so CanUpdate must be true and a
        // second Install replaces it.
        await Publish(installer, "install-app", "1.1.0");
        package = (await installer.ListPackages(true)).Single(p => p.Id == "install-app");
        Assert.True(package.CanUpdate);
        await installer.Install(package);
        var registered = (await session.CurrentScope.Registry.GetInstalledPackagesAsync()).GetById("install-app");
        // The registry entry must record the new version, the feed it came from and the current
        // user.
        Assert.Equal(("1.1.0", "public", Environment.UserName), (registered.Version.ToString(), registered.InstalledFromFeedName, registered.InstalledBy));
    }

    [Fact]
    public async Task Uninstall_RemovesFolderAndRegistryEntry_AndRefusesWhatIsNotInstalledUnlessForced()
    {
        var (_, installer) = await CreateSession();
        await Publish(installer, "remove-app", "1.0.0");
        await installer.Install("remove-app", V100);
        var folder = (await installer.ListPackages()).Single(p => p.Id == "remove-app").InstalledFolder!;
        Assert.True(folder.Exists);

        await installer.Uninstall("remove-app");
        // Refresh is needed because DirectoryInfo caches Exists from its first query.
        folder.Refresh();
        Assert.False(folder.Exists);
        Assert.Null(await installer.GetInstalledVersion("remove-app"));
        // A second uninstall must throw because the id is no longer registered; the same call with
        // force:true must not throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => installer.Uninstall("remove-app"));
        await installer.Uninstall("remove-app", force: true);
    }

    [Fact]
    public async Task PrepareDeploymentFolder_RefusesAnEntryPointingOutsideContent()
    {
        var (_, installer) = await CreateSession();
        using var zip = new ZipFile();
        zip.AddEntry(Constants.ManifestFileName, "{\"Id\":\"outside-app\",\"Version\":\"1.0.0\"}");
        // An entry named ../outside.txt would land beside the content folder when extracted;
        // preparation must refuse it and name it in the message.
        zip.AddEntry("../outside.txt", "outside");
        using var ms = new MemoryStream();
        zip.Save(ms);
        // The hand-built zip is published as it is, with just a manifest entry and the escaping
        // entry.
        await installer.PublishPackage(new PackageWithContent("outside-app", V100, ms.ToArray()), "key");

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => installer.PrepareDeploymentFolder("outside-app", V100));
        Assert.Contains("outside.txt", refused.Message);
    }

    [Fact]
    public async Task PrepareDeploymentFolder_FailsWhenTheDeployerIsNoZip()
    {
        var (_, installer) = await CreateSession();
        await Publish(installer, "nozip-app", "1.0.0");
        var deployer = File.ReadAllBytes(DeployerBlob);
        // The shared deployer blob is overwritten with text that is not a zip, and the finally
        // block puts back its original bytes so later tests still get a valid deployer.
        File.WriteAllText(DeployerBlob, "no zip");
        try
        {
            var failed = await Assert.ThrowsAnyAsync<Exception>(() => installer.PrepareDeploymentFolder("nozip-app", V100));
            Assert.Contains("deployer", failed.Message);
        }
        finally
        {
            File.WriteAllBytes(DeployerBlob, deployer);
        }
    }

    [Fact]
    public async Task APublishedIcon_IsStoredAfterEnableWriteAccess_AndListedWithThePackage()
    {
        var (session, installer) = await CreateSession();
        var icon = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        var package = PackageWithContent.Create(CreatePackageFolder("icon-app", "1.0.0", icon));
        // Before write access is enabled, publishing a package that has an icon must fail with
        // UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => installer.PublishPackage(package, "key"));

        ((AzureStorageIconProvider)session.IconProvider).EnableWriteAccess(Convert.ToBase64String(new byte[32]));
        // Once EnableWriteAccess has been called, the same publish stores the icon blob, and the
        // listing returns the same bytes.
        await installer.PublishPackage(package, "key");
        Assert.Equal(icon, File.ReadAllBytes(IconBlob("icon-app")));
        Assert.Equal(icon, (await installer.ListPackages()).Single(p => p.Id == "icon-app").IconData);
    }

    [Fact]
    public async Task UpdateContext_FindsTheNewerVersion_AndPreparesASelfUpdateThatWaitsForThisProcess()
    {
        var (session, installer) = await CreateSession();
        await Publish(installer, "update-app", "1.0.0", "1.1.0");
        var available = new TaskCompletionSource<SemanticVersion>();
        var ready = new TaskCompletionSource<DeploymentFolder>();
        // An installed 1.0.0 is the package the context checks for updates; each callback
        // completes one of the two sources so the test can await it.
        using var context = new UpdateContext(session, new InstalledPackage("update-app", V100))
        {
            UpdateAvailableCallback = (_, _, version) => Task.FromResult(available.TrySetResult(version)),
            UpdateReadyCallback = (_, _, df) => Task.FromResult(ready.TrySetResult(df))
        };

        // BeginInvoke starts the check in the background, so the test waits up to 30 seconds for
        // the available callback.
        context.BeginInvoke();
        var version = await available.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(new SemanticVersion(1, 1, 0), version);
        // With withRestart the deployment manifest must name an application to restart, which is
        // checked below.
        await context.BeginUpdate(version, withRestart: true);
        using var df = await ready.Task;
        var dm = new DeploymentManifest();
        dm.ReadFromFile(df.DeploymentManifestFile.FullName);
        // The prepared deployment must wait for this test process to exit, target the user scope
        // and name the public feed.
        Assert.Equal((Environment.ProcessId, Constants.UserScopeId, "public"), (dm.WaitForProcessId, dm.ScopeId, dm.SourceFeedName));
        Assert.False(string.IsNullOrEmpty(dm.RestartApplication));
        Assert.Equal(version, Manifest.FromFileStrict(df.ManifestFile.FullName).Version);
        // The deployer executable must exist in the prepared deployment folder.
        Assert.True(df.DeployerExecutable.Exists);
    }

    [Fact]
    public async Task GetCurrent_FindsTheInstalledPackageBesideTheAssembly_OrNullWithoutManifest()
    {
        var (session, installer) = await CreateSession();
        var folder = CreatePackageFolder("current-app", "1.0.0");
        // An assembly file is copied into the package so that a copy of it can later be loaded
        // from the install folder.
        var assemblyFile = typeof(Bc.Development.DevOps.AuthenticationType).Assembly.Location;
        File.Copy(assemblyFile, Path.Combine(folder, Path.GetFileName(assemblyFile)));
        await installer.PublishPackage(PackageWithContent.Create(folder), "key");
        await installer.Install("current-app", V100);

        var installed = (await installer.ListPackages()).Single(p => p.Id == "current-app").InstalledFolder!;
        // A collectible load context loads the installed copy apart from the one already loaded in
        // the default context, and is unloaded once GetCurrent has run.
        var loadContext = new AssemblyLoadContext("current-app", isCollectible: true);
        var current = await InstalledPackage.GetCurrent(loadContext.LoadFromAssemblyPath(Path.Combine(installed.FullName, Path.GetFileName(assemblyFile))));
        loadContext.Unload();
        // GetCurrent must find the package from the loaded assembly's location and report it with
        // the user scope.
        Assert.Equal(("current-app", Constants.UserScopeId), (current?.Id, current?.Scope.Id));
        // No manifest lies beside the test assembly, so null is expected.
        Assert.Null(await InstalledPackage.GetCurrent(session.AssertCurrentScope().Registry, typeof(InstallTests).Assembly));
    }
}
