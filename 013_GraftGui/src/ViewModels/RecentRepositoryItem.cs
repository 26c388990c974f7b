/*
 * Holds one recently opened repository: its path, a display name taken from the last path segment,
 * and a command that hands the path to the open callback.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>最近開いたリポジトリ 1 行。名前と格納先、開く操作をまとめる。</summary>
public sealed class RecentRepositoryItem
{
    public RecentRepositoryItem(string path, Func<string, Task> open)
    {
        Path = path;
        // Trailing separators are trimmed first, so "/" becomes empty and the full path is shown
        // as the name instead.
        var trimmed = path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        var name = System.IO.Path.GetFileName(trimmed);
        Name = name is { Length: > 0 } ? name : path;
        OpenCommand = new AsyncRelayCommand(() => open(path));
    }

    public string Name { get; }

    public string Path { get; }

    public AsyncRelayCommand OpenCommand { get; }
}
