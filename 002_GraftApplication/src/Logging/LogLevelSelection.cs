using Microsoft.Extensions.Logging;

namespace Graft.Application.Logging;

/// <summary>
/// What the surface filters log lines with, and where that value came from.
/// <paramref name="Rejected"/> carries any <c>GRAFT_LOG</c> values that did not parse, because
/// discarding them silently would leave the user unable to see why their setting was ignored.
/// </summary>
public sealed record LogLevelSelection(LogLevel Level, LogLevelSource Source, IReadOnlyList<string> Rejected);
