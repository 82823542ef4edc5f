/*
 * The minimal identity of a package: its id plus a NuGet semantic version.
 */
using NuGet.Versioning;

namespace Briraria.Installer.Common.Abstraction;

public interface IPackage
{
    string Id { get; }

    SemanticVersion Version { get; }
}
