using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>The status-bar branch popover: one search box over the flattened, grouped branch list.</summary>
public sealed class BranchPopoverViewModel : ViewModelBase
{
  private readonly BranchesViewModel _branches;
  private readonly BranchListActions _actions;
  private readonly HashSet<string> _collapsed = [];
  private bool _showAllRemote;
  private string _query = string.Empty;

  public BranchPopoverViewModel(BranchesViewModel branches)
  {
    _branches = branches;
    _actions = new BranchListActions
    {
      BranchClicked = branch => Run(() => branches.RequestSwitchAsync(branch)),
      Switch = branch => Run(() => branches.RequestSwitchAsync(branch)),
      NewBranchHere = branch => Run(() => branches.ShowBranchDialog(branch)),
      NewWorktreeHere = branch => Run(() => branches.ShowWorktreeDialog(branch)),
      OpenWorktree = worktree => Run(() => branches.OpenWorktree(worktree)),
      ToggleGroup = ToggleGroup,
      ShowMore = () =>
      {
        _showAllRemote = true;
        Rebuild();
      },
    };
    branches.Refreshed += (_, _) => Rebuild();
    Rebuild();
  }

  /// <summary>The section rows for the current query. Rebuilt, never mutated.</summary>
  public ObservableCollection<BranchListRow> Rows { get; } = [];

  /// <summary>The constant footer actions, shown once (not on every section of a long list).</summary>
  public IReadOnlyList<BranchListRow> Footer { get; private set; } = [];

  public string Query
  {
    get => _query;
    set
    {
      if (SetProperty(ref _query, value))
        Rebuild();
    }
  }

  public bool IsEmpty => Rows.Count == 0;

  /// <summary>Clears the query, collapses back to the limited list,
  /// and kicks a worktree-changes refresh so the visible worktree rows show up to date numbers.</summary>
  public void Opened()
  {
    // Set the field directly and raise the notification manually so the setter does not trigger a
    // second rebuild.
    _query = string.Empty;
    _showAllRemote = false;
    OnPropertyChanged(nameof(Query));
    Rebuild();
    _branches.RefreshWorktreeChangesAsync();
  }

  /// <summary>Moves the keyboard highlight by <paramref name="delta"/>, skipping headings.</summary>
  public void MoveHighlight(int delta)
  {
    var items = Selectable();
    if (items.Count == 0)
      return;
    var index = items.FindIndex(r => r.IsHighlighted);
    // With no highlight, moving down starts at the first item and moving up at the last; otherwise
    // the index wraps. Adding Count before the modulo keeps a negative step positive: index 0,
    // delta -1, 3 items gives 2.
    var next = index < 0 ? (delta > 0 ? 0 : items.Count - 1) : (index + delta + items.Count) % items.Count;
    SetHighlight(items[next]);
  }

  /// <summary>Enter: the highlighted row if any, else the first branch or worktree.</summary>
  public void ActivateHighlighted()
  {
    var items = Selectable();
    // Enter with nothing highlighted still does something useful by falling back to the first
    // branch or worktree, skipping footer actions.
    var target = items.FirstOrDefault(r => r.IsHighlighted)
      ?? items.FirstOrDefault(r => r.IsBranch || r.IsWorktree);
    target?.Activate();
  }

  public event EventHandler? CloseRequested;

  public void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

  private List<BranchListRow> Selectable()
  {
    var items = new List<BranchListRow>();
    // Headings are excluded, and footer actions come after the list so navigation reaches them
    // last.
    items.AddRange(Rows.Where(r => r.IsSelectable));
    items.AddRange(Footer);
    return items;
  }

  private void SetHighlight(BranchListRow? row)
  {
    foreach (var item in Rows.Concat(Footer))
      item.IsHighlighted = ReferenceEquals(item, row);
  }

  private void Run(Action action)
  {
    // The popover closes before the action runs, so a dialog opened by the action is not left
    // under the popover.
    Close();
    action();
  }

  private void ToggleGroup(string key)
  {
    // Remove returns false when the key was absent, so one call toggles the group either way.
    if (!_collapsed.Remove(key))
      _collapsed.Add(key);
    Rebuild();
  }

  private void Rebuild()
  {
    var rows = BranchListBuilder.Build(_branches.Source, new BranchListOptions
    {
      Query = _query,
      CurrentGroup = true,
      LocalTitle = Localizer.Current["Branches.Local"],
      WorktreeTitle = Localizer.Current["Branches.Worktrees"],
      RemoteLimit = 2,
      ShowAllRemote = _showAllRemote,
      CollapsedGroups = _collapsed,
    }, _actions);

    // Highlight survives a rebuild when the same target is still present.
    var previous = Rows.FirstOrDefault(r => r.IsHighlighted);

    Rows.Clear();
    foreach (var row in rows)
      Rows.Add(row);
    // The new-branch and new-worktree actions only appear with an empty query, so a search lists
    // matches alone.
    Footer = string.IsNullOrWhiteSpace(_query)
    ? [
        BranchListRow.CreateAction(Localizer.Current["Branch.New"], () => Run(() => _branches.ShowBranchDialog(null)), _actions),
        BranchListRow.CreateAction(Localizer.Current["Branch.NewWorktree"], () => Run(() => _branches.ShowWorktreeDialog(null)), _actions),
      ]
    : [];
    OnPropertyChanged(nameof(Footer));
    OnPropertyChanged(nameof(IsEmpty));

    // Rows are new instances after a rebuild, so the match is by kind, text and remote flag rather
    // than by reference.
    var restored = previous is null ? null : Selectable().FirstOrDefault(r => SameTarget(r, previous));
    // With a non-empty query and no surviving highlight, the first match is highlighted so Enter
    // picks it; an empty query leaves nothing highlighted.
    SetHighlight(restored ?? (!string.IsNullOrWhiteSpace(_query)
      ? Selectable().FirstOrDefault(r => r.IsBranch || r.IsWorktree)
      : null));
  }

  private static bool SameTarget(BranchListRow a, BranchListRow b)
    => a.Kind == b.Kind && a.Text == b.Text && a.Branch?.IsRemote == b.Branch?.IsRemote;
}
