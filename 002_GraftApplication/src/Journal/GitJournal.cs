using Graft.Core.Git;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Journal;

/// <summary>
/// The surfaces' view of what the program has run against Git. It listens to the one runner they
/// all share rather than each keeping its own list, because the question a user asks of this is
/// "what did <i>that</i> do" and the honest answer is the one all of them contribute to.
/// </summary>
/// <remarks>
/// Bounded twice: recent entries live in memory because a journal nobody can read is not a
/// journal, and then on disk because the file must never become a place that takes disk for
/// no reason.
/// </remarks>
public sealed class GitJournal : IDisposable
{
    public const int MaxEntries = 2000;

    private readonly GitProcessRunner _runner;
    private readonly GitJournalFile _file;
    /// <summary>
    /// The queue lets several runner threads add entries without a lock; Snapshot copies it so
    /// readers never see it change.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<GitJournalEntry> _entries = new();
    private bool _disposed;

    public GitJournal(GitProcessRunner runner, string dataDirectory, ILoggerFactory loggerFactory)
        : this(runner, dataDirectory, loggerFactory, GitJournalFile.DefaultMaxBytes, GitJournalFile.DefaultRetainedFiles)
    {
    }

    public GitJournal(
        GitProcessRunner runner,
        string dataDirectory,
        ILoggerFactory loggerFactory,
        long maxFileBytes,
        int retainedFiles)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        _runner = runner;
        _file = new GitJournalFile(dataDirectory, loggerFactory.CreateLogger<GitJournalFile>(), maxFileBytes, retainedFiles);
        runner.CommandCompleted += OnCommandCompleted;
    }

    /// <summary>Whatever ran, background or not; the surface filters and counts, this only records.</summary>
    public event EventHandler<GitJournalEntry>? Added;

    /// <summary>Where the current file is, whether or not it exists yet.</summary>
    public string Directory => Path.GetDirectoryName(_file.FilePath) ?? string.Empty;

    public IReadOnlyList<GitJournalEntry> Snapshot() => [.. _entries];

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Unsubscribing stops the shared runner from keeping this journal alive and appending to
        // it after disposal.
        _runner.CommandCompleted -= OnCommandCompleted;
    }

    private void OnCommandCompleted(object? sender, GitCommandCompletedEventArgs command)
    {
        var entry = new GitJournalEntry
        {
            StartedAt = command.StartedAt,
            Duration = command.Duration,
            Command = command.Arguments,
            Repository = command.WorkingDirectory,
            ExitCode = command.ExitCode,
            IsBackgroundRead = command.IsBackgroundRead
        };

        _entries.Enqueue(entry);
        // The trim runs after the enqueue, so concurrent completions can briefly push the count
        // past 2000 before one of them trims it back.
        while (_entries.Count > MaxEntries)
        {
            _entries.TryDequeue(out _);
        }

        // Background reads are kept in memory and left out of the file. It is only the work the
        // buyer started that needs to be there when they go looking.
        if (!entry.IsBackgroundRead)
        {
            _file.Append(entry);
        }

        // Raised for background reads too, after the entry is already in memory and on disk, so
        // handlers calling Snapshot see it.
        Added?.Invoke(this, entry);
    }
}
