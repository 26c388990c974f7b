namespace Graft.Gui.ViewModels;

using Avalonia;
using Graft.Gui.Mvvm;

/// <summary>
/// One row of the changed-files tree: a folder that collapses, or a wrapped
/// file with its stage action. Rows carry the state the tree view binds, so
/// the list churns lightly when the set of changes does.
/// </summary>
public sealed class ChangeTreeRow : ViewModelBase
{
    /// <summary>
    /// Pixels of left indent per depth level; depth 3 gives a 42-wide margin.
    /// </summary>
    private const double IndentStep = 14;

    private readonly Action<ChangeTreeRow>? _toggle;
    private int _depth;
    /// <summary>
    /// Rows start expanded; the tree sets the real value on every emit.
    /// </summary>
    private bool _isExpanded = true;

    private ChangeTreeRow(string key, string name, ChangeItem? item, Action<ChangeTreeRow>? toggle)
    {
        Key = key;
        Name = name;
        Item = item;
        _toggle = toggle;
        ToggleCommand = new RelayCommand(Toggle);
        // Does nothing on folder rows, which have no item.
        ToggleStageCommand = new RelayCommand(() => { if (Item is { } item) item.IsStaged = !item.IsStaged; });
    }

    /// <summary>Full path for a file row, the folder path for a group row.</summary>
    public string Key { get; }
    public string Name { get; }
    public ChangeItem? Item { get; }
    public bool IsFolder => Item is null;
    public bool IsFile => Item is not null;

    public int Depth
    {
        get => _depth;
        internal set
        {
            // Indent derives from depth, so it is raised only when depth actually changes.
            if (SetProperty(ref _depth, value))
            {
                OnPropertyChanged(nameof(Indent));
            }
        }
    }

    public Thickness Indent => new(_depth * IndentStep, 0, 0, 0);

    public bool IsExpanded
    {
        get => _isExpanded;
        internal set => SetProperty(ref _isExpanded, value);
    }

    public RelayCommand ToggleCommand { get; }
    public RelayCommand ToggleStageCommand { get; }

    internal static ChangeTreeRow Folder(string key, string name, Action<ChangeTreeRow> toggle)
        => new(key, name, null, toggle);

    /// <summary>
    /// File rows get no toggle callback, so ToggleCommand on them is a no-op.
    /// </summary>
    internal static ChangeTreeRow File(ChangeItem item) => new(item.Path, item.FileName, item, null);

    /// <summary>
    /// Only folder rows forward the toggle to the owning tree.
    /// </summary>
    private void Toggle() { if (IsFolder) { _toggle?.Invoke(this); } }
}
