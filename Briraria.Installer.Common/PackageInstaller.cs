/*
 * Downloads packages from the session's current feed and installs or uninstalls them by building a
 * deployment folder and handing it to a DeployerRunner with the current scope's deployment
 * handler. PrepareDeploymentFolder extracts the package into the folder's content area and writes
 * a DeploymentManifest. It then fetches the deployer ZIP over HTTP, reusing a cached copy unless
 * the server's Last-Modified is newer and retrying through RetryContext, and extracts it after
 * checking every entry stays inside the target folder. Install chains preparation and running,
 * Uninstall wraps the installed package's manifest instead, and listing merges feed packages with
 * the scope registry. Each operation re-reads the session's current scope and feed.
 */
using Briraria.Installer.Common.Abstraction;

using Hsp.Extensions.Io;

using Microsoft.Extensions.Logging;

using NuGet.Versioning;

using System.Diagnostics;

namespace Briraria.Installer.Common;

public class PackageInstaller
{
    /// <summary>
    /// Shared session; every operation asks it for the current scope or feed at call time rather
    /// than caching them here.
    /// </summary>
    private readonly InstallerSession _session;

    /// <summary>
    /// Fails at construction when there is no enabled scope, but later calls still re-assert the
    /// scope because the session's current scope may change.
    /// </summary>
    public PackageInstaller(InstallerSession session)
    {
        _session = session;

        // Throws if there is no active scope or the scope is disabled
        session.AssertCurrentScope().AssertEnabled();
    }

    /// <summary>
    /// Returns the highest-versioned registry entry whose id matches case-insensitively, or null
    /// when none matches (MaxBy on an empty sequence).
    /// </summary>
    private async Task<InstalledPackage?> GetInstalledPackage(string packageId)
    {
        return (await _session.AssertCurrentScope().Registry.GetInstalledPackagesAsync())
            .Where(p => p.Id.Equals(packageId, StringComparison.OrdinalIgnoreCase))
            .MaxBy(p => p.Version);
    }

