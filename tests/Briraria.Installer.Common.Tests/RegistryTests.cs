/*
 * Exercises LocalRegistry in a fresh folder: registering, replacing and unregistering packages,
 * reading back the .registry JSON it writes, and waiting on the .registry-lock file that guards
 * each access.
 */
using Briraria.Installer.Common.Helpers;
using Newtonsoft.Json.Linq;

namespace Briraria.Installer.Common.Tests;

public class RegistryTests
{
    [Fact]
    public async Task Register_KeepsPathsRelativeOnDisk_ReplacesTheSameId_AndUnregisters()
    {
        var baseFolder = TestEnvironment.NewFolder();
        var registry = new LocalRegistry(baseFolder);
        var oldFolder = Path.Combine(baseFolder, "app", "1.0.0");
        var newFolder = Path.Combine(baseFolder, "app", "2.0.0");
        await registry.RegisterPackageAsync(new InstalledPackage("app", "1.0.0".ToSemVerNotNull()) { InstallPath = oldFolder });
        // The id is "APP" this time but it replaces the "app" entry, so ids match regardless of
        // case, and the newer version, path and InstalledBy are the ones kept.
        await registry.RegisterPackageAsync(new InstalledPackage("APP", "2.0.0".ToSemVerNotNull()) { InstallPath = newFolder, InstalledBy = "me" });

        var onDisk = Assert.Single(JArray.Parse(File.ReadAllText(Path.Combine(baseFolder, ".registry"))));
        // On disk InstallPath is stored relative to the base folder, e.g. "app/2.0.0";
        // GetInstalledPackagesAsync turns it back into the full path.
        Assert.Equal(Path.Combine("app", "2.0.0"), onDisk.Value<string>("InstallPath"));
        var registered = Assert.Single(await registry.GetInstalledPackagesAsync());
        Assert.Equal(("APP", "2.0.0", newFolder, "me"), (registered.Id, registered.Version.ToString(), registered.InstallPath, registered.InstalledBy));
        Assert.True(await registry.IsInstalled(new DirectoryInfo(newFolder)));
        Assert.False(await registry.IsInstalled(new DirectoryInfo(oldFolder)));

        await registry.UnregisterPackageAsync("app");
        Assert.Empty(await registry.GetInstalledPackagesAsync());
        // The lock file is gone once the registry calls have finished.
        Assert.False(File.Exists(Path.Combine(baseFolder, ".registry-lock")));
    }

    [Fact]
    public async Task AHeldLock_MakesTheRegistryWaitForItsRelease()
    {
        var baseFolder = TestEnvironment.NewFolder();
        var registry = new LocalRegistry(baseFolder);
        var lockFile = Path.Combine(baseFolder, ".registry-lock");
        // An empty lock file created outside the registry is enough to block it.
        File.WriteAllBytes(lockFile, Array.Empty<byte>());

        var read = registry.GetInstalledPackagesAsync();
        await Task.Delay(500);
        // After half a second the read must still be pending; deleting the lock lets it finish
        // with an empty list.
        Assert.False(read.IsCompleted);
        File.Delete(lockFile);
        Assert.Empty(await read);
    }
}
