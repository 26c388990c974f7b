/*
 * Drives the update panel as a small state machine. The constructor picks the starting state from
 * the updater and the stored settings. CheckAsync then moves through Checking to UpToDate or
 * Failed, or through Downloading to Ready; it stops early at NotInstalled or NoFeed. Every change
 * goes through Show, which rebuilds the localized status text, keeps the ready release only in
 * Ready and refreshes the commands that depend on it. The feed override and the auto-check flag
 * are written to the settings store as they change, and each check resolves the feed from the
 * store again. A timer started by StartAutomaticChecks reaches CheckAutomaticallyAsync through the
 * caller's post delegate, and Restart hands the ready release to the updater before raising
 * RestartRequested.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Graft.Application.Settings;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;
using Graft.Gui.Updates;

namespace Graft.Gui.ViewModels
{
    public sealed partial class UpdatesViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// The first automatic check fires 20 seconds after StartAutomaticChecks, then every 6
        /// hours; both values go straight to the timer.
        /// </summary>
        public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(20);
        public static readonly TimeSpan CheckPeriod = TimeSpan.FromHours(6);

        private readonly IAppUpdater _updater;
        private readonly UserSettingsStore _store;
        private readonly string _builtInFeed;
        private readonly ILogger<UpdatesViewModel> _logger;
        /// <summary>
        /// Null until StartAutomaticChecks runs, and null again after Dispose.
        /// </summary>
        private ITimer? _timer;
        private UpdateState _state;
        private string _statusText = string.Empty;
        private int _progress;
        /// <summary>
        /// Holds a release only while the state is Ready, because Show clears it for every other
        /// state; RestartCommand is enabled only while it is set.
        /// </summary>
        private AppRelease? _ready;
        /// <summary>
        /// Keeps the text exactly as bound, which may include surrounding whitespace; the store
        /// receives a trimmed copy or null.
        /// </summary>
        private string _feedUrl;
        private bool _autoCheck;

        public UpdatesViewModel(IAppUpdater updater, UserSettingsStore store, string builtInFeed,
            ILogger<UpdatesViewModel> logger)
        {
            ArgumentNullException.ThrowIfNull(updater);
            ArgumentNullException.ThrowIfNull(store);
            ArgumentNullException.ThrowIfNull(logger);
            _updater = updater;
            _store = store;
            _builtInFeed = builtInFeed;
            _logger = logger;
            // The settings are read here only to seed the bound fields; InitialState and
            // CheckAsync reload the store on each call.
            UpdateSettings settings = store.Load().Updates;
            _feedUrl = settings.FeedUrl ?? string.Empty;
            _autoCheck = settings.AutoCheck;
            // CanCheck depends only on the state, so the State setter is what re-evaluates this
            // command.
            CheckCommand = new AsyncRelayCommand(() => CheckAsync(), () => CanCheck);
            RestartCommand = new RelayCommand(Restart, () => _ready is not null);
            // A release that was already downloaded and waits for a restart starts out as Ready
            // rather than Idle.
            if (_updater.IsInstalled && _updater.PendingRestart is { } pending)
            {
                Show(UpdateState.Ready, pending);
            }
            else
            {
                Show(InitialState());
            }
        }

        public event EventHandler? RestartRequested;
        public AsyncRelayCommand CheckCommand { get; }
        public RelayCommand RestartCommand { get; }
        public UpdateState State
        {
            get => _state;
            private set
            {
                // Dependent flags and CheckCommand are refreshed only on a real change, so showing
                // the same state again raises nothing here.
                if (SetProperty(ref _state, value))
                {
                    OnPropertyChanged(nameof(IsReady));
                    OnPropertyChanged(nameof(IsDownloading));
                    CheckCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public int Progress
        {
            get => _progress;
            private set => SetProperty(ref _progress, value);
        }

        public bool IsReady => _state == UpdateState.Ready;
        public bool IsDownloading => _state == UpdateState.Downloading;
        public string ReadyVersion => _ready?.Version ?? string.Empty;
        public string ReadyText => _ready is null
            ? string.Empty
            : Localizer.Current.Format("Updates.ReadyShort", _ready.Version);
        public string InstalledVersion => _updater.InstalledVersion ?? AppVersion.Text(typeof(UpdatesViewModel).Assembly);
        public string BuiltInFeed => _builtInFeed ?? string.Empty;

        /// <summary>
        /// The user's override of the feed, persisted on every change; a blank value is stored
        /// as no override.
        /// </summary>
        public string FeedUrl
        {
            get => _feedUrl;
            set
            {
                // Null is treated as empty, and an unchanged value skips both the save and the
                // state refresh.
                if (!SetProperty(ref _feedUrl, value ?? string.Empty))
                {
                    return;
                }
                // Whitespace-only text is stored as null, which lets the built-in feed apply
                // again; any other text is stored trimmed.
                string? url = string.IsNullOrWhiteSpace(_feedUrl) ? null : _feedUrl.Trim();
                _store.Update(settings => settings with
                {
                    Updates = settings.Updates with { FeedUrl = url }
                });
                // Changing the feed can turn NoFeed into Idle and back; a check in progress, a
                // download or a ready release is left alone.
                if (_state is UpdateState.NoFeed or UpdateState.Idle or UpdateState.UpToDate or UpdateState.Failed)
                {
                    Show(InitialState());
                }
            }
        }

        public bool AutoCheck
        {
            get => _autoCheck;
            set
            {
                if (SetProperty(ref _autoCheck, value))
                {
                    _store.Update(settings => settings with
                    {
                        Updates = settings.Updates with { AutoCheck = value }
                    });
                }
            }
        }

        /// <summary>
        /// Idle, UpToDate, Failed and Ready allow a new check. NotInstalled and NoFeed block it
        /// because there is nothing to check, and Checking and Downloading block it because a run
        /// is already under way.
        /// </summary>
        private bool CanCheck => _state is not (UpdateState.NotInstalled or UpdateState.NoFeed
            or UpdateState.Checking or UpdateState.Downloading);

        /// <summary>
        /// Starts checking for updates on a timer. Checks nothing itself, so creating the view model
        /// stays side-effect free; calling it again restarts the schedule.
        /// </summary>
        public void StartAutomaticChecks(TimeProvider time, Action<Action> post)
        {
            ArgumentNullException.ThrowIfNull(time);
            ArgumentNullException.ThrowIfNull(post);
            // The previous timer is disposed first so that a repeated call does not leave two
            // schedules running.
            _timer?.Dispose();
            // The timer callback only hands the check to post, so the check runs wherever that
            // delegate schedules it. The returned task is discarded, so a run's outcome shows only
            // through the state.
            _timer = time.CreateTimer(_ => post(() => _ = CheckAutomaticallyAsync()),
                null, FirstCheckDelay, CheckPeriod);
        }

        /// <summary>
        /// The timer's version of <see cref="CheckAsync"/>: only while automatic checks are on and the
        /// view model is idle, up to date or failed, so it never restarts a download already in progress
        /// and never lets a failed check sit on screen once the feed answers again.
        /// </summary>
        public Task CheckAutomaticallyAsync()
        {
            // The pattern combinators bind to _state, so this reads as AutoCheck together with a
            // state of Idle, UpToDate or Failed. NoFeed, NotInstalled, Checking, Downloading and
            // Ready are skipped.
            bool run = AutoCheck && _state is UpdateState.Idle or UpdateState.UpToDate or UpdateState.Failed;
            return run ? CheckAsync() : Task.CompletedTask;
        }

        public async Task CheckAsync(CancellationToken cancellationToken = default)
        {
            // The state is recomputed from the store rather than taken from State, so a feed
            // removed since the last check shows NoFeed instead of starting a check.
            UpdateState initial = InitialState();
            if (initial is UpdateState.NotInstalled or UpdateState.NoFeed)
            {
                Show(initial);
                return;
            }
            string? feed = UpdateFeed.Resolve(_store.Load().Updates, _builtInFeed);
            // A feed that resolves but fails validation shows Failed with the bad-feed message,
            // and the updater is never called.
            if (!UpdateFeed.IsValid(feed))
            {
                Show(UpdateState.Failed, error: Localizer.Current["Updates.BadFeed"]);
                return;
            }
            Show(UpdateState.Checking);
            // The channel is read from the store at the moment of the check, alongside the feed.
            UpdateCheckResult check = await _updater.CheckAsync(feed!, _store.Load().Updates.Channel, cancellationToken);
            // An error in the result wins over any release it also carries.
            if (check.Error is { } failure)
            {
                Show(UpdateState.Failed, error: failure);
                return;
            }
            if (check.Release is not { } release)
            {
                Show(UpdateState.UpToDate);
                return;
            }
            LogFound(release.Version);
            // The value is reset to 0 before Downloading is shown, so the bar does not start from
            // an earlier download's value.
            Progress = 0;
            Show(UpdateState.Downloading, release);
            // Progress<int> posts each report to the context it was created on, and each value is
            // clamped, so a report of 120 shows 100 and -5 shows 0.
            IProgress<int> progress = new Progress<int>(percent => Progress = Math.Clamp(percent, 0, 100));
            // A null return means the download succeeded; any text is shown as the failure reason.
            string? downloadError = await _updater.DownloadAsync(release, progress.Report, cancellationToken);
            if (downloadError is not null)
            {
                Show(UpdateState.Failed, error: downloadError);
                return;
            }
            Show(UpdateState.Ready, release);
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void Restart()
        {
            // Does nothing unless a release is ready, which matches the command's CanExecute.
            if (_ready is not { } release)
            {
                return;
            }
            LogRestarting(release.Version);
            // The updater receives the release before RestartRequested is raised, so handlers of
            // the event run only after that call returns.
            _updater.ApplyAfterExit(release);
            RestartRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The state before any check: not installed, installed without a feed, or idle.
        /// </summary>
        private UpdateState InitialState()
        {
            if (!_updater.IsInstalled)
            {
                return UpdateState.NotInstalled;
            }
            // Only a null result from Resolve counts as no feed, so an invalid override still
            // reads as Idle and fails at check time.
            return UpdateFeed.Resolve(_store.Load().Updates, _builtInFeed) is null
                ? UpdateState.NoFeed
                : UpdateState.Idle;
        }

        private void Show(UpdateState state, AppRelease? release = null, string? error = null)
        {
            // Every state other than Ready drops the release, which disables RestartCommand
            // through the call at the end.
            _ready = state == UpdateState.Ready ? release : null;
            Localizer strings = Localizer.Current;
            // The text is set before State, so handlers reacting to the state change already see
            // the matching text.
            StatusText = state switch
            {
                UpdateState.NotInstalled => strings["Updates.NotInstalled"],
                UpdateState.NoFeed => strings["Updates.NoFeed"],
                UpdateState.Checking => strings["Updates.Checking"],
                UpdateState.UpToDate => strings.Format("Updates.UpToDate", InstalledVersion),
                UpdateState.Downloading => strings.Format("Updates.Downloading", release?.Version ?? string.Empty),
                UpdateState.Ready => strings.Format("Updates.Ready", release?.Version ?? string.Empty),
                UpdateState.Failed => strings.Format("Updates.Failed", error ?? string.Empty),
                _ => string.Empty,
            };
            State = state;
            OnPropertyChanged(nameof(ReadyVersion));
            OnPropertyChanged(nameof(ReadyText));
            RestartCommand.RaiseCanExecuteChanged();
        }

        [LoggerMessage(EventId = 8710, EventName = "Gui.UpdateFound", Level = LogLevel.Information,
            Message = "Release {Version} found, downloading")]
        private partial void LogFound(string version);

        [LoggerMessage(EventId = 8711, EventName = "Gui.UpdateRestart", Level = LogLevel.Information, Message = "Restarting into release {Version}")]
        private partial void LogRestarting(string version);
    }
}
