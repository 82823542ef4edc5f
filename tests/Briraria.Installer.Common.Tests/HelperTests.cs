/*
 * Covers three helpers: a logger that writes to a per-package log in the scope's .logs folder, a
 * retry runner that repeats on errors or false results, and the parsers from text to semantic
 * versions.
 */
using Briraria.Installer.Common.Helpers;
using Microsoft.Extensions.Logging;
using NuGet.Versioning;

namespace Briraria.Installer.Common.Tests;

public class HelperTests
{
    [Fact]
    public async Task ALogger_WritesItsLineIntoTheScopesLogFolder()
    {
        var scope = await InstallerScope.ById(Constants.UserScopeId);
        LogHelper.CreateLogger<HelperTests>("log-app", scope, "run").LogWarning("Hello {name}", "world");

        // The expected file name joins the id and the run name, so log-app and run give
        // log-app-run.log, and it must hold exactly one line.
        var line = Assert.Single(File.ReadAllLines(Path.Combine(scope.BaseFolder, ".logs", "log-app-run.log")));
        // The line is tab-separated: level WARN, the category in brackets, event id 0 in brackets,
        // then the rendered message.
        Assert.Matches(@"\tWARN\t\[Briraria\.Installer\.Common\.Tests\.HelperTests\]\t\[0\]\tHello world$", line);
    }

    [Fact]
    public async Task Retry_StopsAtTheFirstTrue_RetriesAfterAnError_AndGivesUpAfterItsAttempts()
    {
        var attempts = new List<int>();
        var retry = new RetryContext<string>("context", 3, TimeSpan.Zero);
        Assert.True(await retry.Run((_, attempt) =>
        {
            attempts.Add(attempt);
            // Attempt 1 throws and attempt 2 returns true, so the run stops after two attempts and
            // reports true.
            return attempt == 1 ? throw new IOException() : Task.FromResult(attempt == 2);
        }));
        Assert.Equal(new[] { 1, 2 }, attempts);

        attempts.Clear();
        // Every attempt returns false, so Run gives up after its 3 attempts and reports false.
        Assert.False(await retry.Run((_, attempt) =>
        {
            attempts.Add(attempt);
            return Task.FromResult(false);
        }));
        Assert.Equal(new[] { 1, 2, 3 }, attempts);
    }

    [Fact]
    public void ToSemVer_ReadsVersionsAndSemanticVersions_AndRefusesOthers()
    {
        Assert.Equal(new SemanticVersion(1, 2, 0), "1.2".ToSemVer());
        Assert.Equal(new SemanticVersion(1, 2, 3, "beta"), "1.2.3-beta".ToSemVer());
        // Empty text gives null, while the NotNull form throws on the same input.
        Assert.Null("".ToSemVer());
        Assert.Throws<ArgumentException>(() => "abc".ToSemVer());
        Assert.Throws<ArgumentException>(() => "".ToSemVerNotNull());
    }
}
