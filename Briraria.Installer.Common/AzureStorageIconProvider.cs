/*
 * Reads and writes package icons as PNG blobs in one Azure Blob Storage container. Reads are plain
 * anonymous HTTP GETs against the container URL. That URL goes through Constants.ResolveBlobUrl,
 * so a configured emulator endpoint can replace the public host. Writes go through the Azure SDK
 * with a shared-key credential and need an access key, given either to the constructor or later
 * through EnableWriteAccess before StoreIcon is called. The instance owns its HttpClient and
 * releases it in Dispose.
 */
using Azure.Storage;
using Azure.Storage.Blobs;
using Bc.Development.DevOps;
using Briraria.Installer.Common.Abstraction;
using NuGet.Versioning;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Briraria.Installer.Common;

public sealed class AzureStorageIconProvider : IIconProvider, IDisposable
{
    private const string DefaultAccountName = "eospublictoolsstorage";
    private const string DefaultContainerName = "installer";
    /// <summary>
    /// This field is not readonly so that EnableWriteAccess can set it after construction; while it
    /// is null or empty, StoreIcon refuses to run.
    /// </summary>
    private string? _accessKey;
    private readonly HttpClient _client;

    public string AccountName { get; }
    public string ContainerName { get; }

    public AzureStorageIconProvider(string? accessKey = null)
        : this(DefaultAccountName, DefaultContainerName, accessKey)
    {
    }

    public AzureStorageIconProvider(string accountName, string containerName, string? accessKey = null)
    {
        _client = new HttpClient();
        _accessKey = accessKey;
        AccountName = accountName;
        ContainerName = containerName;
    }

    private string GetBaseUri()
        => Constants.ResolveBlobUrl($"https://{AccountName}.blob.core.windows.net/{ContainerName}");

    public void EnableWriteAccess(string key)
    {
        _accessKey = key;
    }

    public async Task<byte[]> GetIcon(string packageId, SemanticVersion version)
    {
        var iconPath = GetIconPath(packageId, version);
        var baseUri = GetBaseUri();
        // The request carries no credentials, and GetStreamAsync throws HttpRequestException on a
        // non-success status.
        await using var stream = await _client.GetStreamAsync($"{baseUri}/{iconPath}");
        using var ms = new System.IO.MemoryStream();
        await stream.CopyToAsync(ms);
        return ms.ToArray();
    }

    public async Task StoreIcon(string packageId, SemanticVersion version, byte[] data)
    {
        if (string.IsNullOrEmpty(_accessKey))
        {
            throw new UnauthorizedAccessException("No access key provided. Call EnableWriteAccess first.");
        }
        var blobClient = GetBlobClient(packageId, version);
        using var ms = new System.IO.MemoryStream(data);
        // With overwrite set to true, an icon already stored for the same package is replaced
        // rather than causing a failure.
        await blobClient.UploadAsync(ms, overwrite: true);
    }

    private BlobClient GetBlobClient(string packageId, SemanticVersion version)
    {
        // The credential and container client are built again on each upload, using whatever key
        // is current at that moment.
        var credential = new StorageSharedKeyCredential(AccountName, _accessKey);
        var blobServiceClient =
            new BlobContainerClient(new Uri(GetBaseUri()), credential, options: null);
        return blobServiceClient.GetBlobClient(GetIconPath(packageId, version));
    }

    private static string GetIconPath(string packageId, SemanticVersion version)
    {
        // The blob name is relative to the container URL used by both reads and writes, so package
        // id Foo maps to icons/Foo.png.
        return $"icons/{packageId}.png";
    }

    public void Dispose()
    {
        _client.Dispose();
    }
}
