using System.Diagnostics;
using System.Runtime.CompilerServices;
using Velreza.Gitnautica.History.Application;
using Velreza.Gitnautica.History.Domain;

namespace Velreza.Gitnautica.History.Infrastructure;

public sealed class ProcessGitLogReader : IGetGitHistory
{
    /// <summary>
    /// Fields are tab-separated (%x09): full hash, short hash, subject, author name, author date in
    /// ISO-like form. ParseLine depends on this order.
    /// </summary>
    private const string LogFormat = "%H%x09%h%x09%s%x09%an%x09%ai";

    public async IAsyncEnumerable<CommitItem> GetHistoryAsync(
        string repositoryPath,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A missing path or a folder without a .git directory yields an empty sequence instead of
        // starting the tool.
        if (string.IsNullOrWhiteSpace(repositoryPath)
            || !Directory.Exists(Path.Combine(repositoryPath, ".git")))
        {
            yield break;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = "git",
            ArgumentList =
            {
                "-C",
                repositoryPath,
                "log",
                "--format=" + LogFormat
            },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // git's messages in English, so a branch with no commits yet is told from a failure.
        startInfo.Environment["LC_ALL"] = "C";

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        // git's error output is read alongside, so a full error pipe never blocks git.
        var errorOutput = process.StandardError.ReadToEndAsync();

        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Cancelling the caller's token kills git and its children, so a pending read ends instead
        // of waiting on a full pipe.
        using var cancellationRegistration = linkedCancellation.Token.Register(() =>
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // The process may already have exited.
            }
        });

        using var reader = new StreamReader(process.StandardOutput.BaseStream);
        while (await reader.ReadLineAsync(linkedCancellation.Token) is { } line)
        {
            var item = ParseLine(line);
            if (item is not null)
            {
                yield return item;
            }
        }

        // A git that fails (a broken repository, a bad path) is an error, not an empty or partial
        // history, while a branch with no commits yet has an empty one. A cancelled read stays a
        // cancellation.
        await process.WaitForExitAsync(linkedCancellation.Token);
        linkedCancellation.Token.ThrowIfCancellationRequested();
        var error = (await errorOutput).Trim();
        if (process.ExitCode != 0 && !error.Contains("does not have any commits yet"))
        {
            throw new InvalidOperationException(error);
        }

        // Reached only after git has exited above; kept as a best-effort guard.
        if (!process.HasExited)
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Best-effort termination.
            }
        }
    }

    private static CommitItem? ParseLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        var parts = line.Split('\t');
        // Lines with fewer than five fields are skipped; extra tab-separated fields are ignored.
        if (parts.Length < 5)
        {
            return null;
        }

        var hash = parts[0].Trim();
        var shortHash = parts[1].Trim();
        var message = parts[2].Trim();
        var author = parts[3].Trim();
        var date = parts[4].Trim();

        return new CommitItem
        {
            Hash = hash,
            ShortHash = shortHash,
            Message = message,
            Author = author,
            Date = date
        };
    }
}
