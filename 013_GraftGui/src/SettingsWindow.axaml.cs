/*
 * Backs the settings window: it attaches custom window chrome, scrolls back to the top when the
 * section changes and hooks tooltips. A browse handler lets the user pick one file, stores its
 * local path on the SettingsViewModel and then runs its manual-Git command.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Graft.Gui.Localization;
using Graft.Gui.ViewModels;
using Graft.Sdk.Ui.Controls;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace Graft.Gui;

public sealed partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        WindowChrome.Attach(this, TitleBar);
        SectionList.SelectionChanged += (_, _) => SectionScroller.Offset = default;
        HookTooltips();
    }

    private async void OnBrowseGitAsync(object? sender, RoutedEventArgs e)
    {
        // Nothing happens unless a SettingsViewModel is bound.
        if (DataContext is not SettingsViewModel settings)
            return;

        var files = await StorageProvider.OpenFilePickerAsync(
            new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                AllowMultiple = false,
                Title = Localizer.Current["Settings.GitManual"],
            });
        if (files.Count > 0)
        {
            // Picked items without a local file path yield null and are ignored.
            var path = files[0].TryGetLocalPath();
            if (path is not null)
            {
                // The path is stored before the command runs.
                settings.ManualGitPath = path;
                await settings.UseManualGitCommand.ExecuteAsync();
            }
        }
    }

}
