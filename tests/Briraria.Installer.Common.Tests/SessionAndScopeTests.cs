/*
 * Checks how InstallerSession picks its feed and scope, and how InstallerScope finds, filters and
 * rejects scopes, inside the shared test home that TestEnvironment sets up. The container and
 * migration tests change process-wide settings (the BCCONTAINERS_ROOT variable and the home
 * folder) and put them back in finally blocks, because every later test in the run sees the same
 * environment.
 */
using Newtonsoft.Json.Linq;

namespace Briraria.Installer.Common.Tests;

public class SessionAndScopeTests
{
    [Fact]
    public async Task Session_TakesThePublicFeedAndTheUserScope_OrTheInternalFeed()
    {
        var session = await InstallerSession.Create("App");
        Assert.Equal((Constants.PublicFeedName, Constants.UserScopeId), (session.AssertCurrentFeed().Name, session.AssertCurrentScope().Id));
        Assert.Equal(Constants.InternalFeedName, (await session.Provider.ByName(Constants.InternalFeedName)).Name);
        // Asking for an unknown feed fails, and the message names the feed that was asked for.
        var unknown = await Assert.ThrowsAnyAsync<Exception>(() => session.Provider.ByName("unknown-feed"));
        Assert.Contains("unknown-feed", unknown.Message);

        // Setting IsInternal alone does not change the feed; Initialize has to run again, and then
        // the internal feed becomes current.
        session.IsInternal = true;
        await session.Initialize();
        Assert.Equal(Constants.InternalFeedName, session.AssertCurrentFeed().Name);
    }

    [Fact]
    public async Task Scopes_ById_ByName_UserEnabled_MachineDisabledForANonAdministrator()
    {
        var user = await InstallerScope.ById(Constants.UserScopeId);
        Assert.Equal(user, await InstallerScope.ByName("user-wide"));
        // The user scope lives under the home folder that TestEnvironment set up for the run.
        Assert.StartsWith(Path.Combine(TestEnvironment.Root, "home"), user.BaseFolder);
        var machine = await InstallerScope.ById(Constants.MachineScopeId);
        Assert.Equal("Machine-wide", machine.Name);
        // In this run the machine scope is expected to be disabled, so AssertEnabled throws
        // InvalidOperationException for it.
        Assert.False(machine.IsEnabled);
        Assert.Throws<InvalidOperationException>(machine.AssertEnabled);
        Assert.Equal(new[] { user }, await InstallerScope.EnumerateEnabled());
        // With no argument EnumerateKnownScopes lists only enabled scopes; passing false also
        // lists the disabled machine scope, which comes before the user scope.
        Assert.Equal(new[] { user }, await InstallerScope.EnumerateKnownScopes());
        Assert.Equal(new[] { machine, user }, await InstallerScope.EnumerateKnownScopes(false));
        // AssertKnownScope accepts the machine scope even though it is disabled, unlike the
        // container scope in the next test.
        InstallerScope.AssertKnownScope(machine);
        await Assert.ThrowsAnyAsync<Exception>(() => InstallerScope.ById("unknown-scope"));
        await Assert.ThrowsAnyAsync<Exception>(() => InstallerScope.ByName("unknown-scope"));
    }

    [Fact]
    public async Task AContainerFolder_YieldsAContainerScope_ThatDeploymentsRefuse()
    {
        var root = TestEnvironment.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "bc1"));
        Environment.SetEnvironmentVariable("BCCONTAINERS_ROOT", root);
        try
        {
            // A folder directly under BCCONTAINERS_ROOT is found as a scope by its folder name.
            var scope = await InstallerScope.ByName("bc1");
            Assert.True(scope.IsEnabled);
            // For root "/r" and container "bc1" the base folder is
            // "/r/bc1/run/my/programs/machine".
            Assert.Equal(Path.Combine(root, "bc1", "run", "my", "programs", "machine"), scope.BaseFolder);
            Assert.IsType<ContainerDeploymentHandler>(scope.DeploymentHandler);
            Assert.Throws<NotSupportedException>(() => InstallerScope.AssertKnownScope(scope));
        }
        finally
        {
            // Cleared again so that later tests do not see the container folder.
            Environment.SetEnvironmentVariable("BCCONTAINERS_ROOT", null);
        }
    }

    [Fact]
    public async Task LegacyInstalledPackages_AreMigratedIntoTheUserScopeRegistry()
    {
        var home = TestEnvironment.NewFolder();
        var appFolder = Path.Combine(home, "legacy-app");
        Directory.CreateDirectory(Path.Combine(home, ".upack"));
        // The second legacy entry has a version but no name.
        File.WriteAllText(Path.Combine(home, ".upack", "installedPackages.json"), new JArray(
            new JObject { ["name"] = "legacy-app", ["version"] = "2.1", ["path"] = appFolder, ["installedBy"] = "someone" },
            new JObject { ["version"] = "1.0" }).ToString());
        TestEnvironment.SetHome(home);
        try
        {
            var registry = (await InstallerScope.ById(Constants.UserScopeId)).Registry;
            // Only the named entry comes through; the nameless one is dropped, and version "2.1"
            // reads back as "2.1.0".
            var migrated = Assert.Single(await registry.GetInstalledPackagesAsync());
            Assert.Equal(("legacy-app", "2.1.0", appFolder, "someone"),
                (migrated.Id, migrated.Version.ToString(), Path.GetFullPath(migrated.InstallPath!), migrated.InstalledBy));
        }
        finally
        {
            // Restores the shared home used by every other test.
            TestEnvironment.SetHome(Path.Combine(TestEnvironment.Root, "home"));
        }
    }
}
