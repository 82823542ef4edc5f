using System;
using System.IO;
using System.Management;

namespace Briraria.Installer.Common;

/// <summary>
///     Provides application wide constants.
/// </summary>
public static class Constants
{
    /// <summary>
    /// The unique id of the user-wide installer scope.
    /// </summary>
    public const string UserScopeId = "ed563e1b-001d-4678-9c94-4db1047eec75";

    /// <summary>
    /// The unique id of the machine-wide installer scope.
    /// </summary>
    public const string MachineScopeId = "1fd455c9-8ad3-4019-84bf-52089657d5aa";

    public const string ContainerBaseSubFolder = "programs";
    
    public static readonly string InstallerBaseFolder =
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "BRIRARIA Solutions", "InstallerData");
    
    public const string ManifestFileName = "installer-manifest.json";
    public const string DeploymentManifestFileName = "deploy.json";
    public const string DeployerFolderName = "deployer";
    public const string ContentFolderName = "content";
    public const string DeployerSourceUrl = "https://eospublictoolsstorage.blob.core.windows.net/installer/deployer.zip";

    /// <summary>
    /// A blob URL https://ACCOUNT.blob.core.windows.net/PATH as it is, or ENDPOINT/ACCOUNT/PATH (the path-style form of
    /// storage emulators) when the environment variable BRIRARIA_BLOB_ENDPOINT names an endpoint.
    /// </summary>
    public static string ResolveBlobUrl(string url)
    {
        const string blobHostSuffix = ".blob.core.windows.net";
        var endpoint = Environment.GetEnvironmentVariable("BRIRARIA_BLOB_ENDPOINT");
        var uri = new Uri(url);
        if (string.IsNullOrEmpty(endpoint) || !uri.Host.EndsWith(blobHostSuffix, StringComparison.OrdinalIgnoreCase))
            return url;

        return endpoint.TrimEnd('/') + "/" + uri.Host[..^blobHostSuffix.Length] + uri.PathAndQuery;
    }

    public const string PublicFeedName = "public";
    public const string PublicFeedUri = "https://pkgs.dev.azure.com/BrirariaSolutionsPublic/Briraria.Apps.Public/_packaging/Installer/nuget/v3/index.json";
    public const string InternalFeedName = "internal";
    public const string InternalFeedUri = "https://pkgs.dev.azure.com/BrirariaSolutionsPublic/Briraria.Apps/_packaging/InstallerInternal/nuget/v3/index.json";

    /// <summary>
    /// Whether the current process is running inside a container.
    /// </summary>
    public static bool IsContainer
        => IsDotNetRunningInContainer ||
           LooksLikeBcContainerHelperContainer;
    
    /// <summary>
    /// Tries to recognize if the current process is running inside a container
    /// that has been created by BcContainerHelper (mcr.microsoft.com/businesscentral images).
    ///
    /// We do this by checking environment variables that are present in such containers.
    /// </summary>
    public static bool LooksLikeBcContainerHelperContainer
    {
        get
        {
            if (Environment.GetEnvironmentVariable("artifactUrl")?
                    .StartsWith("https://", StringComparison.OrdinalIgnoreCase) != true)
                return false;

            if (Environment.GetEnvironmentVariable("accept_eula")?
                    .Equals("Y", StringComparison.OrdinalIgnoreCase) != true)
                return false;

            return Environment.GetEnvironmentVariable("USERPROFILE")?.EndsWith("ContainerAdministrator", StringComparison.OrdinalIgnoreCase) == true;
        }
    }

    /// <summary>
    /// Whether the .NET runtime reports that the current process is running inside a container.
    /// </summary>
    public static bool IsDotNetRunningInContainer
        => Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER")?.ToLowerInvariant() == "true";

    public static bool IsAdministrator 
        => (OperatingSystem.IsWindows() &&
            new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator));
}
