using Velreza.Gitnautica.History.Domain;

namespace Velreza.Gitnautica.History.Application;

/// <summary>
/// Reads a repository's commit history, newest first.
/// </summary>
public interface IGetGitHistory
{
    IAsyncEnumerable<CommitItem> GetHistoryAsync(string repositoryPath, CancellationToken cancellationToken = default);
}
