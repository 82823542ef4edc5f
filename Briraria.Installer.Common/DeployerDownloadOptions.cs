/*
 * Options for fetching the deployer archive; the default source is the blob URL, redirected when
 * an emulator endpoint is configured.
 */
namespace Briraria.Installer.Common;

internal class DeployerDownloadOptions
{
    public bool ForceDownload { get; set; }
    public string SourceUri { get; set; } = Constants.ResolveBlobUrl(Constants.DeployerSourceUrl);
}
