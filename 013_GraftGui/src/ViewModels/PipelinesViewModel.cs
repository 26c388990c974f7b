using System.Collections.ObjectModel;
using Graft.Application.Hosting;
using Graft.Application.Repositories;
using Graft.Gui.Mvvm;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.ViewModels;

/// <summary>
/// CI pipelines of the repository's host, for the current branch (or all of them).
/// </summary>
public sealed partial class PipelinesViewModel : ViewModelBase
{
    private readonly RepositoryHosting _hosting;
    private readonly BranchesViewModel _branches;
    private readonly ILogger<PipelinesViewModel> _logger;

    private RepositorySession? _session;
    private HostingConnection _connection = new(HostingConnectionStatus.NoRemote, null, null, null, null, null);
    private bool _allBranches;
    private bool _isLoading;
    private string? _problem;
    private PipelineItem? _selected;

    // A switch of repository makes the answer of the one before stale.
    private int _generation;
    // Jobs and the log load after the runs list, each with its own generation.
    private int _jobGeneration;
    private int _logGeneration;

    private PipelineJobItem? _selectedJob;
    private IReadOnlyList<LogLineItem> _log = [];
    private string _logQuery = string.Empty;
    private bool _isLoadingLog;
    private string? _notice;

    public PipelinesViewModel(RepositoryHosting hosting, BranchesViewModel branches, ILogger<PipelinesViewModel> logger)
    {
        _hosting = hosting;
        _branches = branches;
        _logger = logger;

        // Disabled until Attach has given a session, since a refresh without one can only clear
        // the list.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => _session is not null);
        // Rerunning the failed jobs needs a failed run that the host allows to rerun; the whole
        // rerun needs only the permission.
        RerunFailedCommand = new AsyncRelayCommand(() => ActAsync(Act.RerunFailed),
            () => SelectedRun is { CanRerun: true, IsFailed: true });
        RerunAllCommand = new AsyncRelayCommand(() => ActAsync(Act.RerunAll),
            () => SelectedRun is { CanRerun: true });
        CancelCommand = new AsyncRelayCommand(() => ActAsync(Act.Cancel),
            () => SelectedRun is { CanCancel: true });
        // The branches often load after Attach, and a checkout moves the current branch: the runs
        // of the current branch are read again then.
        _branches.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BranchesViewModel.CurrentBranchName) && !_allBranches && _session is not null)
            {
                _ = RefreshAsync();
            }
        };
    }

    /// <summary>The runs, of the current branch or of all of them.</summary>
    public ObservableCollection<PipelineItem> Runs { get; } = new();

    /// <summary>Reads the runs again.</summary>
    public AsyncRelayCommand RefreshCommand { get; }

    /// <summary>
    /// Run again the jobs that failed.
    /// </summary>
    public AsyncRelayCommand RerunFailedCommand { get; }

    /// <summary>Run the whole pipeline again, the jobs that passed as well.</summary>
    public AsyncRelayCommand RerunAllCommand { get; }

    public AsyncRelayCommand CancelCommand { get; }

    /// <summary>
    /// The jobs of the selected run. The first failed one is selected as soon as they are read, so the answer to why a build failed is already there.
    /// </summary>
    public ObservableCollection<PipelineJobItem> Jobs { get; } = new();

    /// <summary>
    /// The log of the selected job, one line of the list at a time, filtered by <see cref="LogQuery"/>.
    /// </summary>
    public ObservableCollection<LogLineItem> LogLines { get; } = new();

    public PipelineJobItem? SelectedJob
    {
        get => _selectedJob;
        set
        {
            // Same instance: no deselect, no events, and no fresh log load, which would otherwise
            // wipe the lines being read.
            if (ReferenceEquals(_selectedJob, value))
            {
                return;
            }

            // The row carries its own highlight flag, so the old one is cleared before the new one
            // is set.
            if (_selectedJob is not null)
            {
                _selectedJob.IsSelected = false;
            }

            _selectedJob = value;

            if (_selectedJob is not null)
            {
                _selectedJob.IsSelected = true;
            }

            OnPropertyChanged();
            OnPropertyChanged(nameof(HasJob));

            // Another job, another log. The one still in flight returns into a generation that has gone by, and is thrown away.
            _ = LoadLogAsync();
        }
    }

    public bool HasJob => _selectedJob is not null;

    /// <summary>
    /// Show only the lines of the log that match this.
    /// </summary>
    public string LogQuery
    {
        get => _logQuery;
        set
        {
            // A null query is kept as empty, so FilterLog always has a string to match against.
            if (SetProperty(ref _logQuery, value ?? string.Empty))
            {
                FilterLog();
            }
        }
    }

    public bool IsLoadingLog
    {
        get => _isLoadingLog;
        private set => SetProperty(ref _isLoadingLog, value);
    }

    /// <summary>
    /// What happened to the run there: the host turned a request down, or an action on the run was done.
    /// </summary>
    public string? Notice
    {
        get => _notice;
        private set
        {
            if (SetProperty(ref _notice, value))
            {
                OnPropertyChanged(nameof(HasNotice));
            }
        }
    }

    public bool HasNotice => _notice is not null;

    /// <summary>Switch to <c>True</c> and the view model reads the runs of every branch, as opposed to the current one.</summary>
    public bool AllBranches
    {
        get => _allBranches;
        set
        {
            if (SetProperty(ref _allBranches, value))
            {
                // Flipping the scope refetches at once; the refresh clears the list and the
                // selection first.
                _ = RefreshAsync();
            }
        }
    }

    /// <summary>The host and the repository: the header of the section.</summary>
    public string RepositoryText
    {
        get
        {
            var remote = _connection.Remote;
            if (remote is null)
            {
                return string.Empty;
            }

            var account = _connection.Account;
            // Without a connected account the provider name is unknown, so only the path is shown.
            return account is null ? remote.Path : $"{remote.Path} · {account.Provider}";
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    /// <summary>All of what prevents from reading the runs: no repository, the host not recognized, an account not connected, no access.</summary>
    public string? Problem
    {
        get => _problem;
        private set
        {
            if (SetProperty(ref _problem, value))
            {
                OnPropertyChanged(nameof(HasProblem));
            }
        }
    }

    public bool HasProblem => _problem is not null;

    /// <summary>The section points to the account screen rather than quoting a problem into a list nobody looks at.</summary>
    public bool NeedsAccount => HostingSectionState.NeedsAccount(_connection);

    /// <summary>The runs were read, and there are none.</summary>
    public bool IsEmpty => _problem is null && !_isLoading && Runs.Count == 0;

    /// <summary>
    /// The run whose jobs are shown, and whatever it offers to be done: re-running the failed jobs, the whole run, cancelling it. The buttons follow the run.
    /// </summary>
    public PipelineItem? SelectedRun
    {
        get => _selected;
        set
        {
            if (ReferenceEquals(_selected, value))
            {
                return;
            }

            if (_selected is not null)
            {
                _selected.IsSelected = false;
            }

            _selected = value;

            if (_selected is not null)
            {
                _selected.IsSelected = true;
            }

            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSelection));

            // The command guards read SelectedRun, so each button is told to check again when the
            // run changes.
            RerunFailedCommand.RaiseCanExecuteChanged();
            RerunAllCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();

            // Jobs are reloaded for every change of run, also to null, which just clears them.
            _ = LoadJobsAsync();
        }
    }

    public bool HasSelection => _selected is not null;

    public void Attach(RepositorySession session)
    {
        _session = session;
        RefreshCommand.RaiseCanExecuteChanged();
        _ = RefreshAsync();
    }

    /// <summary>Read the runs of the current branch, or of all of them, again.</summary>
    public async Task RefreshAsync()
    {
        // Taken before any await; the selected run's id is kept so the same run can be selected
        // again once the list is back.
        var generation = ++_generation;
        var session = _session;
        var keep = _selected?.Run.Id;

        Runs.Clear();
        // Clearing the selection here also clears the jobs and the log through the setters.
        SelectedRun = null;

        if (session is null)
        {
            _connection = new HostingConnection(HostingConnectionStatus.NoRemote, null, null, null, null, null);
            Problem = null;
            RaiseConnection();
            return;
        }

        IsLoading = true;

        try
        {
            var connection = await _hosting.ConnectAsync(session, CancellationToken.None);
            // A later refresh started during the await owns the view now; writing this connection
            // would mix repositories.
            if (generation != _generation)
            {
                return;
            }

            _connection = connection;
            RaiseConnection();
            Problem = HostingSectionState.Explain(connection);

            if (!connection.IsReady)
            {
                return;
            }

            // The branch the repository is on now, which is not necessarily the one the session was opened on.
            var branch = _allBranches ? null : _branches.CurrentBranchName;
            var result = await connection.Provider.ListPipelineRunsAsync(connection.Token!, connection.Remote!, branch!, commitSha: null, CancellationToken.None);
            if (generation != _generation)
            {
                return;
            }

            // -1 stands for a failed read in the log message, as its text says.
            LogListed(result.Value?.Count ?? -1);

            if (result.Failure is { } failure)
            {
                Problem = failure.Message;
                return;
            }

            var now = DateTimeOffset.Now;
            foreach (var run in result.Value!)
            {
                Runs.Add(new PipelineItem(run, now));
            }

            // Back on the run that was selected before, if it is still listed; otherwise the
            // newest at the top, or null for no runs.
            SelectedRun = Runs.FirstOrDefault(r => r.Run.Id == keep) ?? Runs.FirstOrDefault();
        }
        finally
        {
            // Only the latest refresh lowers the flag; an overtaken one would end the spinner of
            // the refresh still running.
            if (generation == _generation)
            {
                IsLoading = false;
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    /// <summary>
    /// The jobs of the run, and the first failed one of them with them.
    /// </summary>
    private async Task LoadJobsAsync()
    {
        // Setting SelectedJob to null below starts a log load too, which leaves the log empty
        // while jobs are read.
        var generation = ++_jobGeneration;
        Jobs.Clear();
        SelectedJob = null;

        var run = _selected;
        if (run is null || !_connection.IsReady)
        {
            return;
        }

        // Copied before the await so the request and its arguments all come from one connection,
        // even if a refresh replaces the field.
        var connection = _connection;
        var result = await connection.Provider.ListJobsAsync(connection.Token!, connection.Remote!, run.Run, CancellationToken.None);
        if (generation != _jobGeneration)
        {
            return;
        }

        if (result.Failure is { } failure)
        {
            // A failure to read jobs goes to Notice, not Problem, so the runs list stays usable.
            Notice = failure.Message;
            return;
        }

        foreach (var job in result.Value!)
        {
            Jobs.Add(new PipelineJobItem(job));
        }

        // The job that failed is the one anyone asks about; without one, the last job is shown.
        SelectedJob = Jobs.FirstOrDefault(j => j.IsFailed) ?? Jobs.LastOrDefault();
    }

    private async Task LoadLogAsync()
    {
        // _log is emptied before the check, so a query typed meanwhile filters nothing stale.
        var generation = ++_logGeneration;
        _log = [];
        LogLines.Clear();

        var job = _selectedJob;
        var run = _selected;
        if (job is null || run is null || !_connection.IsReady)
        {
            return;
        }

        var connection = _connection;
        IsLoadingLog = true;

        try
        {
            var result = await connection.Provider.GetJobLogAsync(connection.Token!, connection.Remote!, run.Run, job.Job, CancellationToken.None);
            if (generation != _logGeneration)
            {
                return;
            }

            if (result.Failure is { } failure)
            {
                Notice = failure.Message;
                return;
            }

            // Kept whole in _log; LogLines is rebuilt from it on each query change without reading
            // the log again.
            _log = LogLineItem.Parse(result.Value);
            FilterLog();
        }
        finally
        {
            if (generation == _logGeneration)
            {
                IsLoadingLog = false;
            }
        }
    }

    private void FilterLog()
    {
        LogLines.Clear();
        foreach (var line in _log.Where(l => l.Matches(_logQuery)))
        {
            LogLines.Add(line);
        }
    }

    private async Task ActAsync(Act act)
    {
        // No generation here: the action runs against the run selected when the command fired.
        var run = _selected;
        if (run is null || !_connection.IsReady)
        {
            return;
        }

        var connection = _connection;
        var result = act == Act.Cancel
            ? await connection.Provider.CancelAsync(connection.Token!, connection.Remote!, run.Run, CancellationToken.None)
            : await connection.Provider.RerunAsync(connection.Token!, connection.Remote!, run.Run, failedOnly: act == Act.RerunFailed, cancellationToken: CancellationToken.None);

        LogActed(act, result.Failure is null);
        // Either the host's refusal or a localized confirmation; Notice is set even when the
        // action fails.
        Notice = result.Failure?.Message
                 ?? Localization.Localizer.Current[act == Act.Cancel ? "Pipelines.Canceled" : "Pipelines.Rerun"];

        // The run changed state: read the runs again, the row follows.
        if (result.Failure is null)
        {
            // Only after success; on failure the list and selection stay as they were.
            await RefreshAsync();
        }
    }

    private enum Act { RerunFailed, RerunAll, Cancel }

    private void RaiseConnection()
    {
        OnPropertyChanged(nameof(RepositoryText));
        OnPropertyChanged(nameof(NeedsAccount));
    }

    [LoggerMessage(EventId = 8670, EventName = "Gui.PipelinesListed", Level = LogLevel.Debug, Message = "CI runs read: {Count} (-1: failed)")]
    private partial void LogListed(int count);

    [LoggerMessage(EventId = 8671, EventName = "Gui.PipelineAction", Level = LogLevel.Information, Message = "CI {Action}, success: {Succeeded}")]
    private partial void LogActed(Act action, bool succeeded);
}
