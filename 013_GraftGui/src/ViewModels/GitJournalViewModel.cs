/*
 * Keeps every journal entry in _all in arrival order and shows the visible ones in Entries, newest
 * first. The constructor loads the journal snapshot, builds the repository list, fills Entries and
 * then subscribes to Added. The handler only posts to the UI dispatcher, so every change to the
 * collections happens in Add on the UI thread. Changing Filter, ShowBackgroundReads or
 * SelectedRepository rebuilds Entries in full, while a live entry updates it in place, capping
 * _all at 2000. Dispose unsubscribes and sets a flag that drops adds already posted.
 */
using System.Collections.ObjectModel;
using Graft.Application.Journal;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;

namespace Graft.Gui.ViewModels;

/// <summary>
/// The GitJournalWindow's list: every call the journal keeps, filterable by text and by
/// repository. Fed live from GitJournal.Added on the UI thread; read-only.
/// </summary>
public sealed class GitJournalViewModel : ViewModelBase, IDisposable
{
    private readonly GitJournal _journal;
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Oldest entry at index 0; Rebuild reverses this order so Entries runs newest first.
    /// </summary>
    private readonly List<GitJournalEntry> _all = new();
    private string _filter = string.Empty;
    private bool _showBackgroundReads;
    private JournalRepositoryItem? _repository;
    private bool _disposed;

    public GitJournalViewModel(GitJournal journal, IUiDispatcher ui)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(ui);
        _journal = journal;
        _ui = ui;
        var all = new JournalRepositoryItem(null, Localizer.Current.Get("Journal.AllRepositories"));
        _repository = all;
        Repositories = new ObservableCollection<JournalRepositoryItem> { all };
        Entries = new RangeObservableCollection<GitJournalItem>();
        OpenFolderCommand = new RelayCommand(() => ShellOpener.Open(journal.Directory));
        // Snapshot entries fill _all and the repository list before the first Rebuild, so the
        // opening list already shows them.
        foreach (GitJournalEntry entry in journal.Snapshot())
        {
            _all.Add(entry);
            AddRepository(entry);
        }

        Rebuild();
        journal.Added += OnAdded;
    }

    /// <summary>The visible calls, newest first.</summary>
    public RangeObservableCollection<GitJournalItem> Entries { get; }

    /// <summary>The "all" pseudo entry plus every repository seen so far, sorted by name.</summary>
    public ObservableCollection<JournalRepositoryItem> Repositories { get; }

    public RelayCommand OpenFolderCommand { get; }

    public string Filter
    {
        get => _filter;
        set
        {
            if (SetProperty(ref _filter, value ?? string.Empty))
            {
                Rebuild();
            }
        }
    }

    public bool ShowBackgroundReads
    {
        get => _showBackgroundReads;
        set
        {
            if (SetProperty(ref _showBackgroundReads, value))
            {
                Rebuild();
            }
        }
    }

    /// <summary>The repository the list filters on; the "all" pseudo entry means every repository.</summary>
    public JournalRepositoryItem? SelectedRepository
    {
        get => _repository;
        set
        {
            // A null value is ignored, so the selection always stays on an item, starting with the
            // "all" pseudo entry whose Path is null.
            if (value is not null && SetProperty(ref _repository, value))
            {
                Rebuild();
            }
        }
    }

    /// <summary>The visible and total call counts, localized.</summary>
    public string Summary => Localizer.Current.Format("Journal.Count", Entries.Count, _all.Count);

    public bool IsEmpty => Entries.Count == 0;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _journal.Added -= OnAdded;
    }

    private void OnAdded(object? sender, GitJournalEntry entry) =>
        _ui.Post(() => Add(entry));

    private void Add(GitJournalEntry entry)
    {
        // An Add posted just before Dispose can still run afterwards; this flag drops it.
        if (_disposed)
        {
            return;
        }

        _all.Add(entry);
        // When entry 2001 arrives, the oldest is dropped from _all and its row removed before the
        // new row is inserted at the top.
        while (_all.Count > 2000)
        {
            GitJournalEntry oldest = _all[0];
            _all.RemoveAt(0);
            RemoveRow(oldest);
        }

        AddRepository(entry);
        if (IsVisible(entry))
        {
            Entries.Insert(0, new GitJournalItem(entry));
        }

        OnCountsChanged();
    }

    private void RemoveRow(GitJournalEntry entry)
    {
        // Entries was built with the same visibility rules, so an entry that is not visible now
        // has no row to remove.
        if (!IsVisible(entry))
        {
            return;
        }

        // Oldest rows sit at the bottom, so searching from the end finds them fastest; reference
        // equality matches the exact entry object.
        for (int i = Entries.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(Entries[i].Entry, entry))
            {
                Entries.RemoveAt(i);
                return;
            }
        }
    }

    private void AddRepository(GitJournalEntry entry)
    {
        string? path = entry.Repository;
        // Null or empty paths get no item, and a path already listed, compared case-insensitively,
        // is not added twice.
        if (path is null
            || path.Length == 0
            || Repositories.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var item = new JournalRepositoryItem(path, JournalRepositoryItem.NameOf(path));
        // Starting at 1 keeps the "all" entry first; equal names go after existing ones. With
        // [all, alpha, gamma], "beta" stops at index 2.
        int at = 1;
        while (at < Repositories.Count
            && StringComparer.CurrentCultureIgnoreCase.Compare(Repositories[at].Name, item.Name) <= 0)
        {
            at++;
        }

        Repositories.Insert(at, item);
    }

    private bool IsVisible(GitJournalEntry entry)
    {
        if (entry.IsBackgroundRead && !_showBackgroundReads)
        {
            return false;
        }

        // The "all" pseudo entry has a null Path, so no repository filter applies then.
        if (_repository?.Path is { } repository
            && !string.Equals(entry.Repository, repository, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The filter is one whole substring, not split into words, matched against the command or
        // the repository path.
        return _filter.Length == 0
            || entry.Command.Contains(_filter, StringComparison.CurrentCultureIgnoreCase)
            || (entry.Repository?.Contains(_filter, StringComparison.CurrentCultureIgnoreCase) ?? false);
    }

    private void Rebuild()
    {
        Entries.ReplaceAll(_all.Where(IsVisible).Reverse().Select(entry => new GitJournalItem(entry)));
        OnCountsChanged();
    }

    private void OnCountsChanged()
    {
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(IsEmpty));
    }
}
