using System.Text.Json.Serialization;

namespace Graft.Application.Journal;

/// <summary>
/// One git command graft ran, as a record: when it started, how long it ran, and how it ended.
/// <para>
/// <b>What an entry is not.</b> Not a stored value, not part of any result: a record of an act that
/// already happened, which is why writing it cannot change what graft does. Not a capture of what
/// git <i>answered</i>: the journal records that a command ran and how it ended. Not current state:
/// the journal only grows, and nothing is ever removed to reflect a change.
/// </para>
/// <para>
/// <b>The unit.</b> An entry is one git process against one repository.
/// </para>
/// </summary>
public sealed record GitJournalEntry
{
    /// <summary>When the process started.</summary>
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>How long it ran.</summary>
    public required TimeSpan Duration { get; init; }

    /// <summary>
    /// The command line (<c>git …</c>).
    /// </summary>
    public required string Command { get; init; }

    /// <summary>
    /// The repository the command ran against; absent for commands that have no repository yet.
    /// </summary>
    public string? Repository { get; init; }

    /// <summary>The process' exit code; <c>0</c> is success.</summary>
    public required int ExitCode { get; init; }

    /// <summary>
    /// Background work - a status or queue refresh - as opposed to user-initiated commands.
    /// </summary>
    public required bool IsBackgroundRead { get; init; }

    /// <summary>
    /// Whether the command exited cleanly. Computed, and kept off the file: a second source of it
    /// would be a fact that can disagree with <see cref="ExitCode"/>.
    /// </summary>
    [JsonIgnore]
    public bool Succeeded => ExitCode == 0;
}