    /// <summary>
    /// A deployer counts as valid when the file exists and can be opened as a ZIP archive; the
    /// entries themselves are not checked.
    /// </summary>
    private static bool IsDeployerValid(FileInfo localDeployer)
    {
        if (!localDeployer.Exists)
        {
            return false;
        }

        try
        {
            using var zf = Ionic.Zip.ZipFile.Read(localDeployer.FullName);
        }
        catch
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// One attempt for RetryContext.Run: overwrites the target file with the HTTP response and
    /// reports false when the result is not a readable ZIP, which makes Run try again at once (Run
    /// waits only after an exception).
    /// </summary>
    private static async Task<bool> DownloadDeployer(RetryContext<FileInfo> ctx, string sourceUri, int attempt)
    {
        var logger = ctx.Logger;
        logger?.LogInformation("Downloading deployer from {url} (attempt {attempt})", sourceUri, attempt);
        using var cl = new HttpClient();
        await using var ns = await cl.GetStreamAsync(sourceUri);
        await using var fs = ctx.Context.Create();
        await ns.CopyToAsync(fs);
        // Closes the file before validation so its contents are flushed and the handle is released
        // before the ZIP reader opens the same path.
        fs.Close();

        if (!IsDeployerValid(ctx.Context))
        {
            logger?.LogWarning("Downloaded deployer is invalid. Retrying...");
            return false;
        }

        logger?.LogInformation("Deployer downloaded successfully.");
        return true;
    }

    private static Task<Stream> GetDeployerZipStream(string sourceUri, DirectoryInfo localFolder, bool forceDownload, ILogger<PackageInstaller>? logger = null)
    {
        return GetDeployerZipStream(sourceUri, new FileInfo(Path.Combine(localFolder.FullName, "deployer.zip")), forceDownload, logger);
    }

    /// <summary>
    /// Returns an open read stream on the local deployer ZIP, first downloading it when needed; the
    /// caller owns and must dispose the stream.
    /// </summary>
    private static async Task<Stream> GetDeployerZipStream(string sourceUri, FileInfo localDeployer, bool forceDownload, ILogger<PackageInstaller>? logger = null)
    {
        // A forced download or an invalid or missing local file yields MinValue, which guarantees
        // a download below.
        var localDate = !forceDownload && IsDeployerValid(localDeployer)
            ? localDeployer.LastWriteTime
            : DateTime.MinValue;
        using var cl = new HttpClient();
        var remoteResult = await cl.SendAsync(new HttpRequestMessage(HttpMethod.Head, sourceUri));
        // A missing Last-Modified header gives MinValue, so an existing valid cached file is kept.
        var remoteDate = remoteResult.Content.Headers.LastModified?.ToLocalTime().DateTime ?? DateTime.MinValue;
        // The parent folder must exist before FileInfo.Create can write the download.
        localDeployer.Directory?.Create();

        // Example: a valid cached file written at 10:00 and a server date of 09:00 keeps the
        // cache; a server date of 11:00 downloads again.
        if (remoteDate > localDate || localDate == DateTime.MinValue)
        {
            var rc = new RetryContext<FileInfo>(localDeployer, maxAttempts: 3, retryDelay: TimeSpan.FromSeconds(5))
            {
                Logger = logger
            };
            // Up to three attempts; a thrown exception is logged and followed by a five-second
            // wait before the next attempt.
            var success = await rc.Run((ctx, attempt) => DownloadDeployer(ctx, sourceUri, attempt));
            if (!success)
            {
                throw new Exception($"Failed to download deployer to '{rc.Context.FullName}'.");
            }
        }
        else
        {
            logger?.LogInformation("Using cached deployer from {path}", localDeployer.FullName);
        }

        logger?.LogDebug("Done");
        return localDeployer.OpenRead();
    }

    internal static async Task WriteDeployerToFolder(DirectoryInfo folder, DeployerDownloadOptions? options = null, ILogger<PackageInstaller>? logger = null)
    {
        // Defaults supply SourceUri and ForceDownload when no options are passed.
        options ??= new DeployerDownloadOptions();
        if (!folder.Exists)
        {
            folder.Create();
        }

        using var tf = new TempFolder();
        logger?.LogDebug("Downloading deployer to '{folder}'.", folder.FullName);
        // The ZIP is fetched into a TempFolder disposed at the end of this method, while the
        // extracted files go to the given folder.
        await using var zipStream = await GetDeployerZipStream(options.SourceUri, tf.Folder, options.ForceDownload, logger);
        logger?.LogDebug("Reading ZIP file.");
        using var zip = Ionic.Zip.ZipFile.Read(zipStream);
        logger?.LogDebug("Extracting ZIP file.");
        ExtractAllWithinFolder(zip, folder.FullName);
        logger?.LogDebug("Done.");
    }

    /// <summary>
    /// Checks every entry before extracting anything, so a bad entry throws and leaves the target
    /// folder untouched.
    /// </summary>
    private static void ExtractAllWithinFolder(Ionic.Zip.ZipFile zip, string targetFolder)
    {
        var basePath = Path.GetFullPath(targetFolder);
        // Appending the separator keeps a sibling such as /data2/x from matching the prefix of
        // /data; the comparison is ordinal, so case differences count as outside.
        var basePrefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        foreach (var entry in zip.Entries)
        {
            var entryPath = Path.GetFullPath(Path.Combine(basePath, entry.FileName));
            // Example: for target /data, entry "../x.txt" resolves to /x.txt, matches neither the
            // prefix nor the base itself, and throws.
            if (!entryPath.StartsWith(basePrefix, StringComparison.Ordinal) && !String.Equals(entryPath, basePath, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"ZIP entry '{entry.FileName}' points outside of '{basePath}'.");
            }
        }

        zip.ExtractAll(targetFolder);
    }

    [Obsolete("Use a different overload.")]
    public Task<DeploymentFolder> PrepareDeploymentFolder(IPackage package, bool forSelfUpdate = true)
    {
        return this.PrepareDeploymentFolder(package, new DeploymentOptions { ForSelfUpdate = forSelfUpdate });
    }

    public Task<DeploymentFolder> PrepareDeploymentFolder(IPackage package, DeploymentOptions? options = null)
    {
        // Overloads without a folder pass String.Empty, leaving the location to DeploymentFolder.
        return this.PrepareDeploymentFolder(String.Empty, package.Id, package.Version, options);
    }

    [Obsolete("Use a different overload.")]
    public Task<DeploymentFolder> PrepareDeploymentFolder(string packageId, SemanticVersion version, bool forSelfUpdate)
    {
        return this.PrepareDeploymentFolder(packageId, version, new DeploymentOptions { ForSelfUpdate = forSelfUpdate });
    }

    public Task<DeploymentFolder> PrepareDeploymentFolder(string packageId, SemanticVersion version, DeploymentOptions? options = null)
    {
        return this.PrepareDeploymentFolder(String.Empty, packageId, version, options);
    }

    [Obsolete("Use a different overload.")]
    public Task<DeploymentFolder> PrepareDeploymentFolder(string folder, IPackage package, bool forSelfUpdate = true)
    {
        return this.PrepareDeploymentFolder(folder, package, new DeploymentOptions { ForSelfUpdate = forSelfUpdate });
    }

    public Task<DeploymentFolder> PrepareDeploymentFolder(string folder, IPackage package, DeploymentOptions? options = null)
    {
        return this.PrepareDeploymentFolder(folder, package.Id, package.Version, options);
    }

    [Obsolete("Use a different overload.")]
    public Task<DeploymentFolder> PrepareDeploymentFolder(string folder, string packageId, SemanticVersion version, bool forSelfUpdate)
    {
        return this.PrepareDeploymentFolder(folder, packageId, version, new DeploymentOptions { ForSelfUpdate = forSelfUpdate });
    }

    public async Task<DeploymentFolder> PrepareDeploymentFolder(string folder, string packageId, SemanticVersion version, DeploymentOptions? options = null)
    {
        var deploymentFolder = new DeploymentFolder(folder);

        options ??= new DeploymentOptions();

        // A null version selects the feed's highest listed version; Max on an empty list gives
        // null, which the next check turns into an exception.
        if (version == null)
        {
            var versions = await _session.AssertCurrentFeed().PackageFeed.ListVersions(packageId);
            version = versions.Max()!;
        }

        if (version == null)
        {
            throw new InvalidOperationException($"No version found for pacakge '{packageId}'");
        }

        this.RaiseOnOperationStarted("Downloading");
        // The package stream is disposed after extraction, before the manifest and deployer are
        // written.
        await using (var packageStream = await _session.AssertCurrentFeed().PackageFeed.GetPackageZipStream(packageId, version))
        using (var zf = Ionic.Zip.ZipFile.Read(packageStream))
        {
            ExtractAllWithinFolder(zf, deploymentFolder.ContentFolder.FullName);
        }


        ProcessStartInfo? restartAfterDeployment = null;
        // Self-update settings apply only when ForSelfUpdate is set; otherwise the manifest gets
        // no restart command and keeps the caller's WaitForProcessId.
        if (options.ForSelfUpdate)
        {
            var p = Process.GetCurrentProcess();
            if (options.WaitForProcessId == 0)
            {
                // Zero means no process was given, so the current process is waited for; this
                // writes into the caller's options object.
                options.WaitForProcessId = p.Id;
            }

            if (options.WithRestart)
            {
                restartAfterDeployment = new ProcessStartInfo
                {
                    FileName = options.RestartApplication,
                    Arguments = options.RestartApplicationArguments
                };

                if (String.IsNullOrEmpty(restartAfterDeployment.FileName))
                {
                    // With no restart application configured, the current process's main module
                    // name is used, with the configured arguments unchanged.
                    restartAfterDeployment.FileName = p.MainModule?.ModuleName;
                }
            }
        }

        var manifest = new DeploymentManifest
        {
            WaitForProcessId = options.WaitForProcessId,
            ShowProgress = options.ShowProgress,
            ApplicationName = _session.ApplicationName,
            RestartApplication = restartAfterDeployment?.FileName,
            RestartApplicationArguments = restartAfterDeployment?.Arguments,
            SourceFeedName = _session.AssertCurrentFeed().Name,
            ScopeId = _session.AssertCurrentScope().Id
        };
        // The manifest is written before the deployer is fetched, so a failed deployer download
        // leaves a folder that has content and a manifest but no deployer.
        manifest.WriteToFile(deploymentFolder.DeploymentManifestFile.FullName);
        await WriteDeployerToFolder(deploymentFolder.DeployerFolder, null, this.CreateLogger(packageId));

        return deploymentFolder;
    }


    [Obsolete("Use a different overload.")]
    public Task Install(IPackage package, bool forSelfUpdate)
    {
        return Install(package, new DeploymentOptions { ForSelfUpdate = forSelfUpdate });
    }

    public Task Install(IPackage package, DeploymentOptions? options = null)
    {
        return this.Install(package.Id, package.Version, options);
    }

    [Obsolete("Use a different overload.")]
    public Task Install(string packageId, SemanticVersion version, bool forSelfUpdate)
    {
        return this.Install(packageId, version, new DeploymentOptions { ForSelfUpdate = forSelfUpdate });
    }

    public async Task Install(string packageId, SemanticVersion version, DeploymentOptions? options = null)
    {
        this.RaiseOnOperationStarted("Preparing Deployment folder");
        // The deployment folder is disposed once installation finishes or throws.
        using var df = await this.PrepareDeploymentFolder(packageId, version, options);
        this.RaiseOnOperationStarted("Start Installing");
        await this.Install(df);
    }

    public async Task Install(DeploymentFolder df)
    {
        // Reads the package manifest that preparation extracted with the content and names the
        // logger after its id.
        var manifest = Manifest.FromFile(df.ManifestFile.FullName);
        ArgumentNullException.ThrowIfNull(manifest, nameof(manifest));
        await new DeployerRunner(df, _session.AssertCurrentScope().DeploymentHandler) { Logger = CreateLogger(manifest.Id) }.Run();
    }

    public async Task<IEnumerable<Package>> ListPackages(bool latestOnly = true)
    {
        // Materialised to a list so installed-only packages can be appended below.
        var packages = (await _session.AssertCurrentFeed().PackageFeed.ListAvailablePackages(latestOnly)).ToList();

        var scope = _session.AssertCurrentScope();
        var installedPackages = await scope.Registry.GetInstalledPackagesAsync();

        // Only feed packages allowed in the scope get installation details; the others stay in the
        // result without them.
        foreach (var p in packages.Where(p => p.IsAllowedInScope(scope)))
        {
            if (installedPackages.TryGetById(p.Id) is { } installed)
            {
                p.InstalledBy = installed.InstalledBy;
                p.InstalledFolder = installed.InstallPath.ToDirectoryInfo();
                p.InstalledVersion = installed.Version;
            }
        }

        foreach (var installedPackage in installedPackages)
        {
            // Registry packages the feed no longer lists are added with their installed version as
            // both version and installed version.
            if (packages.TryGetById(installedPackage.Id) is null)
            {
                packages.Add(new Package(installedPackage.Id, installedPackage.Version)
                {
                    InstalledBy = installedPackage.InstalledBy,
                    InstalledFolder = installedPackage.InstallPath.ToDirectoryInfo(),
                    InstalledVersion = installedPackage.Version
                });
            }
        }

        if (_session.IconProvider is not null)
        {
            // Icons are fetched in parallel for packages that lack one; any error leaves that
            // package's icon null without failing the listing.
            await Task.WhenAll(packages.Select(async package =>
            {
                try
                {
                    if (package.IconData is not null) return package;
                    var icon = await _session.IconProvider.GetIcon(package.Id, package.Version);
                    package.IconData = icon;
                }
                // ReSharper disable once EmptyGeneralCatchClause - Ignore any error when getting the icon
                catch
                {
                }

                return package;
            }));
        }

        return packages;
    }

    /// <summary>
    ///     Lists the versions of a package.
    /// </summary>
    /// <returns>Enumeration of versions of the package.</returns>
    public Task<IEnumerable<SemanticVersion>> ListVersions(IPackage package)
    {
        return this.ListVersions(package.Id);
    }

    public async Task<IEnumerable<SemanticVersion>> ListVersions(string packageId)
    {
        return await _session.AssertCurrentFeed().PackageFeed.ListVersions(packageId);
    }

    public Task Uninstall(IPackage package, bool force = false)
    {
        return this.Uninstall(package.Id, force);
    }

    public async Task Uninstall(string packageId, bool force = false)
    {
        RaiseOnOperationStarted("Uninstalling");

        // The installed entry with the highest version is removed.
        var package = await this.GetInstalledPackage(packageId);
        var directoryInfo = package?.InstallPath.ToDirectoryInfo();
        // Without force, a missing registry entry or install folder throws; with force, the call
        // does nothing and returns.
        if (directoryInfo?.Exists != true && !force)
        {
            throw new InvalidOperationException("The package is not installed.");
        }

        if (directoryInfo?.Exists == true && package is not null)
        {
            // build deployment folder
            using var deploymentFolder = new DeploymentFolder();
            await WriteDeployerToFolder(deploymentFolder.DeployerFolder, null, CreateLogger(packageId));
            // Prefers the manifest inside the install folder and falls back to an empty manifest
            // built from the registry id and version.
            if (!deploymentFolder.CopyManifestFromFolder(directoryInfo.FullName))
            {
                deploymentFolder.CreateEmptyManifest(package.Id, package.Version);
            }

            // Unlike installation, this manifest names the package to remove and sets no process
            // wait or restart.
            var dm = new DeploymentManifest
            {
                ScopeId = _session.AssertCurrentScope().Id,
                ApplicationName = _session.ApplicationName,
                PackageToUninstall = package
            };

            dm.WriteToFile(deploymentFolder.DeploymentManifestFile.FullName);

            // run the deployment
            await new DeployerRunner(deploymentFolder, _session.AssertCurrentScope().DeploymentHandler)
            {
                Logger = LogHelper.CreateLogger<PackageInstaller>(package, _session.CurrentScope)
            }.Run();
        }
    }

    private ILogger<PackageInstaller> CreateLogger(string packageId)
    {
        return LogHelper.CreateLogger<PackageInstaller>(packageId: packageId, _session.AssertCurrentScope());
    }

    public async Task PublishPackage(PackageWithContent pwc, string publishingKey)
    {
        // PublishPackage reads CurrentFeed directly rather than asserting it, so a null feed
        // throws ArgumentNullException.
        ArgumentNullException.ThrowIfNull(_session.CurrentFeed, "_session.CurrentFeed");

        // The icon is stored before publishing, so it stays stored even when the feed rejects the
        // package.
        if (_session.IconProvider is not null && pwc.IconData is not null)
        {
            await _session.IconProvider.StoreIcon(pwc.Id, pwc.Version, pwc.IconData);
        }

        await _session.CurrentFeed.PackageFeed.PublishPackage(pwc, publishingKey);
    }

    public async Task<SemanticVersion> GetLatestAvailbleVersion(string packageId)
    {
        // Picks the highest semantic version from the feed and throws when the feed lists none.
        return (await ListVersions(packageId)).Max() ?? throw new Exception($"No versions found for package '{packageId}'");
    }

    public async Task<SemanticVersion?> GetInstalledVersion(string packageId)
    {
        return (await this.GetInstalledPackage(packageId))?.Version;
    }

    /// <summary>
    /// Raised with a stage name: "Preparing Deployment folder", "Downloading" and "Start
    /// Installing" in that order for Install, and "Uninstalling" for removal.
    /// </summary>
    public event EventHandler<string>? OnOperationStarted;

    private void RaiseOnOperationStarted(string operationName)
    {
        OnOperationStarted?.Invoke(this, operationName);
    }
}
