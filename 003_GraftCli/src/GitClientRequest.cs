/*
 * Holds one client command as a command and action pair plus optional settings given through
 * object initializers. Options left unset stay null, false or zero, except Paths, which starts
 * empty, and Limit, which starts at 50.
 */
namespace Graft.Cli;

internal sealed record GitClientRequest(string Command, string Action)
{
    public int Index { get; init; }
    public IReadOnlyList<string> Paths { get; init; } = [];
    public string? Message { get; init; }
    public string? Name { get; init; }
    public string? Revision { get; init; }
    public string? Remote { get; init; }
    /// <summary>
    /// Nullable, so an unset mainline can be told apart from any number given.
    /// </summary>
    public int? Mainline { get; init; }
    public string? Branch { get; init; }
    public string? Mode { get; init; }
    public int Limit { get; init; } = 50;
    public int Skip { get; init; }
    public string? Author { get; init; }
    public string? Grep { get; init; }
    public DateTimeOffset? Since { get; init; }
    public DateTimeOffset? Until { get; init; }
    public bool Follow { get; init; }
    public bool IncludeUntracked { get; init; }
    public bool Yes { get; init; }
    public bool All { get; init; }
    public bool Continue { get; init; }
    public bool Abort { get; init; }
}
