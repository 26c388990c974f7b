using Graft.Core.Git;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Application.Repositories;

namespace Graft.Gui.ViewModels;

/// <summary>
/// The create-tag dialog's bindable state. An empty message is a lightweight tag, otherwise an
/// annotated one; here only a non-blank name gates the button.
/// </summary>
public sealed class TagDialogViewModel : ViewModelBase
{
    private readonly Graft.Application.Repositories.RepositorySession _session;
    private readonly string _hash;
    private readonly Action<bool> _close;
    private string _name = string.Empty;
    private string _message = string.Empty;
    private string? _error;

    /// <summary>Builds the dialog for one commit; the window shows or awaits it itself.</summary>
    public TagDialogViewModel(
        Graft.Application.Repositories.RepositorySession session, string hash, string shortHash, Action<bool> close)
    {
        _session = session;
        _hash = hash;
        _close = close;
        Target = Localizer.Current.Format("Tag.Target", shortHash);
        // Trimmed here as in CreateAsync, so a name of only spaces never enables the button.
        CreateCommand = new AsyncRelayCommand(CreateAsync, () => _name.Trim().Length > 0);
        CancelCommand = new RelayCommand(() => _close(false));
    }

    /// <summary>"at &lt;short&gt;": the commit the tag will point at.</summary>
    public string Target { get; }

    public AsyncRelayCommand CreateCommand { get; }

    public RelayCommand CancelCommand { get; }

    /// <summary>The tag name; blank after trimming keeps Create disabled.</summary>
    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value ?? string.Empty)) CreateCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>The annotation; blank creates a lightweight tag.</summary>
    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value ?? string.Empty);
    }

    /// <summary>git's rejection text when Create fails; stays up for a renamed retry or a cancel.</summary>
    public string? Error
    {
        get => _error;
        private set
        {
            if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => _error is not null;

    private async Task CreateAsync()
    {
        var text = _message.Trim();
        // A message that trims to empty is passed as null, which makes the tag lightweight instead
        // of annotated with an empty text.
        var result = await _session.CreateTagAsync(_name.Trim(), _hash, text.Length == 0 ? null : text);
        if (result.Succeeded)
        {
            // The dialog closes only on success; on failure it stays open with Error set so the
            // user can rename and retry.
            _close(true);
            return;
        }
        // Falls back to a localized text when git gave no message, so the error line is never
        // blank on failure.
        Error = result.Message ?? Localizer.Current["Tag.Failed"];
    }
}
