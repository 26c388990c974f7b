/*
 * Drives the LFS settings section for whichever repository the workspace has active. RefreshAsync
 * loads the installed LFS version and the saved fetch filter into editable text. Save writes the
 * edited filter back, Pull fetches objects with the edited patterns, and prune runs as a dry-run
 * preview and then as a confirmed real prune. All commands share one busy flag and the
 * has-repository flag through CanRun, so while any operation runs every command is disabled.
 * Outcomes land in Message and MessageIsError, and git failing to start is reported there rather
 * than thrown.
 */
using Graft.Application.Workspaces;
using Graft.Core.Git;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.ViewModels;

/// <summary>
/// Git LFS administration for the open repository: the state of the file, the
/// fetch and exclude lists object storage is kept to, an explicit pull, and a
/// prune behind a confirmation, with a preview to look at first.
/// </summary>
public sealed partial class LfsSettingsViewModel : ViewModelBase
{
    private readonly Workspace _workspace;
    private readonly ILogger<LfsSettingsViewModel> _logger;

    /// <summary>
    /// Set only by RefreshAsync, so commands stay disabled until the first refresh even when a
    /// repository is already active.
    /// </summary>
    private bool _hasRepository;
    private bool _isBusy;
    /// <summary>
    /// Starts as the open-a-repository prompt and is replaced by the LFS version or the LFS-missing
    /// text on refresh.
    /// </summary>
    private string _stateText;
    private string? _repositoryPath;
    private string _includeText = string.Empty;
    private string _excludeText = string.Empty;
    private string? _message;
    private bool _messageIsError;
    private string? _pruneOutput;
    private bool _isPruneConfirmOpen;

    public LfsSettingsViewModel(Workspace workspace, ILogger<LfsSettingsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(logger);

        _workspace = workspace;
        _logger = logger;
        _stateText = Localizer.Current["SettingsLfs.OpenRepository"];

        // All six commands gate on CanRun; confirming also needs the confirmation open, so a real
        // prune always follows RequestPruneCommand.
        this.SaveCommand = new AsyncRelayCommand(this.SaveAsync, this.CanRun);
        this.PullCommand = new AsyncRelayCommand(this.PullAsync, this.CanRun);
        this.ShowPruneCommand = new AsyncRelayCommand(this.ShowPruneAsync, this.CanRun);
        this.RequestPruneCommand = new RelayCommand(
            () => { this.IsPruneConfirmOpen = true; },
            this.CanRun);
        this.ConfirmPruneCommand = new AsyncRelayCommand(
            this.ConfirmPruneAsync,
            () => this.CanRun() && _isPruneConfirmOpen);
        this.CancelPruneCommand = new RelayCommand(
            () => { this.IsPruneConfirmOpen = false; },
            this.CanRun);
    }

    /// <summary>Whether the view has anything of ours to show at all.</summary>
    public bool HasRepository => _hasRepository;

    public bool IsBusy
    {
        get => _isBusy;
        // Re-evaluates every command's enabled state only when the value really changes, which is
        // how busy disables and re-enables the buttons.
        private set
        {
            if (this.SetProperty(ref _isBusy, value))
            {
                this.RaiseCommands();
            }
        }
    }

    public string StateText
    {
        get => _stateText;
        private set => this.SetProperty(ref _stateText, value);
    }

    public string? RepositoryPath
    {
        get => _repositoryPath;
        private set => this.SetProperty(ref _repositoryPath, value);
    }

    /// <summary>
    /// Free text that is parsed only when Save or Pull runs, so an unusable pattern surfaces there
    /// as an error message.
    /// </summary>
    public string IncludeText
    {
        get => _includeText;
        set => this.SetProperty(ref _includeText, value);
    }

    public string ExcludeText
    {
        get => _excludeText;
        set => this.SetProperty(ref _excludeText, value);
    }

    public string? Message
    {
        get => _message;
        private set
        {
            if (this.SetProperty(ref _message, value))
            {
                this.OnPropertyChanged(nameof(HasMessage));
            }
        }
    }

    /// <summary>
    /// Derived from _message, so the Message setter raises its change notification.
    /// </summary>
    public bool HasMessage => _message is not null;

    public bool MessageIsError
    {
        get => _messageIsError;
        private set => this.SetProperty(ref _messageIsError, value);
    }

    public string? PruneOutput
    {
        get => _pruneOutput;
        private set
        {
            if (this.SetProperty(ref _pruneOutput, value))
            {
                this.OnPropertyChanged(nameof(HasPruneOutput));
            }
        }
    }

    /// <summary>
    /// Null and empty output both count as nothing to show, so a dry run that printed nothing hides
    /// the preview.
    /// </summary>
    public bool HasPruneOutput => _pruneOutput is { Length: > 0 };

