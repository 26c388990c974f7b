using Avalonia;
using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>
/// A project of sources shown as a tree of folders. The rows are flattened by the view model: a collapsed folder has no rows below it, and the view stays a plain list instead of having to recurse.
/// </summary>
public sealed class ProjectTreeRow : ViewModelBase
{
    /// <summary>
    /// Units per level of depth: depth 2 indents by 32 on the left only.
    /// </summary>
    private const double IndentStep = 16;

    internal ProjectTreeRow(string path, string name, int depth, bool isFolder, bool isExpanded, Action<ProjectTreeRow> toggle)
    {
        Path = path;
        Name = name;
        Depth = depth;
        IsFolder = isFolder;
        IsExpanded = isExpanded;
        // The row does not change itself; the owner rebuilds the flat list, and a toggled folder
        // comes back as a new row with the new IsExpanded.
        ToggleCommand = new RelayCommand(() => toggle(this));
    }

    /// <summary>The path of the row within the project.</summary>
    public string Path { get; }

    public string Name { get; }

    public int Depth { get; }

    public bool IsFolder { get; }

    public bool IsFile => !IsFolder;

    public bool IsExpanded { get; }

    /// <summary>The indentation of the row, by how deep it is.</summary>
    public Thickness Indent => new(Depth * IndentStep, 0, 0, 0);

    public RelayCommand ToggleCommand { get; }

    /// <summary>Who has the file checked out, if it is locked on the server. <c>null</c> otherwise.</summary>
    public string? LockOwner { get; init; }

    /// <summary>Whether it is this user who has it checked out.</summary>
    public bool IsLockedByMe { get; init; }

    /// <summary>
    /// A lock is known by its owner name alone; IsLockedByMe only says whose it is.
    /// </summary>
    public bool IsLocked => LockOwner is not null;

    /// <summary>Locked by someone else.</summary>
    public bool IsLockedByOther => IsLocked && !IsLockedByMe;
}
