using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// A ref by its name and kind.
/// </summary>
public sealed record GitRefLabel(string Name, GitRefKind Kind);

/// <summary>
/// Index is the entry's position in the reflog and Selector the text that names it; Hash is the
/// commit the ref pointed to.
/// </summary>
public sealed record GitReflogEntry(
    int Index,
    string Selector,
    string Hash,
    string Message,
    DateTimeOffset Date
);
