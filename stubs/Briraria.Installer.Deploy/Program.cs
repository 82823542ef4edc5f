// Stand-in for the deployer program Briraria.Installer.Deploy.exe, which the library downloads as deployer.zip from the maker's
// storage. Started as "Briraria.Installer.Deploy.exe DEPLOYMENT-FOLDER", it reads deploy.json, waits for WaitForProcessId to end,
// then uninstalls PackageToUninstall from the scope, or copies content/ into the package's install folder and registers it, and
// restarts RestartApplication. It runs no install scripts, start-menu links, services or file associations: that is work for the
// Windows host.
using System.Diagnostics;
using Briraria.Installer.Common;
using Hsp.Extensions.Io;

try
{
    var df = new DeploymentFolder(args[0]);
    var dm = new DeploymentManifest();
    dm.ReadFromFile(df.DeploymentManifestFile.FullName);
    if (dm.WaitForProcessId != 0 && Process.GetProcesses().FirstOrDefault(p => p.Id == dm.WaitForProcessId) is { } waitFor)
    {
        Console.WriteLine($"Waiting for process {dm.WaitForProcessId} to end.");
        await waitFor.WaitForExitAsync();
    }

    var scope = await InstallerScope.ById(dm.ScopeId ?? throw new InvalidOperationException("deploy.json names no scope."));
    if (dm.PackageToUninstall is { } uninstall)
    {
        Console.WriteLine($"Uninstalling {uninstall.Id} {uninstall.Version} from {uninstall.InstallPath}.");
        if (Directory.Exists(uninstall.InstallPath))
            Directory.Delete(uninstall.InstallPath, true);
        await scope.Registry.UnregisterPackageAsync(uninstall.Id);
        return 0;
    }

    var manifest = Manifest.FromFileStrict(df.ManifestFile.FullName);
    var installFolder = Package.FromManifest(manifest).GetInstallFolder(scope.BaseFolder);
    Console.WriteLine($"Installing {manifest.Id} {manifest.Version} into {installFolder}.");
    df.ContentFolder.CopyTo(installFolder);
    await scope.Registry.RegisterPackageAsync(new InstalledPackage(manifest.Id, manifest.Version)
    {
        InstallPath = installFolder,
        InstallDateTime = DateTime.Now,
        InstalledBy = Environment.UserName,
        InstalledFromFeedName = dm.SourceFeedName
    });

    if (!string.IsNullOrEmpty(dm.RestartApplication))
        Process.Start(new ProcessStartInfo(dm.RestartApplication.ResolvePathFrom(installFolder), dm.RestartApplicationArguments ?? string.Empty)
        {
            WorkingDirectory = installFolder
        });
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine("Deployment failed: " + e.Message);
    return 1;
}
