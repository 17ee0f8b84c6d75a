using Velreza.Gitnautica.History.Application;
using Velreza.Gitnautica.History.Infrastructure;

// Lists the commits of the repository given as the first argument, or of the current folder.
var repositoryPath = args.Length > 0 ? args[0] : ".";
IGetGitHistory history = new ProcessGitLogReader();

await foreach (var commit in history.GetHistoryAsync(repositoryPath))
{
    Console.WriteLine($"{commit.ShortHash}  {commit.Date}  {commit.Author}  {commit.Message}");
}
