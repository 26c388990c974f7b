/*
 * Builds in code the Avalonia templates this window uses for worktree rows, branch labels and
 * change chips, plus the panels that lay chips out. Each data template builds a new control tree
 * for every item and binds text, tooltips and style classes to the item's properties by name, so
 * those names are resolved on the item at runtime. Styles then key off the class names added here,
 * such as "current", "clionly" and "chip".
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Graft.Gui;

public sealed partial class MainWindow : Window
{
    // --- worktree row -----------------------------------------------------------
    //
    // Each worktree row is a Button that routes its clicks to OnWorktreeClick.

    private IDataTemplate CreateWorktreeRowTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // The lambda ignores its item argument, so every row shares the same OnWorktreeClick
            // handler; that handler only has the sender to tell rows apart.
            var row = new Button();
            row.Classes.Add("worktreerow");
            // BindClass adds the "current" class while IsCurrent is true and removes it otherwise.
            row.BindClass("current", new Binding("IsCurrent"), null);
            row.Click += OnWorktreeClick;
            row.Bind(ToolTip.TipProperty, new Binding("Path"));

            // Column 0 (Auto) holds the icon and the marker, column 1 (*) the name, and column 2
            // (Auto) the branch detail.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

            var icon = new Path
            {
                Width = 13,
                Height = 13,
                Margin = new Thickness(0, 0, 10, 0),
                Data = this.FindResource("Icon.Branch") as Geometry,
            };
            icon.Classes.Add("icon");
            grid.Children.Add(icon);

            // Tree marker, only shown in the CLI-like look.
            var marker = new TextBlock
            {
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Text = "└─",
            };
            // Neither the marker nor the icon gets Grid.SetColumn, so both sit in column 0 and
            // share that cell.
            marker.Classes.Add("clionly");
            marker.Classes.Add("climark");
            grid.Children.Add(marker);

            var name = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // The star column gives the name whatever width remains, so long names trim with an
            // ellipsis instead of pushing the detail off.
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(name);

            var detail = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 90,
                Margin = new Thickness(8, 0, 0, 0),
            };
            detail.Classes.Add("faint");
            Grid.SetColumn(detail, 2);
            detail.Bind(TextBlock.TextProperty, new Binding("Branch"));
            grid.Children.Add(detail);

            row.Content = grid;
            return row;
        });

    // --- branch label -----------------------------------------------------------

    private IDataTemplate CreateBranchLabelTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };

            var icon = new Path
            {
                Width = 13,
                Height = 13,
                Data = this.FindResource("Icon.Branch") as Geometry,
            };
            icon.Classes.Add("icon");
            panel.Children.Add(icon);

            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(label);

            return panel;
        });

    // --- change chips -----------------------------------------------------------

    private static ITemplate<Panel?> CreateChipPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static IDataTemplate CreateChipTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // The right margin spaces chips apart, and the bottom margin spaces wrapped lines
            // apart.
            var chip = new Border { Margin = new Thickness(0, 0, 8, 6) };
            chip.Classes.Add("chip");
            // Each flag toggles its own class independently, so a chip can carry several classes
            // if more than one flag is true.
            chip.BindClass("added", new Binding("IsAdded"), null);
            chip.BindClass("removed", new Binding("IsRemoved"), null);
            chip.BindClass("changed", new Binding("IsChanged"), null);
            chip.BindClass("link", new Binding("IsLink"), null);

            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            chip.Child = text;

            return chip;
        });

    /// <summary>
    /// A horizontal StackPanel keeps items on one line with no wrapping, unlike the chip panel.
    /// </summary>
    private static ITemplate<Panel?> CreateRowPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        });
}
