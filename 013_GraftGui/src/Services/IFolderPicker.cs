using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace Graft.Gui.Services;

/// <summary>Opens a native folder picker and returns the chosen local path, or <c>null</c>.</summary>
public interface IFolderPicker
{
    /// <summary>
    /// Returns null when the user cancels; honour the token so an abandoned dialog can be dropped.
    /// </summary>
    Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken);
}
