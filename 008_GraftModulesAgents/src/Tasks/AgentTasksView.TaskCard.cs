/*
 * Builds, in code rather than markup, the visual tree of one task card: a thin status stripe
 * beside a column with the title, id, assignee and branch, an open-question chip, pull request and
 * report chips, and an assign button whose flyout lists agent profiles. Almost every value is a
 * binding against the card's data context, so the tree is built empty and filled by whatever task
 * item it is given, while visibility bindings hide the rows that item lacks. Icons take their
 * geometry and brushes from resources through BindResource, and two bindings reach past the card
 * to the enclosing UserControl's data context through FromView.
 */
namespace Graft.Modules.Agents.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Graft.Sdk.Ui.Controls;

public partial class AgentTasksView : UserControl
{
    /// <summary>
    /// Returns a new tree on each call with no data context of its own; its bindings only resolve
    /// once a task item becomes the card's DataContext.
    /// </summary>
    private Control BuildTaskCard()
    {
        var card = new FrameBorder();
        card.Classes.Add("taskcard");
        // Direct plus Bubble lets these handlers see pointer events raised on the card's children
        // as well as on the border itself, but events a child has already marked handled are not
        // delivered because handledEventsToo is left false.
        card.AddHandler(PointerPressedEvent, OnCardPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        card.AddHandler(PointerMovedEvent, OnCardMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        card.AddHandler(PointerReleasedEvent, OnCardReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        card.AddHandler(PointerCaptureLostEvent, OnCardCaptureLost, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Column 0 is a fixed 3-pixel strip for the stripe and column 1 takes all remaining width
        // for the content.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("3,*") };
        card.Child = layout;

        var stripe = new Border();
        stripe.Classes.Add("stripe");
        // Tag carries the status key so the stripe styles can select on it.
        stripe.Bind(TagProperty, new Binding("StatusKey"));
        layout.Children.Add(stripe);

        var content = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(12, 10, 10, 12),
        };
        Grid.SetColumn(content, 1);
        layout.Children.Add(content);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        content.Children.Add(title);

        var subtitle = new TextBlock { FontSize = 11 };
        subtitle.Classes.Add("mono");
        subtitle.Classes.Add("faint");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Id"));
        // Ellipsis trimming keeps a long id on one line, whereas the title above wraps.
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        content.Children.Add(subtitle);

        var meta = new WrapPanel();
        // Hiding the whole panel when there is no assignee also hides the branch row inside it,
        // even when HasBranch is true.
        meta.Bind(IsVisibleProperty, new Binding("HasAssignee"));
        content.Children.Add(meta);

        var agentRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Margin = new Thickness(0, 0, 12, 2),
        };
        // The right margin of 12 separates the agent from the branch when both fit on one line;
        // the WrapPanel moves the branch to a new line when the card is too narrow.
        meta.Children.Add(agentRow);

        var agentIcon = CreateIcon(12);
        // Unlike the other icons, this geometry is looked up once at build time; a missing key
        // makes the cast yield null so the icon draws nothing, and later resource changes are not
        // picked up.
        agentIcon.Data = this.FindResource("Agents.Icon.Bot") as Geometry;
        agentRow.Children.Add(agentIcon);

        var agentName = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        agentName.Bind(TextBlock.TextProperty, new Binding("Assignee"));
        agentRow.Children.Add(agentName);

        var branchRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };
        branchRow.Bind(IsVisibleProperty, new Binding("HasBranch"));
        meta.Children.Add(branchRow);

        var branchIcon = CreateIcon(12);
        // BindResource keeps following the resource, so a changed value under the same key redraws
        // the icon.
        BindResource(branchIcon, Path.DataProperty, "Icon.Branch");
        branchRow.Children.Add(branchIcon);

        var branch = new TextBlock { FontSize = 11 };
        branch.Classes.Add("mono");
        branch.Classes.Add("dim");
        branch.Bind(TextBlock.TextProperty, new Binding("Branch"));
        branch.TextTrimming = TextTrimming.CharacterEllipsis;
        branchRow.Children.Add(branch);

        var questionChip = new Border();
        questionChip.Classes.Add("agentchip");
        questionChip.Classes.Add("question");
        questionChip.Bind(IsVisibleProperty, new Binding("HasQuestion"));
        content.Children.Add(questionChip);

        var questionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        questionChip.Child = questionRow;

        var warningIcon = CreateIcon(12);
        BindResource(warningIcon, Path.DataProperty, "Icon.Warning");
        BindResource(warningIcon, Shape.StrokeProperty, "Brush.Warning");
        questionRow.Children.Add(warningIcon);

        var question = new TextBlock { TextWrapping = TextWrapping.Wrap };
        question.Bind(TextBlock.TextProperty, new Binding("Question"));
        questionRow.Children.Add(question);

        var chips = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        content.Children.Add(chips);

        var pullRequestChip = new Border();
        pullRequestChip.Classes.Add("agentchip");
        pullRequestChip.Classes.Add("pr");
        pullRequestChip.Bind(IsVisibleProperty, new Binding("HasPullRequest"));
        chips.Children.Add(pullRequestChip);

        var pullRequestRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        pullRequestChip.Child = pullRequestRow;

        var pullRequestIcon = CreateIcon(11);
        BindResource(pullRequestIcon, Path.DataProperty, "Icon.PullRequest");
        BindResource(pullRequestIcon, Shape.StrokeProperty, "Brush.Conflict");
        pullRequestRow.Children.Add(pullRequestIcon);

        var pullRequestLabel = new TextBlock();
        pullRequestLabel.Bind(TextBlock.TextProperty, new Binding("PullRequestText"));
        pullRequestRow.Children.Add(pullRequestLabel);

        var ciDot = new Border();
        ciDot.Classes.Add("cidot");
        // Tag carries the CI state for the cidot styles. The dot shows only for a task whose pull
        // request has a number to ask about.
        ciDot.Bind(TagProperty, new Binding("ChecksKey"));
        ciDot.Bind(IsVisibleProperty, new Binding("PullRequestNumber") { Converter = Avalonia.Data.Converters.ObjectConverters.IsNotNull });
        ciDot.VerticalAlignment = VerticalAlignment.Center;
        ciDot.Bind(ToolTip.TipProperty, new Binding("ChecksTip"));
        pullRequestRow.Children.Add(ciDot);

        var reportChip = new Border();
        reportChip.Classes.Add("agentchip");
        reportChip.Bind(IsVisibleProperty, new Binding("HasReport"));
        chips.Children.Add(reportChip);

        var reportRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        reportChip.Child = reportRow;

        var reportIcon = CreateIcon(11);
        BindResource(reportIcon, Path.DataProperty, "Icon.File");
        reportRow.Children.Add(reportIcon);

        // A fixed text rather than a binding, so every card shows the same report label.
        reportRow.Children.Add(new TextBlock { Text = AgentTaskItem.ReportText });

        var profileButton = new Button();
        profileButton.Classes.Add("tonal");
        profileButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        // When CanAssign is false the button and its flyout are both hidden.
        profileButton.Bind(IsVisibleProperty, new Binding("CanAssign"));
        content.Children.Add(profileButton);

        var profileFlyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        profileFlyout.FlyoutPresenterClasses.Add("popover");

        var profileList = new ItemsControl();
        // The card's DataContext is the task item, so the profile list is read from the view's
        // data context instead.
        profileList.Bind(ItemsControl.ItemsSourceProperty, FromView("DataContext.Executors"));
        profileList.Width = 210;
        profileList.Margin = new Thickness(4);
        // Both template parameters are ignored; BuildProfileItem makes a fresh control per
        // profile, which gets that AgentProfile as its data context.
        profileList.ItemTemplate = new FuncDataTemplate<AgentProfile>((_, _) => BuildProfileItem());
        profileFlyout.Content = profileList;
        profileButton.Flyout = profileFlyout;

        // The star column centres the label over the free width and the Auto column pins the
        // chevron to the right edge.
        var buttonContent = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        profileButton.Content = buttonContent;

        var assignLabel = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
        };
        // The same label on every card; the flyout below lists the agents to pick from.
        assignLabel.Bind(TextBlock.TextProperty, FromView("DataContext.Strings[Assign]"));
        buttonContent.Children.Add(assignLabel);

        var chevron = new Path();
        Grid.SetColumn(chevron, 1);
        chevron.Classes.Add("icon");
        chevron.Width = 12;
        chevron.Height = 12;
        BindResource(chevron, Path.DataProperty, "Icon.Chevron");
        BindResource(chevron, Shape.StrokeProperty, "Brush.Accent");
        buttonContent.Children.Add(chevron);

        return card;
    }

    /// <summary>
    /// Makes a square Path with the "icon" class and no Data; callers set or bind the geometry
    /// afterwards.
    /// </summary>
    private static Path CreateIcon(double size)
    {
        var icon = new Path();
        icon.Classes.Add("icon");
        icon.Width = size;
        icon.Height = size;
        return icon;
    }

    /// <summary>
    /// GetResourceObservable supplies the resource value and pushes a new one whenever the resource
    /// under that key changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Resolves against the nearest UserControl above the target in the logical tree, so a path
    /// such as "DataContext.Executors" reads from that control's data context; if the card sat
    /// inside another UserControl first, that one would be used.
    /// </summary>
    private static Binding FromView(string path)
    {
        return new Binding(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
                Tree = TreeType.Logical,
            },
        };
    }
}
