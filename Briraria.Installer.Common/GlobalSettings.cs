/*
 * Process-wide mutable switches; by default the embedded web view is on and external NuGet feed
 * credentials are off.
 */
namespace Briraria.Installer.Common;

public static class GlobalSettings
{
    public static bool UseEmbeddedWebView { get; set; } = true;
    public static bool AllowNugetExternalFeedCredentials { get; set; }
}
