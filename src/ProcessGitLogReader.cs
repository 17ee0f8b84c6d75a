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

        using var process = new Process { StartInfo = startInfo };
        process.Start();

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

        // Reached after all output is read or when the caller disposes the enumerator early; git
        // may still be running then.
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
