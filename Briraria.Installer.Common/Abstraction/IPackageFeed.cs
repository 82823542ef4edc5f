using NuGet.Versioning;

namespace Briraria.Installer.Common.Abstraction;

public interface IPackageFeed
{
    /// <summary>
    /// Whether the feed must not prompt the user, e.g. for credentials.
    /// </summary>
    bool NonInteractive { get; set; }

    Task<IEnumerable<Package>> ListAvailablePackages(bool latestOnly);

    Task<IEnumerable<SemanticVersion>> ListVersions(string packageId);

    Task<Stream> GetPackageZipStream(string packageId, SemanticVersion version);

    Task PublishPackage(PackageWithContent pwc, string key);
}
