using Avalonia.Controls;
using Avalonia.Interactivity;
using Graft.Gui.ViewModels;

namespace Graft.Gui;

/// <summary>
/// The main window: the shell's rail and sections, the terminal drawer, and the windows it owns
/// (Settings, About, the git journal). Closing it can leave the program in the tray.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly Func<SettingsWindow> _createSettings;
    private readonly Func<GitJournalWindow> _createJournal;
    private bool _exiting;

    /// <summary>For the XAML previewer only.</summary>
    public MainWindow()
        : this(null!, () => new SettingsWindow(), () => new GitJournalWindow())
    {
    }

    public MainWindow(ShellViewModel shell, Func<SettingsWindow> createSettings, Func<GitJournalWindow> createJournal)
    {
        _createSettings = createSettings;
        _createJournal = createJournal;
        Shell = shell;
        InitializeComponent();
        if (shell is null)
            return;
        shell.SettingsRequested += (_, index) => OpenSettings(index);
        shell.AboutRequested += (_, _) => OpenAbout();
        shell.LicenseRequested += (_, _) => OpenLicense();
        shell.ExitRequested += (_, _) => Exit();
    }

    /// <summary>The rail, the sections and the commands of the window.</summary>
    public ShellViewModel Shell { get; }

    /// <summary>
    /// <see cref="ViewModel"/> as a property bindings can observe: the window's DataContext is set
    /// after its markup is loaded, so <c>$parent[local:MainWindow].ViewModel...</c> bindings must
    /// hear of the change.
    /// </summary>
    public static readonly Avalonia.DirectProperty<MainWindow, MainWindowViewModel?> ViewModelProperty =
        Avalonia.AvaloniaProperty.RegisterDirect<MainWindow, MainWindowViewModel?>(nameof(ViewModel), window => window.ViewModel);

    private MainWindowViewModel? _viewModel;

    /// <summary>The window's own view model (its <see cref="Avalonia.StyledElement.DataContext"/>).</summary>
    public MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        var old = _viewModel;
        _viewModel = ViewModel;
        RaisePropertyChanged(ViewModelProperty, old, _viewModel);
    }

    /// <summary>Read on each close: true hides the window to the tray instead of ending the program.</summary>
    public Func<bool>? ClosesToTray { get; init; }

    /// <summary>Brings the window back from the tray, a minimized state or behind other windows.</summary>
    public void Restore()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Closes the window for good, whatever <see cref="ClosesToTray"/> says.</summary>
    public void Exit()
    {
        _exiting = true;
        Close();
    }

    /// <summary>Opens the git journal window over this one.</summary>
    public void OpenJournal() => _createJournal().Show(this);

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Only a close the user asked for goes to the tray; an OS shutdown or Exit really closes.
        if (!_exiting && !e.IsProgrammatic && e.CloseReason != WindowCloseReason.OSShutdown
            && ClosesToTray?.Invoke() == true)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    private void OpenSettings(int section)
    {
        var settings = _createSettings();
        if (settings.DataContext is SettingsViewModel model)
            model.SectionIndex = section;
        settings.ShowDialog(this);
    }

    /// <summary>The About window: version, details to copy, notices, the log and data folders, updates.</summary>
    private void OpenAbout()
    {
        if (ViewModel is not { } model)
            return;
        new AboutWindow
        {
            DataContext = new AboutViewModel(AboutViewModel.CurrentEnvironment(), model.LogDirectory,
                Graft.Application.Settings.AppDataDirectory.Current) { Updates = model.Updates },
        }.ShowDialog(this);
    }

    /// <summary>The licence window over the shell's licence model.</summary>
    private void OpenLicense()
    {
        if (ViewModel?.License is { } license)
            new LicenseWindow(license).ShowDialog(this);
    }

    private void OnOpenJournal(object? sender, RoutedEventArgs e) => OpenJournal();

    private void OnModuleSectionPicked(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox { SelectedIndex: >= 0 and var index })
            Shell.SelectedSectionIndex = ShellViewModel.BuiltInSectionCount + index;
    }

    private void OnPaletteRun(object? sender, RoutedEventArgs e) => Shell.Palette.RunCommand.Execute(null);

    /// <summary>The identity flyout reads the open repository's author and accounts each time it opens.</summary>
    private void OnIdentityOpening(object? sender, EventArgs e)
    {
        if (sender is Flyout { Content: Control view } && ViewModel?.Identity is { } identity)
        {
            view.DataContext = identity;
            _ = identity.LoadAsync();
        }
    }

    private void OnWorktreeClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: WorktreeItem worktree } && ViewModel is { } model)
            _ = model.OpenPathAsync(worktree.Path);
    }
}
