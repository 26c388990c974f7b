using Graft.Core.Git;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>
/// Child-Fenster „Branch anlegen auf «Start»“: Eingabe des Namens mit
/// Live-Validierung (belegte Namen als Warnung) und Anlegen per <c>git branch</c>.
/// </summary>
public sealed class CreateBranchDialogViewModel : ViewModelBase
{
    private readonly Func<string, Task<GitOperationResult>> _create;
    private readonly IReadOnlySet<string> _existingNames;
    private readonly Action _close;
    private string _error;
    private bool _isBusy;
    private string _name = string.Empty;

    /// <param name="startLabel">Ort des Startzweigs für den Hinweistext (z.B. „lokal origin/main").</param>
    /// <param name="existingNames">Vorhandene Branch-Namen – nur für die Warnung.</param>
    /// <param name="create">Führt <c>git branch «name» «start»</c> aus; bei Erfolg schließt das Modell das Fenster selbst.</param>
    /// <param name="close">Schließt das Fenster (Abbrechen und erfolgreiches Anlegen).</param>
    public CreateBranchDialogViewModel(
        string startLabel,
        IReadOnlySet<string> existingNames,
        Func<string, Task<GitOperationResult>> create,
        Action close)
    {
        StartLabel = startLabel;
        _existingNames = existingNames;
        _create = create;
        _close = close;

        // The command is enabled only while idle, with a non-blank trimmed name that is not
        // already taken, so a duplicate is blocked here and not only shown as a warning.
        CreateCommand = new AsyncRelayCommand(
            CreateAsync,
            () => !_isBusy && _name.Trim().Length > 0 && !IsNameTaken);
        // Cancel is disabled while creating, so the window cannot close under a running git call
        // whose result would then set Error on a dead dialog.
        CancelCommand = new RelayCommand(_close, () => !_isBusy);
    }

    /// <summary>Beschriftung des Startzweigs, z.B. „lokal origin/main".</summary>
    public string StartLabel { get; }

    public string StartText => Localizer.Current.Format("Dialog.StartText", StartLabel);

    public AsyncRelayCommand CreateCommand { get; }
    public RelayCommand CancelCommand { get; }

    public string Name
    {
        get => _name;
        set
        {
            // Returning on an unchanged value keeps a failure message visible when the same text
            // is set again.
            if (!SetProperty(ref _name, value))
            {
                return;
            }

            // Jede Änderung macht den letzten Anlegen-Fehler gegenstandslos.
            Error = null;
            // Hint, HasHint and IsHintError depend on the name, so each edit must raise them along
            // with the command state.
            OnPropertyChanged(nameof(Hint));
            OnPropertyChanged(nameof(HasHint));
            OnPropertyChanged(nameof(IsHintError));
            CreateCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Meldung des letzten Anlegen-Versuchs (nicht erlaubte Zeichen, Zweig existiert schon …).
    /// Wird bei jeder Eingabe-Änderung gelöscht.
    /// </summary>
    public string Error
    {
        get => _error;
        private set
        {
            if (SetProperty(ref _error, value))
            {
                OnPropertyChanged(nameof(Hint));
                OnPropertyChanged(nameof(HasHint));
                OnPropertyChanged(nameof(IsHintError));
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                CreateCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Hinweiszeile unter dem Eingabefeld: Meldung des letzten Versuchs, sonst
    /// fehlender Name (kein Hinweis – der Anlegen-Knopf bleibt gesperrt),
    /// belegter Name (Warnung) oder freier Name (Bestätigung). Ein fehlender
    /// Name zeigt bewusst keine Warnung.
    /// </summary>
    public string Hint => Error
        ?? (_name.Trim().Length == 0
            ? string.Empty
            : IsNameTaken
                ? Localizer.Current.Format("Dialog.NameTaken", _name.Trim())
                : Localizer.Current["Dialog.NameFree"]);

    public bool HasHint => Hint.Length > 0;

    public bool IsHintError => Error != null || IsNameTaken;

    /// <summary>
    /// Names are compared after trimming, so "main " counts as taken when "main" exists; the
    /// comparer of the given set decides case sensitivity.
    /// </summary>
    private bool IsNameTaken => _existingNames.Contains(_name.Trim());

    private async Task CreateAsync()
    {
        // Setting IsBusy first disables both commands before the await, which stops a second click
        // from starting another create.
        IsBusy = true;
        try
        {
            var trimmed = _name.Trim();
            // The trimmed name is passed on, matching what the validation checked.
            var result = await _create(trimmed);
            if (result.Succeeded)
            {
                _close();
                return;
            }
            // On failure the window stays open with git's message, or a generic one when the
            // result carries none.
            Error = result.Message ?? Localizer.Current["Dialog.BranchFailed"];
        }
        finally
        {
            // The finally block re-enables the commands even if the create call throws.
            IsBusy = false;
        }
    }
}