    public bool IsPruneConfirmOpen
    {
        get => _isPruneConfirmOpen;
        // Raising the commands here matters because ConfirmPruneCommand's enabled state reads this
        // flag.
        private set
        {
            if (this.SetProperty(ref _isPruneConfirmOpen, value))
            {
                this.RaiseCommands();
            }
        }
    }

    public AsyncRelayCommand SaveCommand { get; }

    public AsyncRelayCommand PullCommand { get; }

    public AsyncRelayCommand ShowPruneCommand { get; }

    public RelayCommand RequestPruneCommand { get; }

    public AsyncRelayCommand ConfirmPruneCommand { get; }

    public RelayCommand CancelPruneCommand { get; }

    /// <summary>Reloads the installed state and the saved filter.</summary>
    public async Task RefreshAsync()
    {
        // The flag is set and the commands raised before any await, so the buttons follow the new
        // repository, or its absence, at once. The stale message, preview and confirmation are
        // cleared on every refresh.
        var workspaceRepository = _workspace.Active;
        _hasRepository = workspaceRepository is not null;
        this.OnPropertyChanged(nameof(HasRepository));
        this.RaiseCommands();
        this.Message = null;
        this.PruneOutput = null;
        this.IsPruneConfirmOpen = false;

        // Without a repository the fields go back to their start values and git is not touched.
        if (workspaceRepository is null)
        {
            this.RepositoryPath = null;
            this.StateText = Localizer.Current["SettingsLfs.OpenRepository"];
            this.IncludeText = string.Empty;
            this.ExcludeText = string.Empty;
            return;
        }

        this.RepositoryPath = workspaceRepository.Path;

        // ConfigureAwait(true) resumes on the captured synchronization context, so the property
        // changes after each await are raised there. A null version means LFS is not installed.
        var version = await workspaceRepository.Session.Lfs
            .ReadVersionAsync(workspaceRepository.Location.WorkTreeRoot, CancellationToken.None)
            .ConfigureAwait(true);
        this.StateText = version
            ?? Localizer.Current["SettingsLfs.LfsMissing"];

        try
        {
            var filter = await workspaceRepository.Session.ReadLfsFetchFilterAsync().ConfigureAwait(true);
            this.IncludeText = Join(filter.Include);
            this.ExcludeText = Join(filter.Exclude);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // git could not be started, so there is nothing to read.
            this.ReportGitFailed("read filter");
        }
    }

    /// <summary>
    /// Commands run only with a repository seen by RefreshAsync and no operation in progress.
    /// </summary>
    private bool CanRun() => _hasRepository && !_isBusy;

