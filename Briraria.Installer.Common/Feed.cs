/*
 * Pairs a package feed with an id-like Name and a display Description; ToString returns the Name.
 */
using Briraria.Installer.Common.Abstraction;

namespace Briraria.Installer.Common;

public class Feed
{
    public IPackageFeed PackageFeed { get; }
    public string Name { get; }
    public string Description { get; }

    public Feed(string name, string description, IPackageFeed packageFeed)
    {
        Name = name;
        Description = description;
        PackageFeed = packageFeed;
    }

    public override string ToString()
    {
        return Name;
    }
}
