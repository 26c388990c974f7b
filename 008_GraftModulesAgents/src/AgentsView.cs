/*
 * Builds, in code, the control tree for one agent session row, with every value supplied by
 * bindings rather than set directly. Each call returns a fresh tree, so one factory serves every
 * item once the row's DataContext is assigned. State changes reach the visuals through style
 * classes switched by bindings, and the classes named here carry the look. The row is a two-column
 * grid with the profile tile on the left and a stack of text lines on the right.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Graft.Modules.Agents;

public partial class AgentsView : UserControl
{
    /// <summary>
    /// Builds one session row; every binding resolves against the row's DataContext, so that object
    /// is the session tile, an <see cref="AgentSessionItem"/>.
    /// </summary>
    private static Control BuildSessionRow()
    {
        // The profile colour goes to Tag, not Background; Tag paints nothing itself, so the colour
        // only shows through styling that reads Tag on the agenttile class.
        var tile = new Border
        {
            Classes = { "agenttile" },
            [!Control.TagProperty] = new Binding { Path = "Profile.Color" },
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding { Path = nameof(AgentSessionItem.Monogram) },
            },
        };
        // Adds the stopped class to the tile while IsStopped is true and removes it when it turns
        // false.
        tile.BindClass("stopped", new Binding { Path = nameof(AgentSessionItem.IsStopped) }, null);

        // The state chip goes in the Auto column of the name grid built below. Nothing in this
        // method sets the Ellipse's size or fill.
        var stateChip = new Border
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "statechip" },
            Child = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 5,
                Children =
                {
                    new Avalonia.Controls.Shapes.Ellipse(),
                    new TextBlock { [!TextBlock.TextProperty] = new Binding { Path = nameof(AgentSessionItem.StateText) } },
                },
            },
        };
        // Switches the running class on the chip with IsRunning, in the same way as the tile's
        // stopped class.
        stateChip.BindClass("running", new Binding { Path = nameof(AgentSessionItem.IsRunning) }, null);

        // With "Auto,*" the tile keeps its own width and the text stack takes the rest. The tile
        // is pinned to the top because the stack grows taller when the task bar, bound to HasTask,
        // becomes visible. When that bar is hidden it takes no layout space, so its top margin
        // disappears with it.
        return new Border
        {
            Classes = { "sessionrow" },
            Child = new Grid
            {
                ColumnSpacing = 10,
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children =
                {
                    tile,
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 3,
                        Children =
                        {
                            new Grid
                            {
                                // "*,Auto" gives the chip its full width and leaves the name
                                // whatever space remains.
                                ColumnSpacing = 6,
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The ellipsis trimming only applies because the star
                                        // column limits this block's width. Without that limit, a
                                        // long name would push the chip out of view.
                                        FontWeight = FontWeight.SemiBold,
                                        [!TextBlock.TextProperty] = new Binding { Path = nameof(AgentSessionItem.Name) },
                                        TextTrimming = TextTrimming.CharacterEllipsis,
                                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                    },
                                    stateChip,
                                },
                            },
                            new TextBlock
                            {
                                Classes = { "dim" },
                                FontSize = 12,
                                [!TextBlock.TextProperty] = new Binding { Path = nameof(AgentSessionItem.BranchText) },
                            },
                            new TextBlock
                            {
                                Classes = { "faint", "mono" },
                                FontSize = 11,
                                [!TextBlock.TextProperty] = new Binding { Path = nameof(AgentSessionItem.WorktreePath) },
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                            new Border
                            {
                                Classes = { "taskbar" },
                                [!Border.IsVisibleProperty] = new Binding { Path = nameof(AgentSessionItem.HasTask) },
                                Margin = new Avalonia.Thickness(0, 3, 0, 0),
                                Child = new TextBlock
                                {
                                    FontSize = 12,
                                    [!TextBlock.TextProperty] = new Binding { Path = nameof(AgentSessionItem.TaskTitle) },
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                },
                            },
                        },
                    },
                },
            },
        };
    }
}
