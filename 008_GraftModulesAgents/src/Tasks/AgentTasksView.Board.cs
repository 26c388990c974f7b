/*
 * Builds the board half of the tasks view in code: the toolbar, the row of columns, the agent
 * picker rows, and the pointer handling that turns a card press into either a click or a drag. The
 * pressed task, its press point and the drag flag are shared by the card handlers. A left press
 * records them and captures the pointer. A move sets the drag flag once the pointer passes the
 * threshold. A release then opens the task or moves it to the column under the pointer, and losing
 * capture drops the press. Assign-menu rows carry their profile in Tag and find their card's task
 * by walking up the logical tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Graft.Sdk.Ui.Controls;
using Path = Avalonia.Controls.Shapes.Path;

namespace Graft.Modules.Agents.Tasks;

public partial class AgentTasksView : UserControl
{
    /// <summary>How far a pressed card must move before it is dragged rather than clicked.</summary>
    private const double DragThreshold = 4;

    /// <summary>
    /// Task of the card that took a left press; it stays set until release or capture loss, and the
    /// move and release handlers do nothing while it is null.
    /// </summary>
    private AgentTaskItem? _pressed;
    /// <summary>
    /// Press point in this view's coordinates, the same space that OnCardMoved and ColumnAt use, so
    /// the positions can be compared and hit-tested directly.
    /// </summary>
    private Point _pressedAt;
    /// <summary>
    /// Once set it stays true until release, since OnCardMoved stops measuring after the first
    /// crossing.
    /// </summary>
    private bool _dragging;

    /// <summary>The board's actions: a new task, the instructions, a re-read, and giving up tracking.</summary>
    private Control BuildToolbar()
    {
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(bar, Dock.Top);
        bar.Children.Add(ToolbarButton("OpenComposerCommand", "Strings[NewTask]", "Icon.Plus", "primary"));
        bar.Children.Add(ToolbarButton("OpenInstructionsCommand", "Strings[TasksInstructions]", "Icon.File", "outline"));
        bar.Children.Add(ToolbarButton("RefreshCommand", "Strings[Refresh]", null, "ghost"));
        bar.Children.Add(ToolbarButton("AskRemoveTrackingCommand", "Strings[RemoveTracking]", "Icon.Trash", "ghost"));
        return bar;
    }

    /// <summary>
    /// The command and label are binding paths, and the icon is a resource key; a null icon, as for
    /// Refresh, gives a text-only button.
    /// </summary>
    private static Button ToolbarButton(string command, string label, string? icon, string cssClass)
    {
        var button = new Button { Classes = { cssClass } };
        BindTo(button, Button.CommandProperty, command);
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindTo(text, TextBlock.TextProperty, label);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (icon is not null)
        {
            var path = CreateIcon(13);
            // Bound as a resource rather than set once, so the icon follows resource changes.
            BindResource(path, Path.DataProperty, icon);
            content.Children.Add(path);
        }

        content.Children.Add(text);
        button.Content = content;
        return button;
    }

    /// <summary>The columns side by side, one row, each as wide as the others.</summary>
    private static Panel BuildColumnsPanel() => new UniformGrid { Rows = 1 };

    /// <summary>
    /// One column of the board: its status dot, name and count, what dropping a card on it does,
    /// and its cards. The whole column is the drop target.
    /// </summary>
    private Control BuildColumnCard()
    {
        var column = new FrameBorder { Classes = { "boardcol" }, Margin = new Thickness(0, 0, 10, 0) };
        // Tag holds the column's status for styling; ColumnAt reads the DataContext, not this Tag.
        column.Bind(TagProperty, new Binding("Status"));

        var dot = new Border { Classes = { "statusdot" }, VerticalAlignment = VerticalAlignment.Center };
        dot.Bind(TagProperty, new Binding("Status"));
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        BindTo(name, TextBlock.TextProperty, "Name");
        var count = new TextBlock();
        BindTo(count, TextBlock.TextProperty, "Tasks.Count");
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(6, 4, 6, 10),
            Children = { dot, name, new Border { Classes = { "countbadge" }, VerticalAlignment = VerticalAlignment.Center, Child = count } },
        };
        DockPanel.SetDock(header, Dock.Top);

        var hint = new TextBlock();
        BindTo(hint, TextBlock.TextProperty, "MoveHereText");
        var dropTip = new Border { Classes = { "droptip" }, Child = hint, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(dropTip, Dock.Top);

        // The template ignores the item; each card gets its task item as DataContext from the
        // ItemsControl, and BuildTaskCard binds to that.
        var cards = new ItemsControl { ItemTemplate = new FuncDataTemplate<AgentTaskItem>((_, _) => BuildTaskCard()) };
        BindTo(cards, ItemsControl.ItemsSourceProperty, "Tasks");

        column.Child = new DockPanel
        {
            Children = { header, dropTip, new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = cards } },
        };
        return column;
    }

    /// <summary>An agent in the auto-assign picker: its tile and name.</summary>
    private static Control BuildProfileTile()
    {
        var monogram = new TextBlock();
        monogram.Bind(TextBlock.TextProperty, new Binding("DisplayName") { Converter = AgentsConverters.Monogram });
        var tile = new Border { Classes = { "agenttile", "small" }, Child = monogram };
        tile.Bind(TagProperty, new Binding("Kind"));
        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindTo(name, TextBlock.TextProperty, "DisplayName");
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { tile, name } };
    }

    /// <summary>An agent in a card's assign menu: picking it starts the agent on the card's task.</summary>
    private Control BuildProfileItem()
    {
        var button = new Button
        {
            Classes = { "ghost" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 6, 8, 6),
            Content = BuildProfileTile(),
        };
        // A binding with no path sets Tag to the DataContext itself, the AgentProfile, which
        // OnExecutorPicked reads back.
        button.Bind(TagProperty, new Binding());
        button.Click += OnExecutorPicked;
        return button;
    }

    private void OnExecutorPicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AgentProfile profile } button)
        {
            return;
        }

        // The menu sits in a popup whose logical parent is the card's button, so the card's task
        // is the first task item up the logical tree.
        var item = button.GetLogicalAncestors().OfType<StyledElement>()
            .Select(element => element.DataContext).OfType<AgentTaskItem>().FirstOrDefault();
        // The popup closes even when no task item is found, and in that case nothing is assigned.
        button.FindLogicalAncestorOfType<Popup>()?.Close();
        item?.AssignCommand.Execute(profile);
    }

    // ── Cards: a click opens the task, a drag to another column moves it there ──

    private void OnCardPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press on a card whose DataContext is a task starts tracking; other presses
        // pass on untouched.
        if (sender is not Control { DataContext: AgentTaskItem item } card || !e.GetCurrentPoint(card).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _pressed = item;
        _pressedAt = e.GetPosition(this);
        _dragging = false;
        // Capture keeps moves and the release coming to this card after the pointer leaves it, and
        // Handled stops the press reaching parents.
        e.Pointer.Capture(card);
        e.Handled = true;
    }

    private void OnCardMoved(object? sender, PointerEventArgs e)
    {
        if (_pressed is null || _dragging)
        {
            return;
        }

        var moved = e.GetPosition(this) - _pressedAt;
        // The check is strict on each axis: a move of (4, 3) stays a click, while (3, 5) becomes a
        // drag because 5 > 4.
        _dragging = Math.Abs(moved.X) > DragThreshold || Math.Abs(moved.Y) > DragThreshold;
    }

    private void OnCardReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_pressed is not { } item)
        {
            return;
        }

        // The state is copied into locals and cleared before capture is released, so the choice
        // below uses the values as they stood at release.
        var dragging = _dragging;
        var at = e.GetPosition(this);
        _pressed = null;
        _dragging = false;
        e.Pointer.Capture(null);
        e.Handled = true;
        // A drag that ends outside every column, or with no view model, does nothing, and the card
        // stays where it was.
        if (!dragging)
        {
            item.OpenCommand.Execute(null);
        }
        else if (ColumnAt(at) is { } column && Vm is { } vm)
        {
            // MoveTo is called even when the card is dropped back on its own column; no
            // same-column check is made here.
            vm.MoveTo(item, column.Status);
        }
    }

    /// <summary>
    /// Losing capture cancels the press, so neither a click nor a drop follows.
    /// </summary>
    private void OnCardCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        _pressed = null;
        _dragging = false;
    }

    /// <summary>The column under a point of this view, if any.</summary>
    private AgentTaskColumn? ColumnAt(Point point)
    {
        // Only realized column containers are tested, and the first whose own bounds contain the
        // point wins.
        foreach (var container in ColumnsHost.GetRealizedContainers())
        {
            // The point is translated into the container's local space; a null translation skips
            // that container.
            if (this.TranslatePoint(point, container) is { } local
                && new Rect(container.Bounds.Size).Contains(local)
                && container.DataContext is AgentTaskColumn column)
            {
                return column;
            }
        }

        return null;
    }
}
