using Briraria.Installer.Common.Abstraction;
using Briraria.Installer.Common.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet.Versioning;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Briraria.Installer.Common;

/// <summary>
/// Holds information about an installed application
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class InstalledPackage : IPackage, ICloneable
{
    /// <summary>
    /// Identifier of the package
    /// </summary>
    [JsonProperty("Name")]
    public string Id { get; }
    
    /// <summary>
    /// Version of the package
    /// </summary>
    [JsonProperty]
    public SemanticVersion Version { get; }

    /// <summary>
    /// The location on disk where the application was installed
    /// </summary>
    [JsonProperty]
    public string? InstallPath { get; set; }

    /// <summary>
    /// The last date and time when this application was installed
    /// </summary>
    [JsonProperty]
    public DateTime? InstallDateTime { get; set; }

    /// <summary>
    /// user name of the User that has installed the application  
    /// </summary>
    [JsonProperty]
    public string? InstalledBy { get; set; }
    
    /// <summary>
    /// Name of the feed from which the package was installed
    /// </summary>
    [JsonProperty]
    public string? InstalledFromFeedName { get; set; }
    
    public InstalledPackage(string id, SemanticVersion version)
    {
        if (string.IsNullOrEmpty(id))
            throw new ArgumentNullException(nameof(id));
        
        ArgumentNullException.ThrowIfNull(version);
        
        Id = id;
        Version = version;
    }

    public static async Task<ScopeInstalledPackage?> GetCurrent<T>()
    {
        return await GetCurrent(typeof(T).Assembly);
    }

    public static async Task<InstalledPackage?> GetCurrent<T>(ILocalRegistry registry)
    {
        return await GetCurrent(registry, typeof(T).Assembly);
    }

    public static async Task<ScopeInstalledPackage?> GetCurrent(Assembly assembly)
    {
        foreach (var scope in await InstallerScope.EnumerateKnownScopes())
        {
            var ip = await GetCurrent(scope.Registry, assembly);
            if (ip is not null)
                return new ScopeInstalledPackage(scope, ip);
        }

        return null;
    }

    public static async Task<InstalledPackage?> GetCurrent(ILocalRegistry registry, Assembly assembly)
    {
        var manifest = Manifest.FromAssembly(assembly);
        if (manifest?.ManifestFolder is null)
            return null; // Folder not found

        if (!await registry.IsInstalled(manifest.ManifestFolder))
            return null; // Not installed

        // Search by ID instead of folder, since upgrading or changing version may use a new folder
        return (await registry.GetInstalledPackagesAsync())
            .FirstOrDefault(p => p.Id == manifest.Id);
    }

    internal static InstalledPackage FromJObject(JObject obj)
    {
        var id = obj.Value<string>("Name");
        if (string.IsNullOrEmpty(id))
            throw new ArgumentException("Package ID is missing");

        var version = VersionHelper.ToSemVer(obj.Value<string>("Version"));
        if (version is null)
            throw new ArgumentException("Package version is missing");

        // Skip ID and version properties and just copy all other properties
        var ip = new InstalledPackage(id, version);
        var reader = obj.CreateReader();
        JsonSerializer.CreateDefault().Populate(reader, ip);

        return ip;
    }

    internal JObject ToJObject()
    {
        return JObject.FromObject(this);
    }
    
    internal void MakeAbsolutePaths(string root)
    {
        ArgumentNullException.ThrowIfNull(InstallPath, nameof(InstallPath));
        InstallPath = Path.Combine(root, InstallPath);
    }

    internal void MakeRelativePaths(string root)
    {
        ArgumentNullException.ThrowIfNull(InstallPath, nameof(InstallPath));
        InstallPath = Path.GetRelativePath(root, InstallPath);
    }

    public object Clone()
    {
        return InstalledPackage.FromJObject(this.ToJObject());
    }
}
