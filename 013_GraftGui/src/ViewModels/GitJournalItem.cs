using System.Globalization;
using Graft.Application.Journal;

namespace Graft.Gui.ViewModels;

/// <summary>
/// One journal entry for the GitJournalWindow — a git call.
/// </summary>
public sealed class GitJournalItem
{
    public GitJournalItem(GitJournalEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Entry = entry;
        // The start time is turned into local time before formatting, so rows show the viewer's
        // clock.
        Time = entry.StartedAt.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture);
        RepositoryPath = entry.Repository ?? string.Empty;
        Repository = RepositoryName(entry.Repository);
        Duration = FormatDuration(entry.Duration);
        // On failure the exit code is filled into the localized "Journal.Exit" template.
        Result = entry.Succeeded ? Localization.Localizer.Current.Get("Journal.Ok") : Localization.Localizer.Current.Format("Journal.Exit", entry.ExitCode);
        Failed = !entry.Succeeded;
        // The row text joins time, repository, command, duration and result with tabs, in that
        // order.
        Text = string.Join('\t', Time, Repository, entry.Command, Duration, Result);
    }

    public GitJournalEntry Entry { get; }

    /// <summary>HH:mm:ss, local time, when the call started.</summary>
    public string Time { get; }

    /// <summary>The repository's display name, or a dash outside any repository.</summary>
    public string Repository { get; }

    /// <summary>The repository's worktree path — empty outside any repository.</summary>
    public string RepositoryPath { get; }

    /// <summary>The arguments after `git`, as they ran.</summary>
    public string Command => Entry.Command;

    /// <summary>"12 ms", or seconds from one second on.</summary>
    public string Duration { get; }

    /// <summary>The localized success text, or the exit code on failure.</summary>
    public string Result { get; }

    /// <summary>Whether the call failed — drawn danger instead of default.</summary>
    public bool Failed { get; }

    /// <summary>The row as tab-separated text.</summary>
    public string Text { get; }

    private static string RepositoryName(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            // Entries without a repository show a dash, while RepositoryPath stays empty for them.
            return "—";
        }

        return JournalRepositoryItem.NameOf(path);
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // From 1000 ms on, seconds with one decimal: 1534 ms reads "1.5 s", and 999 ms reads "999
        // ms".
        if (duration.TotalMilliseconds >= 1000)
        {
            return duration.TotalSeconds.ToString("F1", CultureInfo.CurrentCulture) + " s";
        }

        return duration.TotalMilliseconds.ToString("F0", CultureInfo.CurrentCulture) + " ms";
    }
}
