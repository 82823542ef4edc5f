/*
 * Pairs an installed package with the scope that holds it and exposes the package's id and version
 * as an IPackage.
 */
using Briraria.Installer.Common.Abstraction;

using NuGet.Versioning;

namespace Briraria.Installer.Common
{
    public record ScopeInstalledPackage(InstallerScope Scope, InstalledPackage Package) : IPackage
    {
        public string Id => this.Package.Id;

        public SemanticVersion Version => this.Package.Version;
    }
}
