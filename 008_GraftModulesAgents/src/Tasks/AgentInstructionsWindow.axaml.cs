/*
 * Keeps an instructions editor window in step with its view model and with outside changes to the
 * edited file. Each time the window is activated, and each time the watched file changes on disk,
 * the view model's external-change check runs, with watcher events posted to the UI thread.
 * Setting a new data context disposes any existing watcher and starts one for the new editor.
 * Closing is cancelled when the editor reports it cannot close, and the watcher is disposed once
 * the window has closed.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using System.IO;

namespace Graft.Modules.Agents.Tasks;

public partial class AgentInstructionsWindow : Window
{
    private FileSystemWatcher? _watcher;

    public AgentInstructionsWindow()
    {
        InitializeComponent();
        Activated += (_, _) =>
            (DataContext as AgentInstructionsEditorViewModel)?.CheckForExternalChange();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Disposing first stops an earlier editor's watcher from posting checks.
        _watcher?.Dispose();
        _watcher = null;
        if (DataContext is not AgentInstructionsEditorViewModel editor)
            return;
        editor.CloseRequested += (_, _) => Close();
        Watch(editor);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // The base handler runs first; a false CanClose then keeps the window open.
        if (DataContext is AgentInstructionsEditorViewModel editor && !editor.CanClose())
            e.Cancel = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        _watcher?.Dispose();
        _watcher = null;
        base.OnClosed(e);
    }

    /// <summary>Watches the instructions file for external writes and flags drift.</summary>
    private void Watch(AgentInstructionsEditorViewModel editor)
    {
        var dir = Path.GetDirectoryName(editor.FilePath);
        if (dir is null || !Directory.Exists(dir))
            return;
        try
        {
            // Filtering on the bare file name limits events to that one file.
            _watcher = new FileSystemWatcher(dir, Path.GetFileName(editor.FilePath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
            };
            // Watcher events are raised off the UI thread, so the check is posted there.
            FileSystemEventHandler changed = (_, _) =>
                Dispatcher.UIThread.Post(editor.CheckForExternalChange);
            _watcher.Changed += changed;
            _watcher.Created += changed;
            _watcher.Deleted += changed;
            // Renamed uses a different delegate type, so it is wrapped.
            _watcher.Renamed += (sender, e) => changed(sender, e);
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // Drift checks still run on activation, even without the watcher.
        }
    }
}
