namespace Velreza.Gitnautica.History.Domain;

/// <summary>
/// One commit of a repository's history, as read from git log.
/// </summary>
public sealed class CommitItem
{
    public required string Hash { get; init; }

    public required string ShortHash { get; init; }

    public required string Message { get; init; }

    public required string Author { get; init; }

    public required string Date { get; init; }
}
