/*
 * Checks publishing and reading through a session's current feed. Two published versions show up
 * as the latest or as all versions, an unknown id fails, a downloaded package holds the manifest
 * at its zip root, and a folder without a manifest cannot become a package.
 */
using Ionic.Zip;
using NuGet.Versioning;
using static Briraria.Installer.Common.Tests.TestEnvironment;

namespace Briraria.Installer.Common.Tests;

public class FeedTests
{
    [Fact]
    public async Task PublishedVersions_AreListedLatestOrAll_AndTheirPackageHoldsTheManifestAtItsRoot()
    {
        var (session, installer) = await CreateSession();
        await Publish(installer, "feed-app", "1.0.0", "1.1.0");

        var latest = Assert.Single(await installer.ListPackages(true), p => p.Id == "feed-app");
        Assert.Equal(("1.1.0", "feed-app"), (latest.Version.ToString(), latest.Title));
        Assert.Equal(new[] { "1.0.0", "1.1.0" },
            (await installer.ListPackages(false)).Where(p => p.Id == "feed-app").Select(p => p.Version.ToString()).Order());
        Assert.Equal(new[] { "1.0.0", "1.1.0" }, (await installer.ListVersions("feed-app")).Select(v => v.ToString()).Order());
        Assert.Equal(new SemanticVersion(1, 1, 0), await installer.GetLatestAvailbleVersion("feed-app"));
        // An id the feed does not hold must throw rather than yield null.
        await Assert.ThrowsAnyAsync<Exception>(() => installer.GetLatestAvailbleVersion("unknown-app"));

        var feed = session.AssertCurrentFeed().PackageFeed;
        using var zip = ZipFile.Read(await feed.GetPackageZipStream("feed-app", new SemanticVersion(1, 1, 0)));
        Assert.Equal("feed-app", Manifest.Load(zip[Constants.ManifestFileName].OpenReader()).Id);
        // A missing version must fail with a message that names the package.
        var missing = await Assert.ThrowsAnyAsync<Exception>(() => feed.GetPackageZipStream("feed-app", new SemanticVersion(9, 0, 0)));
        Assert.Contains("feed-app", missing.Message);
    }

    [Fact]
    public void PackageWithContent_OfAFolderWithoutManifest_Fails()
    {
        Assert.Throws<InvalidOperationException>(() => PackageWithContent.Create(NewFolder()));
    }
}
