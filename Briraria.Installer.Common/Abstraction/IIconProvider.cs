/*
 * Reads and stores the icon bytes of a package, keyed by package id and semantic version.
 */
using NuGet.Versioning;

namespace Briraria.Installer.Common.Abstraction;

public interface IIconProvider
{
    Task<byte[]> GetIcon(string packageId, SemanticVersion version);

    Task StoreIcon(string packageId, SemanticVersion version, byte[] data);
}
