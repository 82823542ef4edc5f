/*
 * Round-trips both manifest formats through files. A package manifest is saved to a folder and
 * read back with every field, the strict loaders throw on a missing file while the plain one
 * returns null, the version and title are read from an assembly, and a deployment manifest keeps
 * its package to uninstall.
 */
using Briraria.Installer.Common.Helpers;
using NuGet.Versioning;

namespace Briraria.Installer.Common.Tests;

public class ManifestTests
{
    [Fact]
    public void AManifestSavedAndLoaded_KeepsItsFields_AndTheStrictFormsFailWhenItIsMissing()
    {
        var folder = TestEnvironment.NewFolder();
        new Manifest("app", "1.2.3-beta".ToSemVerNotNull())
        {
            Title = "App", Description = "An app", IconFilePath = "icon.png", RequiresMachineScope = true,
            Links = new[] { new MenuLink { Title = "App", LinkGroup = "Apps", LinkTarget = "app.exe" } }
        }.SaveToFolder(folder);

        // FromFolderStrict also records the folder it read from as ManifestFolder.
        var loaded = Manifest.FromFolderStrict(folder);
        Assert.Equal(("app", "1.2.3-beta", "App", "An app", "icon.png", true, folder),
            (loaded.Id, loaded.Version.ToString(), loaded.Title, loaded.Description, loaded.IconFilePath, loaded.RequiresMachineScope, loaded.ManifestFolder?.FullName));
        Assert.Equal("app.exe", Assert.Single(loaded.Links!).LinkTarget);
        // SaveAsTemp writes a copy to another file, which the strict file loader must read back.
        Assert.Equal("app", Manifest.FromFileStrict(loaded.SaveAsTemp().FullName).Id);

        var empty = TestEnvironment.NewFolder();
        Assert.Null(Manifest.FromFolder(empty));
        // For an empty folder the plain loader returns null, but the strict loader must throw.
        Assert.Throws<InvalidOperationException>(() => Manifest.FromFolderStrict(empty));
        // A path to a file that does not exist must also throw.
        Assert.Throws<InvalidOperationException>(() => Manifest.FromFileStrict(Path.Combine(empty, "manifest.json")));
    }

    [Fact]
    public void UpdateFromExecutable_TakesTheVersionAndTheProductName()
    {
        var manifest = new Manifest("app", new SemanticVersion(0, 0, 1));
        manifest.UpdateFromExecutable(typeof(Manifest).Assembly.Location);
        // The expected 1.0.0 and the title Briraria.Installer.Common come from the library
        // assembly's own version and product name, replacing the 0.0.1 set above.
        Assert.Equal(("1.0.0", "Briraria.Installer.Common"), (manifest.Version.ToNormalizedString(), manifest.Title));
    }

    [Fact]
    public void ADeploymentManifest_WrittenAndRead_KeepsItsFields()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), Constants.DeploymentManifestFileName);
        new DeploymentManifest
        {
            // The nested package to uninstall must come back with its id, version and install
            // path, next to the scalar fields.
            WaitForProcessId = 42, ScopeId = Constants.UserScopeId, SourceFeedName = "public", RestartApplication = "app.exe",
            PackageToUninstall = new InstalledPackage("app", new SemanticVersion(1, 0, 0)) { InstallPath = "/apps/app" }
        }.WriteToFile(file);

        var read = new DeploymentManifest();
        read.ReadFromFile(file);
        Assert.Equal((42, Constants.UserScopeId, "public", "app.exe", "app", "1.0.0", "/apps/app"),
            (read.WaitForProcessId, read.ScopeId, read.SourceFeedName, read.RestartApplication,
                read.PackageToUninstall?.Id, read.PackageToUninstall?.Version.ToString(), read.PackageToUninstall?.InstallPath));
    }
}
