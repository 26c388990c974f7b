/*
 * Presents the licence manager's status to the Licence section and runs activate, trial and
 * deactivate through it. Each displayed property reads the manager's current Status on every
 * access, and the manager's Changed event calls Refresh, which re-announces those properties and
 * the commands' enabled state. All three actions go through RunAsync, which holds the busy flag,
 * turns a returned problem code into a localized message and reports success as a bool.
 */
using Graft.Application.Licensing;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Licensing;

namespace Graft.Gui.ViewModels;

/// <summary>
/// The Licence section's view over <see cref="LicenseManager"/>: the status
/// line, the key, the trial, and activate and deactivate.
/// </summary>
public sealed class LicenseViewModel : ViewModelBase
{
    private readonly LicenseManager _manager;
    private readonly TimeProvider _time;

    private bool _busy;
    private string _key = string.Empty;
    private string _message = string.Empty;

    public LicenseViewModel(LicenseManager manager, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(time);

        _manager = manager;
        _time = time;

        // Activate is enabled only when the typed key normalises to a non-null value, which is
        // what the ! in ActivateAsync leans on.
        this.ActivateCommand = new AsyncRelayCommand(
            this.ActivateAsync,
            () => !_busy && LicenseKey.Normalize(_key) is not null);
        this.TrialCommand = new AsyncRelayCommand(
            this.StartTrialAsync,
            () => !_busy && this.CanStartTrial);
        this.DeactivateCommand = new AsyncRelayCommand(
            this.DeactivateAsync,
            () => !_busy && this.HasLicence);

        // Any change in the manager re-announces every status property bound from this view model.
        _manager.Changed += delegate { this.Refresh(); };
    }

    public AsyncRelayCommand ActivateCommand { get; }

    public AsyncRelayCommand TrialCommand { get; }

    public AsyncRelayCommand DeactivateCommand { get; }

    /// <summary>The current licence status.</summary>
    public LicenseStatus Status => _manager.Status;

    public bool IsFull => this.Status.Mode == LicenseMode.Full;

    public bool IsBasic => this.Status.Mode == LicenseMode.Basic;

    public bool IsLocked => this.Status.Mode == LicenseMode.Locked;

    /// <summary>Whether there is a licence for the holder and valid-until lines.</summary>
    public bool HasLicence => this.Status.Claims?.Kind == LicenseKind.License;

    /// <summary>
    /// Only a Locked status whose reason is TrialEnded offers a trial; any other mode or lock
    /// reason does not.
    /// </summary>
    public bool CanStartTrial => this.Status is { Mode: LicenseMode.Locked, Reason: LockReason.TrialEnded };

    /// <summary>The status line's wording.</summary>
    public string StatusText
    {
        // Full with claims shows the trial's days left (0 when unknown), or the holder with days
        // left or with no expiry. Full without claims reads as not enforced. Basic and Locked use
        // a text keyed by the reason, e.g. License.Reason.TrialEnded.
        get
        {
            var localizer = Localizer.Current;
            var status = this.Status;
            // The injected TimeProvider supplies "now" for both this line and TrialHint.
            var daysLeft = status.DaysLeft(_time.GetUtcNow());
            string text;

            if (status is { Mode: LicenseMode.Full, Claims: { } claims })
            {
                text = claims.Kind switch
                {
                    LicenseKind.Trial => localizer.Format("License.Trial", daysLeft ?? 0),

                    _ => daysLeft is { } days
                        ? localizer.Format("License.ValidDays", claims.Holder ?? string.Empty, days)
                        : localizer.Format("License.ValidForever", claims.Holder ?? string.Empty),
                };
            }
            else if (status.Mode == LicenseMode.Full)
            {
                text = localizer["License.NotEnforced"];
            }
            else
            {
                text = localizer[$"License.Reason.{status.Reason}"];
            }

            return text;
        }
    }

    /// <summary>The trial's days in short, while a trial is in force.</summary>
    public string TrialHint => this.Status is { Mode: LicenseMode.Full, Claims.Kind: LicenseKind.Trial }
        ? Localizer.Current.Format("License.TrialShort", this.Status.DaysLeft(_time.GetUtcNow()) ?? 0)
        : string.Empty;

    public bool HasTrialHint => this.TrialHint.Length > 0;

    /// <summary>The key typed in; cleared once it is activated.</summary>
    public string Key
    {
        get => _key;
        set
        {
            // A null from the binding is stored as empty, so _key is never null.
            if (this.SetProperty(ref _key, value ?? string.Empty))
            {
                this.ActivateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Message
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

    public bool HasMessage => _message.Length > 0;

    public bool IsBusy => _busy;

    /// <summary>Brings the section to what is in force right now, without reporting a picked-up key.</summary>
    public Task RefreshAsync() => _manager.RefreshAsync(force: false, CancellationToken.None);

    private async Task ActivateAsync()
    {
        // The key is cleared only when RunAsync reports success, so a rejected key stays in the
        // box to be corrected.
        if (await this.RunAsync(() => _manager.ActivateAsync(LicenseKey.Normalize(_key)!, CancellationToken.None)))
        {
            this.Key = string.Empty;
        }
    }

    private Task<bool> StartTrialAsync() => this.RunAsync(() => _manager.StartTrialAsync(CancellationToken.None));

    /// <summary>
    /// The manager answers with a bool; false becomes the "Offline" problem code and so the
    /// License.Problem.Offline text.
    /// </summary>
    private Task<bool> DeactivateAsync() => this.RunAsync(
        async () => await _manager.DeactivateAsync(CancellationToken.None) ? null : "Offline");

    /// <returns>Whether the action went through.</returns>
    private async Task<bool> RunAsync(Func<Task<string?>> action)
    {
        this.SetBusy(true);
        try
        {
            // A null problem means success and clears the message; otherwise the code is looked up
            // as License.Problem plus the code. If the action throws, the message is left as it
            // was but busy is still cleared.
            var problem = await action();
            this.Message = problem is null
                ? string.Empty
                : Localizer.Current["License.Problem." + problem];
            return problem is null;
        }
        finally
        {
            this.SetBusy(false);
        }
    }

    /// <summary>
    /// _busy has no property setter, so this raises IsBusy and all three commands by hand.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        this.OnPropertyChanged(nameof(IsBusy));
        this.ActivateCommand.RaiseCanExecuteChanged();
        this.TrialCommand.RaiseCanExecuteChanged();
        this.DeactivateCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Each of these is computed from Status, so each one is re-announced. ActivateCommand is left
    /// out because it depends only on the key and the busy flag.
    /// </summary>
    private void Refresh()
    {
        foreach (var name in new[]
        {
            nameof(Status), nameof(IsFull), nameof(IsBasic), nameof(IsLocked),
            nameof(CanStartTrial), nameof(HasLicence), nameof(StatusText),
            nameof(TrialHint), nameof(HasTrialHint),
        })
        {
            this.OnPropertyChanged(name);
        }

        this.TrialCommand.RaiseCanExecuteChanged();
        this.DeactivateCommand.RaiseCanExecuteChanged();
    }
}
