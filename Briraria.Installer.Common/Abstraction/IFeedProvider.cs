/*
 * Supplies the known feeds; ByName picks one by exact name or throws when none matches.
 */
namespace Briraria.Installer.Common.Abstraction;

public interface IFeedProvider
{
    Task<Feed[]> GetFeeds();

    async Task<Feed> ByName(string name)
    {
        return (await GetFeeds()).FirstOrDefault(f => f.Name == name) ??
               throw new Exception("No feed with name '" + name + "' found.");
    }
}
