/*
 * Builds the task editor window's whole control tree in code. InitializeComponent sets the
 * window's size and styles, then fills a DockPanel with a footer, a delete confirmation bar and a
 * scrolling stack of four cards. Each Build method returns a control whose text, commands and
 * visibility bind by path to the window's DataContext. The agent card swaps its DataContext for
 * HandIn, so its labels reach back to the window through FromWindow. Small static helpers create
 * the buttons, texts, icons, fields and cards from path strings and style class names.
 */
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Graft.Sdk.Ui.Controls;

namespace Graft.Modules.Agents.Tasks;

public partial class AgentTaskWindow : Window
{
    /// <summary>
    /// Sets window-level properties before building content. Background is bound to the "Brush.Bg"
    /// resource observable rather than assigned once, so it picks up later changes to that
    /// resource.
    /// </summary>
    private void InitializeComponent()
    {
        Bind(TitleProperty, new Binding("WindowTitle"));
        Width = 900;
        Height = 720;
        MinWidth = 640;
        MinHeight = 520;
        Bind(BackgroundProperty, this.GetResourceObservable("Brush.Bg"));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://Graft.Modules.Agents/"))
        {
            Source = new Uri("/Styles/AgentStyles.axaml", UriKind.Relative),
        });

        var root = new DockPanel { Margin = new Thickness(16) };
        root.Children.Add(BuildFooter());
        root.Children.Add(BuildDeleteConfirmation());
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Spacing = 12,
                Children = { BuildDetailsCard(), BuildAgentCard(), BuildPromptCard(), BuildConversationCard() }
            }
        });
        Content = root;
    }

    /// <summary>
    /// The five footer columns hold delete (0), revert (1), the status message (2), run-with (3)
    /// and save (4). Only the star column takes the spare width.
    /// </summary>
    private Grid BuildFooter()
    {
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 12, 0, 0)
        };
        DockPanel.SetDock(footer, Dock.Bottom);

        // No SetColumn call, so delete stays in column 0 by default.
        var delete = CreateButton("AskDeleteCommand", "outline", "danger");
        delete.Content = CreateIconLabel(CreateIcon("Icon.Trash", 13), CreateText("Strings[Delete]"));

        var revert = CreateButton("BackToWaitingCommand", "outline");
        Grid.SetColumn(revert, 1);
        revert.Content = CreateIconLabel(CreateIcon("Agents.Icon.Undo", 13), CreateText("Strings[BackToWaiting]"));

        // The status text sits in the star column and is trimmed with an ellipsis, so a long
        // Message never pushes the buttons out of view. It binds Message and HasMessage on the
        // window's DataContext.
        var status = CreateText("Message");
        Grid.SetColumn(status, 2);
        status.Classes.Add("dim");
        status.FontSize = 12;
        status.Margin = new Thickness(8, 0, 8, 0);
        status.VerticalAlignment = VerticalAlignment.Center;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        status.Bind(IsVisibleProperty, new Binding("HasMessage"));

        // The item template ignores both arguments and calls BuildExecutorOption for each item.
        // Each generated entry gets its AgentProfile item as DataContext.
        var profiles = new ItemsControl
        {
            Width = 200,
            Margin = new Thickness(4),
            ItemTemplate = new FuncDataTemplate<AgentProfile>((_, _) => BuildExecutorOption())
        };
        profiles.Bind(ItemsControl.ItemsSourceProperty, new Binding("Executors"));

        // The flyout opens above the button, aligned to its right edge. The "popover" class goes
        // on the flyout presenter, not on the ItemsControl.
        var flyout = new Flyout { Placement = PlacementMode.TopEdgeAlignedRight, Content = profiles };
        flyout.FlyoutPresenterClasses.Add("popover");

        // This button binds no command; clicking it only opens the flyout. It is shown only while
        // CanAssign is true.
        var runWith = new Button { Classes = { "outline" } };
        Grid.SetColumn(runWith, 3);
        runWith.Bind(IsVisibleProperty, new Binding("CanAssign"));
        runWith.Flyout = flyout;
        // Text comes first and the chevron second, so the chevron trails the label, unlike the
        // other footer buttons, which lead with an icon.
        runWith.Content = CreateIconLabel(CreateText("Strings[RunWith]"), CreateIcon("Icon.Chevron", 12));

        var save = CreateButton("SaveCommand", "primary");
        Grid.SetColumn(save, 4);
        save.Content = CreateIconLabel(CreateIcon("Icon.Check", 13, accent: true), CreateText("Strings[Save]"));

        // The order of this array does not decide placement; each control's Grid.Column, set
        // above, does.
        footer.Children.AddRange(new Control[] { delete, revert, status, runWith, save });
        return footer;
    }

    /// <summary>
    /// A bar with a wrapping question and confirm/cancel buttons, docked at the bottom and shown
    /// only while IsDeleteConfirmOpen is true.
    /// </summary>
    private Border BuildDeleteConfirmation()
    {
        var message = CreateText("DeleteQuestion");
        message.VerticalAlignment = VerticalAlignment.Center;
        message.TextWrapping = TextWrapping.Wrap;

        var confirm = CreateButton("ConfirmDeleteCommand", "outline", "danger");
        Grid.SetColumn(confirm, 1);
        // Content is bound straight to the string, so this button has no icon, unlike the footer's
        // delete button.
        confirm.Bind(ContentControl.ContentProperty, new Binding("Strings[Delete]"));

        var cancel = CreateButton("CancelDeleteCommand", "ghost");
        Grid.SetColumn(cancel, 2);
        cancel.Bind(ContentControl.ContentProperty, new Binding("Strings[Cancel]"));

        // The message sits in the star column so it wraps, while both buttons keep their natural
        // width in the Auto columns.
        var box = new Border
        {
            Classes = { "warnbox" },
            Margin = new Thickness(0, 12, 0, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 8,
                Children = { message, confirm, cancel }
            }
        };
        DockPanel.SetDock(box, Dock.Bottom);
        box.Bind(IsVisibleProperty, new Binding("IsDeleteConfirmOpen"));
        return box;
    }

    /// <summary>
    /// A large title box above a row of four equal-width fields: status, owner, branch and pull
    /// request.
    /// </summary>
    private Control BuildDetailsCard()
    {
        var title = new TextBox { FontSize = 18, FontWeight = FontWeight.SemiBold };
        title.Bind(TextBox.TextProperty, new Binding("Title"));
        title.Bind(AutomationProperties.NameProperty, new Binding("Strings[Title]"));

        // The combo box's items come from Statuses and each is drawn by BuildStatusEntry.
        // SelectedItem binds to SelectedStatus, which is two-way by default in Avalonia.
        var status = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<AgentTaskStatusOption>((_, _) => BuildStatusEntry())
        };
        status.Bind(ItemsControl.ItemsSourceProperty, new Binding("Statuses"));
        status.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedStatus"));

        var fields = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
            ColumnSpacing = 12
        };
        fields.Children.Add(CreateField(0, "Strings[Status]", status));
        // Only the branch field uses the monospace font.
        fields.Children.Add(CreateField(1, "Strings[Owner]", CreateFieldBox("Assignee", mono: false)));
        fields.Children.Add(CreateField(2, "Strings[Branch]", CreateFieldBox("Branch", mono: true)));
        fields.Children.Add(CreateField(3, "Strings[PullRequest]", CreateFieldBox("PullRequest", mono: false)));

        return CreateCard(new StackPanel { Spacing = 14, Children = { title, fields } });
    }

    /// <summary>
    /// Everything below the header resolves against HandIn once the card's DataContext is rebound
    /// at the end of this method.
    /// </summary>
    private Control BuildAgentCard()
    {
        var header = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        // Uses FromWindow because this card's DataContext is HandIn, where the window's strings are
        // not available.
        header.Bind(TextBlock.TextProperty, FromWindow("Strings[AgentHeader]"));

        // The dot has no child; only its "cidot" class and a Tag bound to ChecksKey set it apart.
        var dot = new Border { Classes = { "cidot" } };
        Grid.SetColumn(dot, 1);
        dot.Bind(TagProperty, new Binding("ChecksKey"));
        dot.VerticalAlignment = VerticalAlignment.Center;

        var state = CreateText("StatusText");
        Grid.SetColumn(state, 2);
        state.Classes.Add("dim");
        state.VerticalAlignment = VerticalAlignment.Center;
        state.TextTrimming = TextTrimming.CharacterEllipsis;

        var headerRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            ColumnSpacing = 10,
            Children = { header, dot, state }
        };

        // The idle hint and the action row use two separate flags, NoHosting and HasHosting.
        // Exactly one shows only if HandIn keeps them opposite.
        var idleHint = new TextBlock { Classes = { "dim" }, TextWrapping = TextWrapping.Wrap };
        idleHint.Bind(IsVisibleProperty, new Binding("NoHosting"));
        idleHint.Bind(TextBlock.TextProperty, FromWindow("Strings[AgentIdleHint]"));

        // Indeterminate, so it shows activity rather than progress, and only while IsBusy is true.
        var progress = new ProgressBar { Classes = { "thin" }, IsIndeterminate = true };
        progress.Bind(IsVisibleProperty, new Binding("IsBusy"));

        // The WrapPanel moves buttons to a new line when the card is narrow. Every button except
        // the last gets an 8-unit right margin so adjacent buttons don't touch.
        var actions = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                CreateAgentAction("OpenPullRequestCommand", "CanOpenPullRequest", "Strings[OpenPullRequest]", "primary", spaced: true),
                CreateAgentAction("RefreshCommand", "HasPullRequest", "Strings[Refresh]", "outline", spaced: true),
                CreateAgentAction("OpenPageCommand", "HasPullRequest", "Strings[OpenPage]", "outline", spaced: true),
                CreateAgentAction("RerunCommand", "HasPullRequest", "Strings[Rerun]", "outline", spaced: true),
                CreateAgentAction("AskAcceptCommand", "HasPullRequest", "Strings[Accept]", "primary", spaced: false)
            }
        };
        actions.Bind(IsVisibleProperty, new Binding("HasHosting"));

        // AcceptQuestion binds without FromWindow, so it is read from HandIn. The button labels
        // below come from the window's Strings.
        var finishMessage = CreateText("AcceptQuestion");
        finishMessage.VerticalAlignment = VerticalAlignment.Center;
        finishMessage.TextWrapping = TextWrapping.Wrap;

        var confirmFinish = CreateButton("ConfirmAcceptCommand", "primary");
        Grid.SetColumn(confirmFinish, 1);
        confirmFinish.Bind(ContentControl.ContentProperty, FromWindow("Strings[Accept]"));

        var cancelFinish = CreateButton("CancelAcceptCommand", "ghost");
        Grid.SetColumn(cancelFinish, 2);
        cancelFinish.Bind(ContentControl.ContentProperty, FromWindow("Strings[Cancel]"));

        // Unlike the delete bar, there is no top margin; the card's stack spacing of 10 separates
        // it.
        var finishBox = new Border
        {
            Classes = { "warnbox" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 8,
                Children = { finishMessage, confirmFinish, cancelFinish }
            }
        };
        finishBox.Bind(IsVisibleProperty, new Binding("IsAcceptConfirmOpen"));

        // Because of the DataContext swap, Message and HasMessage here come from HandIn, not from
        // the window properties of the same name that the footer status shows.
        var hint = CreateText("Message");
        hint.Classes.Add("hint");
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Bind(IsVisibleProperty, new Binding("HasMessage"));

        var card = CreateCard(new StackPanel
        {
            Spacing = 10,
            Children = { headerRow, idleHint, progress, actions, finishBox, hint }
        });
        // From here down, every plain Binding inside this card resolves against HandIn. That is why
        // the labels in this card use FromWindow while StatusText, State and the commands bind
        // directly.
        card.Bind(DataContextProperty, new Binding("HandIn"));
        return card;
    }

    /// <summary>
    /// A multi-line editor for Description that grows from 140 up to 320 units high before it
    /// scrolls internally.
    /// </summary>
    private Control BuildPromptCard()
    {
        var header = CreateText("Strings[Prompt]");
        header.FontWeight = FontWeight.SemiBold;

        var prompt = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 140,
            MaxHeight = 320,
            FontSize = 13
        };
        prompt.Bind(TextBox.TextProperty, new Binding("Description"));
        prompt.Bind(TemplatedControl.FontFamilyProperty, prompt.GetResourceObservable("Font.Mono"));
        prompt.Bind(TextBox.PlaceholderTextProperty, new Binding("Strings[PromptPlaceholder]"));

        return CreateCard(new StackPanel { Spacing = 10, Children = { header, prompt } });
    }

    /// <summary>
    /// A header with a question chip, the agent's report or a "no reply yet" line, and an answer
    /// box that appears when CanAnswer is true.
    /// </summary>
    private Control BuildConversationCard()
    {
        var title = CreateText("Strings[Conversation]");
        title.FontWeight = FontWeight.SemiBold;

        var subtitle = CreateText("Strings[ConversationHint]");
        Grid.SetColumn(subtitle, 1);
        subtitle.Classes.Add("faint");
        subtitle.FontSize = 12;
        subtitle.Margin = new Thickness(10, 0, 10, 0);
        subtitle.VerticalAlignment = VerticalAlignment.Center;

        var questionChip = new Border { Classes = { "agentchip", "question" } };
        Grid.SetColumn(questionChip, 2);
        questionChip.Bind(IsVisibleProperty, new Binding("IsQuestion"));
        questionChip.Child = CreateText("Strings[Question]");

        // No ColumnSpacing is set; the subtitle's 10-unit side margins separate the three header
        // parts.
        var headerRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children = { title, subtitle, questionChip }
        };

        var noReply = CreateText("Strings[NoReplyYet]");
        noReply.Classes.Add("dim");
        noReply.Bind(IsVisibleProperty, new Binding("NoReport"));

        // MaxHeight 260 caps how far a long reply can stretch the conversation card; the rest scrolls.
        var reply = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        reply.Bind(TextBlock.TextProperty, new Binding("Report"));

        var replyBox = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = new ScrollViewer
            {
                MaxHeight = 260,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = reply
            }
        };
        replyBox.Bind(Border.BackgroundProperty, replyBox.GetResourceObservable("Brush.Sunken"));
        // The report box and the "no report yet" text use separate flags, HasReport and NoReport,
        // so both stay correct only if the view model keeps them opposite.
        replyBox.Bind(IsVisibleProperty, new Binding("HasReport"));

        // The answer label and the send button's text bind to view model properties, AnswerLabel
        // and AnswerButtonText, not to Strings entries, so the view model decides their wording.
        var question = CreateText("AnswerLabel");
        question.FontWeight = FontWeight.SemiBold;

        var answer = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64 };
        answer.Bind(TextBox.TextProperty, new Binding("Answer"));
        answer.Bind(TextBox.PlaceholderTextProperty, new Binding("Strings[AnswerPlaceholder]"));

        var send = CreateButton("SendAnswerCommand", "primary");
        Grid.SetColumn(send, 1);
        // Stretched vertically so the send button matches the height of the answer box beside it,
        // which is at least 64.
        send.VerticalAlignment = VerticalAlignment.Stretch;
        send.Content = CreateIconLabel(CreateIcon("Agents.Icon.Send", 13, accent: true), CreateText("AnswerButtonText"));

        var answerPanel = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                question,
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 10,
                    Children = { answer, send }
                }
            }
        };
        answerPanel.Bind(IsVisibleProperty, new Binding("CanAnswer"));

        return CreateCard(new StackPanel
        {
            Spacing = 10,
            Children = { headerRow, noReply, replyBox, answerPanel }
        });
    }

    /// <summary>
    /// All four cards share this wrapper: a FrameBorder with the "panelcard" class and 16 units of
    /// padding.
    /// </summary>
    private static FrameBorder CreateCard(Control content)
    {
        return new FrameBorder
        {
            Classes = { "panelcard" },
            Padding = new Thickness(16),
            Child = content
        };
    }

    /// <summary>
    /// Stacks a caption (class "caps") over an editor and places the pair in the given column of
    /// the caller's grid.
    /// </summary>
    private static StackPanel CreateField(int column, string captionPath, Control editor)
    {
        var caption = CreateText(captionPath);
        caption.Classes.Add("caps");

        var field = new StackPanel { Spacing = 4, Children = { caption, editor } };
        Grid.SetColumn(field, column);
        return field;
    }

    /// <summary>
    /// Creates a text box bound to textPath. The placeholder dash shows while the bound text is
    /// empty. When mono is true, the font family follows the "Font.Mono" resource.
    /// </summary>
    private static TextBox CreateFieldBox(string textPath, bool mono)
    {
        var box = new TextBox();
        box.Bind(TextBox.TextProperty, new Binding(textPath));
        if (mono)
            box.Bind(TemplatedControl.FontFamilyProperty, box.GetResourceObservable("Font.Mono"));
        box.PlaceholderText = "—";
        return box;
    }

    /// <summary>
    /// Only used inside the agent card. The command and visibility bind plainly and so resolve on
    /// HandIn, while the label goes through FromWindow to the window's Strings.
    /// </summary>
    private static Button CreateAgentAction(string commandPath, string visiblePath, string labelPath, string cssClass, bool spaced)
    {
        var button = CreateButton(commandPath, cssClass);
        if (spaced)
            button.Margin = new Thickness(0, 0, 8, 0);
        button.Bind(IsVisibleProperty, new Binding(visiblePath));
        button.Bind(ContentControl.ContentProperty, FromWindow(labelPath));
        return button;
    }

    /// <summary>
    /// Adds each style class in the order given and binds Command to commandPath relative to
    /// whatever DataContext the button ends up with.
    /// </summary>
    private static Button CreateButton(string commandPath, params string[] classes)
    {
        var button = new Button();
        button.Classes.AddRange(classes);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Every text made here is a binding, so it shows nothing until the path resolves. This holds
    /// for fixed labels too, which read Strings[...] paths.
    /// </summary>
    private static TextBlock CreateText(string textPath)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        return text;
    }

    private static StackPanel CreateIconLabel(Control first, Control second)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { first, second }
        };
    }

    /// <summary>
    /// The icon's geometry is read from the resource named by resourceKey and tracks it. The stroke
    /// is set here only when accent is true, from "Brush.AccentFg"; otherwise it is left unset.
    /// </summary>
    private static Control CreateIcon(string resourceKey, double size, bool accent = false)
    {
        var icon = new Avalonia.Controls.Shapes.Path { Classes = { "icon" }, Width = size, Height = size };
        icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, icon.GetResourceObservable(resourceKey));
        if (accent)
            icon.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, icon.GetResourceObservable("Brush.AccentFg"));
        return icon;
    }

    /// <summary>
    /// Builds a binding that climbs to the enclosing Window and reads from its DataContext. The
    /// hand-in card swaps its own DataContext for "HandIn", so a plain path there would resolve
    /// against the hand-in instead. For example, "Strings[Accept]" becomes
    /// "DataContext.Strings[Accept]" on the Window.
    /// </summary>
    private static Binding FromWindow(string path)
    {
        // FindAncestor searches up the tree for the nearest Window, so the binding resolves only
        // once the control sits inside a window.
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        };
    }
}
