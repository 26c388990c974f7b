using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.Services;

/// <summary><see cref="IFolderPicker"/> over the storage provider of the window it is given.</summary>
public sealed partial class AvaloniaFolderPicker : IFolderPicker
{
    private readonly Func<TopLevel?> _owner;
    private readonly ILogger<AvaloniaFolderPicker> _logger;

    /// <param name="owner">The window the dialog belongs to, read when the dialog opens.</param>
    public AvaloniaFolderPicker(Func<TopLevel?> owner, ILogger<AvaloniaFolderPicker> logger)
    {
        _owner = owner;
        _logger = logger;
    }

    /// <summary>The desktop lifetime's main window, or null before it exists.</summary>
    public static TopLevel? CurrentMainWindow() =>
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public async Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken)
    {
        if (_owner() is not { } owner)
        {
            LogNoWindow(_logger);
            return null;
        }
        var folders = await owner.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        cancellationToken.ThrowIfCancellationRequested();
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    [LoggerMessage(EventId = 8800, EventName = "Gui.FolderPickerNoWindow", Level = LogLevel.Warning, Message = "No window to open the folder picker on")]
    private static partial void LogNoWindow(ILogger logger);
}
