using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bc.Development.Containers;
using Briraria.Installer.Common.Abstraction;
using Microsoft.Extensions.Logging;

#pragma warning disable CA1416

namespace Briraria.Installer.Common;

public sealed class InstallerScope : IEquatable<InstallerScope>
{
    private static async Task<InstallerScope> CreateUserScope()
    {
        var baseFolder = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            // LocalApplicationData points to AppData/Local. We're using AppData/Local/Programs/BRIRARIA Solutions now.
            "Programs",
            "BRIRARIA Solutions");
        
        if (Constants.IsContainer)
            baseFolder = GetContainerBaseFolder(false).FullName;

        var registry = new LocalRegistry(baseFolder);
        var legacyInstalledPackagesFile = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".upack", "installedPackages.json"));

        await registry.Migrate(legacyInstalledPackagesFile);
        
        return new InstallerScope(Constants.UserScopeId, "User-wide", baseFolder, registry)
        {
            IsEnabled = true
        };
    }
    
    private static async Task<InstallerScope> CreateMachineScope()
    {
        var baseFolder = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData),
            // CommonApplicationData points to C:\ProgramData. We're using C:\ProgramData\Programs\BRIRARIA Solutions now.
            "Programs",
            "BRIRARIA Solutions");
        
        if (Constants.IsContainer)
            baseFolder = GetContainerBaseFolder(true).FullName;

        var registry = new LocalRegistry(baseFolder);
        var legacyInstalledPackagesFile = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "upack", "installedPackages.json"));

        await registry.Migrate(legacyInstalledPackagesFile);
        
        return new InstallerScope(Constants.MachineScopeId, "Machine-wide", baseFolder, registry)
        {
            IsEnabled = Constants.IsAdministrator
        };
    }

    private static DirectoryInfo GetContainerBaseFolder(bool machineScope)
    {
        return new(Path.Combine("c:\\run\\my",
            Constants.ContainerBaseSubFolder, machineScope ? "machine" : "user"));
    }

    /// <summary>
    /// Enumerate only enabled scopes. Scopes that are not enabled are returned by <see cref="Enumerate"/> anyway
    /// for purposes of displaying information in the UI, but must not be used to install/update/uninstall apps.
    /// </summary>
    public static async Task<List<InstallerScope>> EnumerateEnabled()
    {
        return (await Enumerate()).Where(s => s.IsEnabled).ToList();
    }

    public static async Task<List<InstallerScope>> Enumerate()
    {
        var scopes = new List<InstallerScope>()
        {
            await CreateUserScope(),
            await CreateMachineScope()
        };

        if (Constants.IsContainer)
            return scopes;
        
        var containerScopes = await Task.WhenAll((await BcContainer.Enumerate())
            .Select(async c =>
            {
                var cf = await GetContainerBaseFolder(true)
                    .ToHostFolder(c.Identity.Name);
                var reg = new LocalRegistry(cf.FullName);
                return new InstallerScope(c, cf.FullName, reg)
                {
                    IsEnabled = true
                };
            }));
        scopes.AddRange(containerScopes.OrderBy(o => o.Name));
        
        return scopes;
    }

    public static async Task<InstallerScope> ByName(string name)
    {
        var scopes = await Enumerate();
        return scopes.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ??
               throw new Exception("No scope with name '" + name + "' found.");
    }

    public static async Task<InstallerScope> ById(string id)
    {
        var scopes = await Enumerate();
        return scopes.FirstOrDefault(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ??
                  throw new Exception("No scope with id '" + id + "' found.");
    }

    /// <summary>
    /// Returns the machine-wide and user-wide scopes, optionally only those that are enabled.
    /// </summary>
    public static async Task<InstallerScope[]> EnumerateKnownScopes(bool enabledOnly = true)
    {
        var machineScope = await ById(Constants.MachineScopeId);
        var userScope = await ById(Constants.UserScopeId);
        return new[] { machineScope, userScope }
            .Where(scope => !enabledOnly || scope.IsEnabled)
            .ToArray();
    }

    /// <summary>
    /// The Id of the scope
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// The Name of the scope
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The root folder used for this scope.
    /// </summary>
    public string BaseFolder { get; }

    /// <summary>
    /// Folder where log files will be written to.
    /// </summary>
    public string LogFolder => Path.Combine(BaseFolder, ".logs");

    /// <summary>
    /// The registry responsible for where applications will be installed.
    /// </summary>
    public ILocalRegistry Registry { get; init; }

    /// <summary>
    /// The deployment handler to use when deploying into this scope.
    /// Container scopes run the deployer inside the container.
    /// </summary>
    public IDeploymentHandler DeploymentHandler { get; private set; }

    /// <summary>
    /// Whether this scope can be used from within the application.
    /// Used to disable a scope when the application is running in an incompatible context,
    /// e.g. this is for machine-wide scope while running as non-admin.
    /// </summary>
    public bool IsEnabled { get; init; }
    
    private InstallerScope(string id, string name, string baseFolder, ILocalRegistry registry)
    {
        Id = id;
        Name = name;
        BaseFolder = baseFolder;
        DeploymentHandler = new DefaultDeploymentHandler();
        Registry = registry;
    }

    private InstallerScope(BcContainer container, string baseFolder, ILocalRegistry registry)
    {
        Id = container.Identity.Name;
        Name = container.Identity.Name;
        BaseFolder = baseFolder;
        IsEnabled = true;
        DeploymentHandler = new ContainerDeploymentHandler(container);
        Registry = registry;
    }

    public override string ToString()
    {
        return Name;
    }

    public static void AssertKnownScope(InstallerScope scope)
    {
        // Bundled manifests must currently specify the GUID of the scope
        if (scope.Id.Equals(Constants.MachineScopeId, StringComparison.OrdinalIgnoreCase))
            return;
        
        if (scope.Id.Equals(Constants.UserScopeId, StringComparison.OrdinalIgnoreCase))
            return;
        
        throw new NotSupportedException("The scope '" + scope.Name + "' is not supported in deployments.");
    }

    public void AssertEnabled()
    {
        if (IsEnabled)
            return;
        
        throw new InvalidOperationException("The scope '" + Name + "' is not accessible.");
    }

    public bool Equals(InstallerScope? other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        return Id == other.Id;
    }

    public override bool Equals(object? obj)
    {
        return ReferenceEquals(this, obj) || obj is InstallerScope other && Equals(other);
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }
}
