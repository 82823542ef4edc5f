/*
 * Returns a fixed pair of package feeds, public and internal, each wrapping an Azure Artifacts
 * NuGet v3 endpoint taken from Constants. Nothing is fetched, and a new array is built on each
 * call.
 */
using System.Threading.Tasks;
using Bc.Development.DevOps;
using Briraria.Installer.Common.Abstraction;
using Briraria.Installer.Common.Feeds;

namespace Briraria.Installer.Common;

public class DefaultFeedProvider : IFeedProvider
{
    public async Task<Feed[]> GetFeeds()
    {
        // Task.FromResult wraps the synchronously built array to fit the async interface. The
        // public feed is read without authentication, and the internal feed with user/password
        // credentials.
        return await Task.FromResult(new Feed[]
        {
            new Feed(
                Constants.PublicFeedName, // ID
                "Public", // Display name
                new AzureArtifactsFeed(
                    new System.Uri(Constants.PublicFeedUri),
                    null)
                {
                    AuthenticationType = AuthenticationType.None
                }),
            new Feed(
                Constants.InternalFeedName, // ID
                "Internal", // Display name
                new AzureArtifactsFeed(
                    new System.Uri(Constants.InternalFeedUri),
                    null)
                {
                    AuthenticationType = AuthenticationType.UserPassword
                })
        });
    }
}
