/*
 * Implements the package feed over the NuGet client libraries for a v3 source, which may be a
 * remote index or a local folder. Each operation builds a fresh SourceRepository through
 * GetRepository, so changes to AuthenticationType or NonInteractive apply on the next call.
 * Listing and version lookups go through the list and find-by-id resources with caching turned
 * off, and downloads are buffered fully into memory. Publishing adds a generated .nuspec to the
 * supplied zip, saves the result as a temporary .nupkg and pushes that file with the given key.
 */
using System.Net;
using Bc.Development.DevOps;
using Briraria.Installer.Common.Abstraction;
using Hsp.Extensions.Io;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Credentials;
using NuGet.Packaging;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

namespace Briraria.Installer.Common.Feeds;

/// <summary>
/// A NuGet v3 feed such as Azure Artifacts (its index.json), or a local NuGet folder feed given as a folder path or file URI.
/// </summary>
public class AzureArtifactsFeed : IPackageFeed
{
    private readonly Uri _feedUri;
    private readonly NetworkCredential? _credentials;

    public AzureArtifactsFeed(Uri feedUri, NetworkCredential? credentials)
    {
        _feedUri = feedUri;
        _credentials = credentials;
    }

    public AuthenticationType AuthenticationType { get; set; }

    public bool NonInteractive { get; set; }

    private SourceRepository GetRepository()
    {
        var source = new PackageSource(_feedUri.IsFile ? _feedUri.LocalPath : _feedUri.AbsoluteUri);
        // Credentials only come into play for UserPassword. Explicit ones are attached to the
        // source; otherwise, if the global settings permit, NuGet's default credential service is
        // set up, with NonInteractive deciding whether it may prompt.
        if (AuthenticationType == AuthenticationType.UserPassword)
        {
            if (_credentials is not null)
                source.Credentials = new PackageSourceCredential(source.Source, _credentials.UserName, _credentials.Password, isPasswordClearText: true, validAuthenticationTypesText: null);
            else if (GlobalSettings.AllowNugetExternalFeedCredentials)
                DefaultCredentialServiceUtility.SetupDefaultCredentialService(NullLogger.Instance, NonInteractive);
        }

        return Repository.Factory.GetCoreV3(source);
    }

    public async Task<IEnumerable<Package>> ListAvailablePackages(bool latestOnly)
    {
        var list = (await GetRepository().GetResourceAsync<ListResource>())!;
        // An empty search term lists everything; the flags are prerelease included, all versions
        // only when latestOnly is false, and delisted packages excluded.
        var found = await list.ListAsync(string.Empty, true, !latestOnly, false, NullLogger.Instance, CancellationToken.None);
        var packages = new List<Package>();
        var enumerator = found.GetEnumeratorAsync();
        while (await enumerator.MoveNextAsync())
        {
            var m = enumerator.Current;
            // Each listed entry becomes a Package that carries only its id, version, title and
            // description.
            packages.Add(new Package(m.Identity.Id, m.Identity.Version) { Title = m.Title, Description = m.Description });
        }

        return packages;
    }

    public async Task<IEnumerable<SemanticVersion>> ListVersions(string packageId)
    {
        var finder = (await GetRepository().GetResourceAsync<FindPackageByIdResource>())!;
        // NoCache makes every call query the source afresh, so a version pushed a moment ago is
        // found; the context is disposed when the method returns.
        using var cache = new SourceCacheContext { NoCache = true };
        return await finder.GetAllVersionsAsync(packageId, cache, NullLogger.Instance, CancellationToken.None);
    }

    public async Task<Stream> GetPackageZipStream(string packageId, SemanticVersion version)
    {
        var finder = (await GetRepository().GetResourceAsync<FindPackageByIdResource>())!;
        using var cache = new SourceCacheContext { NoCache = true };
        // The nupkg is copied into memory so that the returned stream outlives the cache context;
        // the caller owns the stream.
        var ms = new MemoryStream();
        // The version is parsed from its full string so prerelease and metadata labels survive, as
        // in 1.2.3-beta. A false result means the version is not in the feed, and it becomes an
        // exception that names the package.
        if (!await finder.CopyNupkgToStreamAsync(packageId, NuGetVersion.Parse(version.ToFullString()), ms, cache, NullLogger.Instance, CancellationToken.None))
            throw new Exception($"Package '{packageId}' version {version} not found in the feed.");

        // Rewinds the stream so readers start at the first byte rather than at the end the copy
        // left.
        ms.Position = 0;
        return ms;
    }

    public async Task PublishPackage(PackageWithContent pwc, string key)
    {
        // The temporary folder and the .nupkg inside it are deleted when the method returns, after
        // the push.
        using var tf = new TempFolder();
        var file = Path.Combine(tf.Folder.FullName, $"{pwc.Id}.{pwc.Version}.nupkg");
        // The package contents are read as a zip, get a nuspec entry named after the id
        // (app.nuspec for id app) and are saved as ID.VERSION.nupkg.
        using (var zip = Ionic.Zip.ZipFile.Read(new MemoryStream(pwc.Contents)))
        {
            var nuspec = new MemoryStream();
            new NuGet.Packaging.Manifest(new ManifestMetadata
            {
                Id = pwc.Id,
                Version = NuGetVersion.Parse(pwc.Version.ToFullString()),
                Title = pwc.Title,
                Description = string.IsNullOrEmpty(pwc.Description) ? pwc.Id : pwc.Description,
                Authors = new[] { Environment.UserName }
            }).Save(nuspec);
            zip.AddEntry(pwc.Id + ".nuspec", nuspec.ToArray());
            zip.Save(file);
        }

        var update = (await GetRepository().GetResourceAsync<PackageUpdateResource>())!;
        // Pushes with no symbol source and a 300-second timeout, returns the same key for every
        // source and uses no symbol key; duplicates are not skipped.
        await update.Push(new[] { file }, null, 300, false, _ => key, _ => null, false, false, null, NullLogger.Instance);
    }
}
