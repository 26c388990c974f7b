namespace Graft.Gui.ViewModels;

/// <summary>
/// One git binary: its path, its version and whether that version is supported.
/// </summary>
public sealed record GitInstanceItem(
    string Path,
    string Version,
    bool IsSupported);
