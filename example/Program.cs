// Example: publishes a package folder to a local NuGet folder feed, lists the feed's packages, installs the package into the
// user scope, prints its installed folder and uninstalls it. See the README for the commands that run it.
using Briraria.Installer.Common;
using Briraria.Installer.Common.Abstraction;
using Briraria.Installer.Common.Feeds;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: Briraria.Installer.Example FEED-FOLDER PACKAGE-FOLDER");
    return 2;
}

var feedFolder = Directory.CreateDirectory(args[0]).FullName;
var session = await InstallerSession.Create(new LocalFeedProvider(feedFolder), "Example");
var scope = session.AssertCurrentScope();
Console.WriteLine($"Feed '{session.AssertCurrentFeed().Name}' in {feedFolder}, scope '{scope.Name}' in {scope.BaseFolder}");
var installer = new PackageInstaller(session);

var package = PackageWithContent.Create(Path.GetFullPath(args[1]));
Console.WriteLine($"Publishing {package}");
await installer.PublishPackage(package, "key");

Console.WriteLine("Packages:");
foreach (var p in await installer.ListPackages(false))
    Console.WriteLine($"  {p.Id} {p.Version} '{p.Title}', installed: {p.InstalledVersion?.ToString() ?? "no"}");

Console.WriteLine($"Installing {package.Id} {package.Version}");
await installer.Install(package);
var installed = (await installer.ListPackages()).Single(p => p.Id == package.Id);
Console.WriteLine($"Installed {installed.Id} {installed.InstalledVersion} in {installed.InstalledFolder?.FullName}");

Console.WriteLine($"Uninstalling {package.Id}");
await installer.Uninstall(package.Id);
Console.WriteLine($"Installed version of {package.Id} now: {(await installer.GetInstalledVersion(package.Id))?.ToString() ?? "none"}");
return 0;

internal class LocalFeedProvider : IFeedProvider
{
    private readonly string _folder;

    public LocalFeedProvider(string folder)
    {
        _folder = folder;
    }

    public Task<Feed[]> GetFeeds() =>
        Task.FromResult(new[] { new Feed(Constants.PublicFeedName, "Local folder feed", new AzureArtifactsFeed(new Uri(_folder), null)) });
}
