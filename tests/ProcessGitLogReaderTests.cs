/*
 * Tests the reader against real git repositories, each built by the Git helper in its own fresh
 * temporary folder. They cover the order and fields of the commits read, the cases that yield
 * nothing, failure when git errors, and cancellation.
 */
using System.Diagnostics;
using Velreza.Gitnautica.History.Infrastructure;
using Xunit;

namespace Velreza.Gitnautica.History.Tests;

public sealed class ProcessGitLogReaderTests
{
    [Fact]
    public async Task ReadsCommitsNewestFirstWithEachField()
    {
        var path = Directory.CreateTempSubdirectory().FullName;
        Git(path, "init");
        // The fixed date and the per-command user settings make Author and Date predictable
        // without any global git configuration.
        Git(path, "-c", "user.name=Ada", "-c", "user.email=ada@localhost", "commit", "--allow-empty",
            "--date=2020-01-02T03:04:05+0000", "-m", "First");
        Git(path, "-c", "user.name=Bob", "-c", "user.email=bob@localhost", "commit", "--allow-empty", "-m", "Second");

        var commits = await new ProcessGitLogReader().GetHistoryAsync(path).ToListAsync();

        // Newest first, so the later commit "Second" comes before "First".
        Assert.Equal(["Second", "First"], commits.Select(c => c.Message));
        var first = commits[1];
        Assert.Matches("^[0-9a-f]{40}$", first.Hash);
        // The short hash must be a prefix of the full 40-character hash.
        Assert.StartsWith(first.ShortHash, first.Hash);
        Assert.Equal("Ada", first.Author);
        Assert.Equal("2020-01-02 03:04:05 +0000", first.Date);
    }

    [Fact]
    public async Task YieldsNothingForBlankPathFolderWithoutGitOrRepositoryWithoutCommits()
    {
        var reader = new ProcessGitLogReader();
        // A blank path, a folder without .git and a repository with no commits each give an empty
        // sequence, not an exception.
        Assert.Empty(await reader.GetHistoryAsync(" ").ToListAsync());
        var path = Directory.CreateTempSubdirectory().FullName;
        Assert.Empty(await reader.GetHistoryAsync(path).ToListAsync());
        Git(path, "init");
        Assert.Empty(await reader.GetHistoryAsync(path).ToListAsync());
    }

    [Fact]
    public async Task FailingGitThrowsInsteadOfYieldingNothing()
    {
        var path = Directory.CreateTempSubdirectory().FullName;
        // An empty .git folder makes git fail, and that failure must surface as
        // InvalidOperationException.
        Directory.CreateDirectory(Path.Combine(path, ".git"));
        await Assert.ThrowsAsync<InvalidOperationException>(
            async () => await new ProcessGitLogReader().GetHistoryAsync(path).ToListAsync());
    }

    [Fact]
    public async Task CancelledTokenEndsTheRead()
    {
        var reader = new ProcessGitLogReader();
        var path = Directory.CreateTempSubdirectory().FullName;
        Git(path, "init");
        // The token is cancelled before enumeration starts. ThrowsAnyAsync also accepts derived
        // types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            async () => await reader.GetHistoryAsync(path, new CancellationToken(true)).ToListAsync());
    }

    private static void Git(string path, params string[] arguments)
    {
        // Each argument is passed to git separately, and any nonzero exit code fails the test.
        using var process = Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = path })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
