/*
 * Records which packages are installed locally: register, unregister by id, list them, and check a
 * folder.
 */
namespace Briraria.Installer.Common.Abstraction;

public interface ILocalRegistry
{
    Task RegisterPackageAsync(InstalledPackage package);

    Task UnregisterPackageAsync(string packageId);

    Task<IList<InstalledPackage>> GetInstalledPackagesAsync();

    Task<bool> IsInstalled(DirectoryInfo folder);
}
