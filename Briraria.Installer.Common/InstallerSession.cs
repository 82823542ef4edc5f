/*
 * Holds the state of one installer run: a feed provider, an application name, an icon provider,
 * and the feed and scope currently selected. The Create overloads construct a session and then
 * await Initialize. Initialize picks the feed whose Name matches the internal or public feed name,
 * and the first enabled scope. IsInternal is read only inside Initialize, so it has to be set
 * before that call; with the Create overloads it is still false at that point.
 */
using Briraria.Installer.Common.Abstraction;

namespace Briraria.Installer.Common;

public class InstallerSession
{
	public static async Task<InstallerSession> Create(string? applicationName = null)
	{
		var instance = new InstallerSession(applicationName);

		await instance.Initialize();

		return instance;
	}

	public static async Task<InstallerSession> Create(IFeedProvider provider, string? applicationName = null)
	{
		var instance = new InstallerSession(provider, applicationName);

		await instance.Initialize();

		return instance;
	}

	public bool IsInternal { get; set; } = false;

	public IFeedProvider Provider { get; }

	public string ApplicationName { get; }

	public InstallerSession(string? applicationName = null) : this(new DefaultFeedProvider(), applicationName)
	{
	}

	public InstallerSession(IFeedProvider provider, string? applicationName = null)
	{
		Provider        = provider;
		// A null or empty name falls back to "Installer Core".
		ApplicationName = string.IsNullOrEmpty(applicationName) ? "Installer Core" : applicationName;
	}

	public IIconProvider IconProvider { get; } = new AzureStorageIconProvider();

	public async Task Initialize()
	{
		var feedName  = IsInternal ? Constants.InternalFeedName : Constants.PublicFeedName;
		var feeds     = await Provider.GetFeeds();
		// Stays null when no feed has the chosen name, and AssertCurrentFeed then throws.
		CurrentFeed = feeds.FirstOrDefault(a => a.Name == feedName);

		var scopes   = await InstallerScope.Enumerate();
		// Null when no scope is enabled. AssertCurrentScope turns that into an exception at the
		// point of use.
		CurrentScope = scopes.FirstOrDefault(sc => sc.IsEnabled);
	}

	public InstallerScope? CurrentScope { get; set; }
	public Feed?           CurrentFeed  { get; set; }

	public Feed AssertCurrentFeed() => CurrentFeed ?? throw new Exception("Current feed is not specified");

	public InstallerScope AssertCurrentScope() => CurrentScope ?? throw new Exception("Current scope is not specified");
}
