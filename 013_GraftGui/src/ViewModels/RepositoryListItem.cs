/*
 * Holds the path and display name of one repository and wraps the activate and close callbacks as
 * commands that pass this path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>One open repository shown in the left list: its name/path plus the
/// select and close commands.</summary>
public sealed class RepositoryListItem : ViewModelBase
{
    public RepositoryListItem(string path, Func<string, Task> activate, Func<string, Task> close)
    {
        Path = path;
        // Trailing separators are trimmed first, so a path ending in a separator still yields its
        // folder name; a bare root trims to empty and shows the full path instead.
        string name = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
        Name = string.IsNullOrEmpty(name) ? path : name;
        ActivateCommand = new AsyncRelayCommand(() => activate(Path));
        CloseCommand = new AsyncRelayCommand(() => close(Path));
    }

    public string Path { get; }

    public string Name { get; }

    public AsyncRelayCommand ActivateCommand { get; }

    public AsyncRelayCommand CloseCommand { get; }

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    private bool _isActive;
}
