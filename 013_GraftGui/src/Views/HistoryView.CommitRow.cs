/*
 * Builds, in code, the visual tree for one commit row of the history list, with every value bound
 * by a relative path such as Subject, GraphRow or Metrics.Extent, so the row shows whatever data
 * context it is later given. A Panel layers a background Border under a three-column Grid: the
 * first column holds the graph lane and the text, the other two hold author and date. Both an
 * inline metadata line and separate author and date columns are always created, tagged
 * "narrowmeta" and "widemeta" for styles to target.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Graft.Gui.Controls;
using Graft.Gui.ViewModels;

namespace Graft.Gui.Views;

public partial class HistoryView : UserControl
{
    /// <summary>
    /// Builds one row of the commit list: graph lane, subject with ref labels, and the
    /// author / date metadata (inline when narrow, in their own columns when wide).
    /// </summary>
    private Control BuildCommitRow()
    {
        var rowPanel = new Panel();
        rowPanel.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        rowPanel.Bind(AutomationProperties.NameProperty, new Binding("Subject"));
        rowPanel.Classes.Add("crowpanel");
        // The "lane" and "dimmed" classes follow IsOnHighlightedLane and IsDimmed, so styles can restyle the
        // whole row without rebuilding it.
        rowPanel.BindClass("lane", new Binding("IsOnHighlightedLane"), null);
        rowPanel.BindClass("dimmed", new Binding("IsDimmed"), null);

        // Added before the grid because a Panel draws its children in order in the same area, so
        // this "crow" border paints under everything else in the row.
        var background = new Border();
        background.Classes.Add("crow");
        rowPanel.Children.Add(background);

        // The star column takes what the fixed columns and margins leave: a 600-pixel row minus 20
        // for the side margins, 96 and 112 leaves 372 for the main column.
        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(96, GridUnitType.Pixel),
                new ColumnDefinition(112, GridUnitType.Pixel),
            },
            Margin = new Thickness(10, 0, 10, 0),
        };
        rowPanel.Children.Add(columns);

        // ClipToBounds keeps a long subject or many ref labels from drawing into the author
        // column, and the 16-pixel right margin keeps a gap before it.
        var main = new DockPanel
        {
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 16, 0),
        };
        main.Classes.Add("rowmain");
        columns.Children.Add(main);

        var graph = new CommitGraphRowControl();
        // Docked left and added before the text panel, which as the last child fills the remaining
        // width by DockPanel's default.
        DockPanel.SetDock(graph, Dock.Left);
        graph.Bind(CommitGraphRowControl.RowProperty, new Binding("GraphRow"));
        graph.Bind(CommitGraphRowControl.IsHeadProperty, new Binding("IsHead"));
        graph.Bind(CommitGraphRowControl.ExtentProperty, new Binding("Metrics.Extent"));
        graph.Bind(CommitGraphRowControl.ColumnWidthProperty, new Binding("Metrics.ColumnWidth"));
        graph.Bind(CommitGraphRowControl.HighlightColorProperty, new Binding("Metrics.HighlightColor"));
        // The lane hides when Metrics.IsGraphVisible is false, and the text then starts at the left edge.
        graph.Bind(Visual.IsVisibleProperty, new Binding("Metrics.IsGraphVisible"));
        main.Children.Add(graph);

        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 8, 0),
        };
        main.Children.Add(text);

        var headline = new StackPanel { Orientation = Orientation.Horizontal };
        text.Children.Add(headline);

        var subject = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
        headline.Children.Add(subject);

        // Visibility follows HasRefLabels, so a commit without labels gives this control no width
        // in the headline.
        var refLabels = new ItemsControl();
        refLabels.Bind(ItemsControl.ItemsSourceProperty, new Binding("RefLabels"));
        refLabels.Bind(Visual.IsVisibleProperty, new Binding("HasRefLabels"));
        refLabels.VerticalAlignment = VerticalAlignment.Center;
        refLabels.Margin = new Thickness(0);
        refLabels.Bind(ToolTip.TipProperty, new Binding("RefLabelsTooltip"));
        refLabels.ItemsPanel = new FuncTemplate<Panel?>(() => CreateRefsPanel());
        // The lambda ignores its arguments, so the badge from CreateRefBadge gets its RefLabelItem
        // only as the DataContext that the ItemsControl sets on each item.
        refLabels.ItemTemplate = new FuncDataTemplate<RefLabelItem>((_, _) => CreateRefBadge());
        headline.Children.Add(refLabels);

        // Smaller and faint, and shown only while ShowShortSha is true.
        var shortSha = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        shortSha.Classes.Add("faint");
        shortSha.Bind(TextBlock.TextProperty, new Binding("ShortSha"));
        shortSha.Bind(Visual.IsVisibleProperty, new Binding("ShowShortSha"));
        headline.Children.Add(shortSha);

        // Added to the vertical text panel after the headline, so author and date show as a second
        // line beneath the subject.
        var narrowMeta = new StackPanel { Orientation = Orientation.Horizontal };
        narrowMeta.Classes.Add("narrowmeta");
        text.Children.Add(narrowMeta);

        var narrowAuthor = new TextBlock { FontSize = 11 };
        narrowAuthor.Classes.Add("dim");
        narrowAuthor.Bind(TextBlock.TextProperty, new Binding("Author"));
        narrowMeta.Children.Add(narrowAuthor);

        // Fixed text with no binding; it stays even when Author or RelativeDate is empty.
        var separator = new TextBlock
        {
            FontSize = 11,
            Text = " · ",
        };
        separator.Classes.Add("faint");
        narrowMeta.Children.Add(separator);

        var narrowDate = new TextBlock { FontSize = 11 };
        narrowDate.Classes.Add("dim");
        narrowDate.Bind(TextBlock.TextProperty, new Binding("RelativeDate"));
        narrowDate.Bind(ToolTip.TipProperty, new Binding("AbsoluteDate"));
        narrowMeta.Children.Add(narrowDate);

        // Sits in the 96-pixel column, so long names end in an ellipsis rather than widening the
        // row.
        var wideAuthor = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(wideAuthor, 1);
        wideAuthor.Classes.Add("dim");
        wideAuthor.Classes.Add("widemeta");
        wideAuthor.Bind(TextBlock.TextProperty, new Binding("Author"));
        columns.Children.Add(wideAuthor);

        // Uses the 112-pixel column and, like the inline date, shows AbsoluteDate as its tooltip.
        var wideDate = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(wideDate, 2);
        wideDate.Classes.Add("dim");
        wideDate.Classes.Add("widemeta");
        wideDate.Bind(TextBlock.TextProperty, new Binding("RelativeDate"));
        wideDate.Bind(ToolTip.TipProperty, new Binding("AbsoluteDate"));
        columns.Children.Add(wideDate);

        // The outer panel is returned; none of the bindings resolve until the caller gives it a
        // data context.
        return rowPanel;
    }
}
