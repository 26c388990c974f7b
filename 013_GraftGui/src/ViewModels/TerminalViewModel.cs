using Graft.Gui.Mvvm;
using Graft.Gui.Services;

namespace Graft.Gui.ViewModels;

/// <summary>
/// The drawer's state: which repository's terminal the shell is bound to, and whether the drawer is up.
/// </summary>
public sealed class TerminalViewModel : ViewModelBase
{
    private bool _isOpen;
    private string? _directory;

    public TerminalViewModel(TerminalShell shell)
    {
        ArgumentNullException.ThrowIfNull(shell);
        Shell = shell;
        // Toggle and restart depend on a bound directory, so Attach raises their CanExecute after
        // every change of root.
        ToggleCommand = new RelayCommand(() => IsOpen = !IsOpen, () => _directory is not null);
        CloseCommand = new RelayCommand(() => IsOpen = false);
        RestartCommand = new RelayCommand(
            () => RestartRequested?.Invoke(this, EventArgs.Empty), () => _directory is not null);
        OpenExternalCommand = new RelayCommand(() => OpenExternal?.Invoke());
    }

    public TerminalShell Shell { get; }

    /// <summary>Opens the repository in the OS's own terminal. Wired by the window, not held here.</summary>
    public Action? OpenExternal { get; set; }

    /// <summary>Raised by the restart command; the window restarts the shell.</summary>
    public event EventHandler? RestartRequested;

    /// <summary>Whether the drawer is up. With no repository, the drawer stays down.</summary>
    public bool IsOpen
    {
        get => _isOpen;
        // Opening is refused while no repository is bound: setting true without a directory stores
        // false.
        set => SetProperty(ref _isOpen, value && _directory is not null);
    }

    /// <summary>The repository root the shell is bound to, or null before a repository opens.</summary>
    public string? Directory => _directory;

    public RelayCommand ToggleCommand { get; }

    public RelayCommand CloseCommand { get; }

    public RelayCommand RestartCommand { get; }

    public RelayCommand OpenExternalCommand { get; }

    /// <summary>Binds the drawer to a repository root; null closes the drawer.</summary>
    public void Attach(string? repositoryRoot)
    {
        // Ordinal comparison means the same root in different letter case counts as a new binding.
        if (string.Equals(_directory, repositoryRoot, StringComparison.Ordinal)) return;
        _directory = repositoryRoot;
        OnPropertyChanged(nameof(Directory));
        ToggleCommand.RaiseCanExecuteChanged();
        RestartCommand.RaiseCanExecuteChanged();
        // Closing goes through IsOpen so the drawer can never stay up bound to no repository; a
        // new non-null root leaves the open state as it was.
        if (repositoryRoot is null) IsOpen = false;
    }
}