    private void RaiseCommands()
    {
        this.SaveCommand.RaiseCanExecuteChanged();
        this.PullCommand.RaiseCanExecuteChanged();
        this.ShowPruneCommand.RaiseCanExecuteChanged();
        this.RequestPruneCommand.RaiseCanExecuteChanged();
        this.ConfirmPruneCommand.RaiseCanExecuteChanged();
        this.CancelPruneCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Reads the active repository again rather than trusting _hasRepository, and returns silently
    /// if there is none.
    /// </summary>
    private async Task SaveAsync()
    {
        var workspaceRepository = _workspace.Active;
        if (workspaceRepository is null)
        {
            return;
        }

        // Busy is set before the first await and cleared in finally, so commands come back whether
        // the write succeeds, fails or throws.
        this.IsBusy = true;
        try
        {
            // An ArgumentException from parsing or writing the patterns is reported as unusable
            // patterns below.
            var filter = GitLfsFetchFilter.FromText(this.IncludeText, this.ExcludeText);
            var result = await workspaceRepository.Session
                .WriteLfsFetchFilterAsync(filter)
                .ConfigureAwait(true);

            if (result.Succeeded)
            {
                // What is now saved, normalised.
                this.IncludeText = Join(filter.Include);
                this.ExcludeText = Join(filter.Exclude);
                this.Message = Localizer.Current["SettingsLfs.Saved"];
                this.MessageIsError = false;
            }
            else
            {
                this.Message = Localizer.Current["SettingsLfs.SaveFailed"];
                this.MessageIsError = true;
            }
        }
        catch (ArgumentException)
        {
            // A pattern that cannot be used.
            this.ReportBadPatterns("save filter");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            this.ReportGitFailed("save filter");
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    /// <summary>
    /// Pulls with the patterns currently in the boxes, saved or not, parsed the same way Save
    /// parses them so both turn down the same input.
    /// </summary>
    private async Task PullAsync()
    {
        var workspaceRepository = _workspace.Active;
        if (workspaceRepository is null)
        {
            return;
        }

        this.IsBusy = true;
        try
        {
            var filter = GitLfsFetchFilter.FromText(this.IncludeText, this.ExcludeText);
            var result = await workspaceRepository.Session.Lfs.PullAsync(
                    workspaceRepository.Location.WorkTreeRoot,
                    filter.Include,
                    filter.Exclude, CancellationToken.None)
                .ConfigureAwait(true);
            // The exit code is logged for every completed run; a failed run also puts it into the
            // message.
            this.LogLfsOperation("pull", result.ExitCode);

            if (result.Succeeded)
            {
                this.Message = Localizer.Current["SettingsLfs.Done"];
                this.MessageIsError = false;
            }
            else
            {
                this.Message = Localizer.Current.Format("SettingsLfs.Failed", result.ExitCode);
                this.MessageIsError = true;
            }
        }
        catch (ArgumentException)
        {
            // A pattern that cannot be used.
            this.ReportBadPatterns("pull");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            this.ReportGitFailed("pull");
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    /// <summary>
    /// Runs prune as a dry run and shows its standard output as the preview. Any earlier preview is
    /// cleared first, so a failed run leaves none behind.
    /// </summary>
    private async Task ShowPruneAsync()
    {
        var workspaceRepository = _workspace.Active;
        if (workspaceRepository is null)
        {
            return;
        }

        this.PruneOutput = null;
        this.IsBusy = true;
        try
        {
            var result = await workspaceRepository.Session.Lfs
                .PruneAsync(workspaceRepository.Location.WorkTreeRoot, dryRun: true, cancellationToken: CancellationToken.None)
                .ConfigureAwait(true);
            this.LogLfsOperation("prune dry run", result.ExitCode);

            if (result.Succeeded)
            {
                this.PruneOutput = result.StandardOutputText;
                // A successful preview clears the message so that only the output is shown.
                this.Message = null;
            }
            else
            {
                this.Message = Localizer.Current.Format("SettingsLfs.Failed", result.ExitCode);
                this.MessageIsError = true;
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            this.ReportGitFailed("prune dry run");
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    /// <summary>
    /// Closing the confirmation first also disables ConfirmPruneCommand through RaiseCommands, so a
    /// second click cannot start another prune.
    /// </summary>
    private async Task ConfirmPruneAsync()
    {
        var workspaceRepository = _workspace.Active;
        if (workspaceRepository is null)
        {
            return;
        }

        this.IsPruneConfirmOpen = false;
        this.PruneOutput = null;
        this.IsBusy = true;
        try
        {
            var result = await workspaceRepository.Session.Lfs
                .PruneAsync(workspaceRepository.Location.WorkTreeRoot, dryRun: false, cancellationToken: CancellationToken.None)
                .ConfigureAwait(true);
            this.LogLfsOperation("prune", result.ExitCode);

            if (result.Succeeded)
            {
                this.Message = Localizer.Current["SettingsLfs.Done"];
                this.MessageIsError = false;
            }
            else
            {
                this.Message = Localizer.Current.Format("SettingsLfs.Failed", result.ExitCode);
                this.MessageIsError = true;
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            this.ReportGitFailed("prune");
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    /// <summary>
    /// Shared by every operation's Win32Exception handler: logs a warning naming the operation and
    /// shows the git-failed text as an error.
    /// </summary>
    private void ReportGitFailed(string operation)
    {
        this.LogLfsOperationFailed(operation, "git could not start");
        this.Message = Localizer.Current["SettingsLfs.GitFailed"];
        this.MessageIsError = true;
    }

    private void ReportBadPatterns(string operation)
    {
        this.LogLfsOperationFailed(operation, "unusable pattern");
        this.Message = Localizer.Current["SettingsLfs.BadPatterns"];
        this.MessageIsError = true;
    }

    /// <summary>
    /// Lists are shown comma-separated, e.g. "*.psd" and "*.png" become "*.psd, *.png"; an empty
    /// list leaves the box blank.
    /// </summary>
    private static string Join(IReadOnlyList<string> patterns) => string.Join(", ", patterns);

    /// <summary>
    /// Source-generated log methods; event 8690 records a finished run with any exit code, and 8691
    /// records an operation that was not run.
    /// </summary>
    [LoggerMessage(EventId = 8690, EventName = "Gui.LfsOperation", Level = LogLevel.Information, Message = "LFS settings operation finished ({Operation}, exit code {ExitCode})")]
    private partial void LogLfsOperation(string operation, int exitCode);

    [LoggerMessage(EventId = 8691, EventName = "Gui.LfsOperationFailed", Level = LogLevel.Warning, Message = "LFS settings operation did not run ({Operation}: {Reason})")]
    private partial void LogLfsOperationFailed(string operation, string reason);
}
