/*
 * Builds the repository's task board view in code, with no markup, and binds every part to an
 * AgentTasksViewModel found in DataContext. InitializeComponent stacks four layers in one Panel: a
 * no-repository message, the setup card, the board and a drag canvas; bindings to NoRepository,
 * NeedsSetup and HasBoard decide which layer shows. The board docks its settings strip, error
 * line, toolbar, folder editor, tracking confirmation and composer above a columns list filled
 * from Columns. Buttons act through view-model commands, except Browse, which needs this control's
 * TopLevel to open a picker and then hands the chosen path to PickFolder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Graft.Sdk.Ui.Controls;
using Graft.Sdk.Ui.Icons;
using Path = Avalonia.Controls.Shapes.Path;

namespace Graft.Modules.Agents.Tasks;

/// <summary>
/// The repository's task board: its columns, one per task status, with the toolbar, the folder
/// editor and the composer above them. While the repository has no task folder it shows the setup
/// form instead.
/// </summary>
public partial class AgentTasksView : UserControl
{
    /// <summary>
    /// Assigned by InitializeComponent during construction, so `null!` only covers the time before
    /// the constructor's first call returns.
    /// </summary>
    internal Panel Root = null!;
    internal ItemsControl ColumnsHost = null!;
    internal Canvas DragLayer = null!;

    public AgentTasksView()
    {
        // Runs before the tree handlers are attached, so the fields and all bindings exist before
        // any attach event can fire.
        InitializeComponent();
        // The board reads pull request checks only while it is on screen.
        // A board kept in the tree behind another tab is switched by its owner.
        AttachedToVisualTree += (_, _) => ShowBoard(IsEffectivelyVisible);
        DetachedFromVisualTree += (_, _) => ShowBoard(false);
    }

    /// <summary>
    /// The `as` cast yields null for a missing DataContext or one of another type, so every use
    /// through Vm quietly does nothing in that case.
    /// </summary>
    private AgentTasksViewModel? Vm => DataContext as AgentTasksViewModel;

    private void ShowBoard(bool shown)
    {
        // Does nothing while no AgentTasksViewModel is set, so a visibility change made before
        // DataContext arrives is not replayed later.
        if (Vm is { } vm)
        {
            vm.IsVisible = shown;
        }
    }

    /// <summary>
    /// Every child of Root shares the same cell of a plain Panel, so they overlap; only their
    /// IsVisible bindings keep more than one from showing at once.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Root = new Panel { Name = "Root" };
        nameScope.Register("Root", Root);
        Content = Root;

        var noRepository = new TextBlock
        {
            Classes = { "dim" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindTo(noRepository, TextBlock.TextProperty, "Strings[NoRepository]");
        BindTo(noRepository, Visual.IsVisibleProperty, "NoRepository");
        Root.Children.Add(noRepository);

        Root.Children.Add(BuildSetupCard());
        Root.Children.Add(BuildBoard(nameScope));

        DragLayer = new Canvas { Name = "DragLayer", IsHitTestVisible = false };
        nameScope.Register("DragLayer", DragLayer);
        Root.Children.Add(DragLayer);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The setup form shown while NeedsSetup is true: a folder path, an ignore-folder option, the
    /// error line and the setup command.
    /// </summary>
    private Control BuildSetupCard()
    {
        var card = new FrameBorder
        {
            Classes = { "panelcard" },
            Padding = new Thickness(28, 28, 28, 28),
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The card is shown or hidden only through NeedsSetup; the layout values above centre it
        // in Root and cap its width at 560.
        BindTo(card, Visual.IsVisibleProperty, "NeedsSetup");

        var body = new StackPanel { Spacing = 14 };
        card.Child = body;

        // Header: agent tile with the bot icon and the card title.
        var tile = new Border { Classes = { "agenttile" } };
        BindResource(tile, Border.BackgroundProperty, "Brush.Selected");
        var botIcon = new Path
        {
            Classes = { "icon" },
            Width = 18,
            Height = 18,
            Data = FindGeometry("Agents.Icon.Bot"),
        };
        BindResource(botIcon, Shape.StrokeProperty, "Brush.Accent");
        tile.Child = botIcon;

        var title = new TextBlock
        {
            Classes = { "cardtitle" },
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindTo(title, TextBlock.TextProperty, "Strings[SetupTitle]");

        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { tile, title },
        });

        var intro = new TextBlock { Classes = { "dim" }, TextWrapping = TextWrapping.Wrap };
        BindTo(intro, TextBlock.TextProperty, "Strings[SetupIntro]");
        body.Children.Add(intro);

        // Tasks folder field.
        var folderLabel = new TextBlock { Classes = { "caps" } };
        BindTo(folderLabel, TextBlock.TextProperty, "Strings[TasksFolderLabel]");
        // The placeholder is only a hint: an empty box leaves NewFolderText empty and does not
        // supply that path.
        var folderBox = new TextBox { PlaceholderText = "docs/tasks" };
        // The setup form edits NewFolderText, which is kept separate from MoveFolderText used by the
        // path editor on the board.
        BindTo(folderBox, TextBox.TextProperty, "NewFolderText");
        BindResource(folderBox, TextBox.FontFamilyProperty, "Font.Mono");
        body.Children.Add(new StackPanel { Spacing = 4, Children = { folderLabel, folderBox } });

        var ignoreFolder = new CheckBox();
        // IsChecked is two-way by default, so ticking the box writes IgnoreFolder straight back to
        // the view model.
        BindTo(ignoreFolder, CheckBox.IsCheckedProperty, "IgnoreFolder");
        BindTo(ignoreFolder, ContentControl.ContentProperty, "Strings[IgnoreFolder]");
        body.Children.Add(ignoreFolder);

        // The setup card and the board each bind their own error line to the same Message and
        // HasMessage.
        var error = new TextBlock { Classes = { "hint", "bad" }, TextWrapping = TextWrapping.Wrap };
        BindTo(error, TextBlock.TextProperty, "Message");
        BindTo(error, Visual.IsVisibleProperty, "HasMessage");
        body.Children.Add(error);

        var setupButton = new Button
        {
            Classes = { "primary" },
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The button's enabled state follows the bound command's CanExecute, so the view itself
        // never checks the folder text.
        BindTo(setupButton, Button.CommandProperty, "SetupCommand");
        var setupIcon = new Path { Classes = { "icon" }, Width = 13, Height = 13 };
        BindResource(setupIcon, Path.DataProperty, "Icon.Folder");
        BindResource(setupIcon, Shape.StrokeProperty, "Brush.AccentFg");
        var setupLabel = new TextBlock();
        BindTo(setupLabel, TextBlock.TextProperty, "Strings[UseTasksFolder]");
        setupButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { setupIcon, setupLabel },
        };
        body.Children.Add(setupButton);

        return card;
    }

    private Control BuildBoard(NameScope nameScope)
    {
        var board = new DockPanel();
        // One binding hides the whole board, strip and columns included, while HasBoard is false.
        BindTo(board, Visual.IsVisibleProperty, "HasBoard");

        // Children docked to the top stack in the order they are added, so this order fixes the
        // vertical order of the strip, error line and the cards below.
        board.Children.Add(BuildSettingsStrip());

        var error = new TextBlock
        {
            Classes = { "hint", "bad" },
            Margin = new Thickness(2, 0, 2, 8),
            TextWrapping = TextWrapping.Wrap,
        };
        // Docked on top like the strip, so it sits directly under the settings row and above the
        // toolbar.
        DockPanel.SetDock(error, Dock.Top);
        BindTo(error, TextBlock.TextProperty, "Message");
        BindTo(error, Visual.IsVisibleProperty, "HasMessage");
        board.Children.Add(error);

        board.Children.Add(BuildToolbar());
        board.Children.Add(BuildPathEditor());
        board.Children.Add(BuildRemoveTrackingConfirmation());
        board.Children.Add(BuildNewTaskCard());

        ColumnsHost = new ItemsControl
        {
            Name = "ColumnsHost",
            ItemsPanel = new FuncTemplate<Panel?>(BuildColumnsPanel),
            ItemTemplate = new FuncDataTemplate<AgentTaskColumn>((_, _) => BuildColumnCard()),
        };
        nameScope.Register("ColumnsHost", ColumnsHost);
        BindTo(ColumnsHost, ItemsControl.ItemsSourceProperty, "Columns");
        // Added last and without a dock, so the DockPanel's default last-child fill gives the
        // columns all space left under the top-docked parts.
        board.Children.Add(ColumnsHost);

        return board;
    }

    /// <summary>
    /// One row of settings. The grid has eleven columns; column 7 is the only star column and holds
    /// nothing, so it pushes the folder button, the separator and the ignore-folder checkbox to the right
    /// edge.
    /// </summary>
    private Control BuildSettingsStrip()
    {
        // Laid out as a row of eleven cells; the autostart switch has no Grid.SetColumn call and
        // so lands in column 0.
        var strip = new FrameBorder
        {
            Classes = { "settingsstrip" },
            Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(strip, Dock.Top);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,*,Auto,Auto,Auto"),
            ColumnSpacing = 10,
        };
        strip.Child = grid;

        // Autostart toggle and its caption.
        var autostart = new ToggleSwitch
        {
            OnContent = "",
            OffContent = "",
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0,
        };
        BindTo(autostart, ToggleSwitch.IsCheckedProperty, "AutoAssign");
        BindTo(autostart, ToolTip.TipProperty, "Strings[AutostartTip]");
        grid.Children.Add(autostart);

        var autostartCaption = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(autostartCaption, 1);
        BindTo(autostartCaption, TextBlock.TextProperty, "Strings[Autostart]");
        grid.Children.Add(autostartCaption);

        var separator = new Border { Classes = { "vsep" } };
        Grid.SetColumn(separator, 2);
        grid.Children.Add(separator);

        // Reviewer picker.
        var autoProfileLabel = new TextBlock
        {
            Classes = { "dim" },
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(autoProfileLabel, 3);
        BindTo(autoProfileLabel, TextBlock.TextProperty, "Strings[Reviewer]");
        grid.Children.Add(autoProfileLabel);

        var autoProfiles = new ComboBox
        {
            MinWidth = 160,
            VerticalAlignment = VerticalAlignment.Center,
            ItemTemplate = new FuncDataTemplate<AgentProfile>((_, _) => BuildProfileTile()),
        };
        Grid.SetColumn(autoProfiles, 4);
        BindTo(autoProfiles, ItemsControl.ItemsSourceProperty, "Executors");
        // SelectedItem is two-way by default, so choosing an entry writes AutoProfile back, and a
        // value from the view model preselects the matching item.
        BindTo(autoProfiles, ComboBox.SelectedItemProperty, "AutoProfile");
        grid.Children.Add(autoProfiles);

        var autoProfileHint = new TextBlock
        {
            Classes = { "dim" },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(autoProfileHint, 5);
        BindTo(autoProfileHint, TextBlock.TextProperty, "Strings[ReviewerHint]");
        grid.Children.Add(autoProfileHint);

        // Session count stepper.
        var decrease = new Button { Classes = { "ghost", "icon" } };
        BindTo(decrease, Button.CommandProperty, "FewerSessionsCommand");
        var minusIcon = new Path { Classes = { "icon" } };
        BindResource(minusIcon, Path.DataProperty, "Icon.Minus");
        decrease.Content = minusIcon;

        var maxSessions = new TextBlock
        {
            MinWidth = 22,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
        };
        // The count is only displayed here; it changes only through the two commands, whose
        // CanExecute can disable each button at its limit.
        BindTo(maxSessions, TextBlock.TextProperty, "MaxSessions");

        var increase = new Button { Classes = { "ghost", "icon" } };
        BindTo(increase, Button.CommandProperty, "MoreSessionsCommand");
        var plusIcon = new Path { Classes = { "icon" } };
        BindResource(plusIcon, Path.DataProperty, "Icon.Plus");
        increase.Content = plusIcon;

        var stepper = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { decrease, maxSessions, increase },
        };
        Grid.SetColumn(stepper, 6);
        grid.Children.Add(stepper);

        // Tasks folder button showing the current path.
        var openFolder = new Button
        {
            Classes = { "ghost" },
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(openFolder, 8);
        BindTo(openFolder, Button.CommandProperty, "OpenFolderEditorCommand");
        BindTo(openFolder, ToolTip.TipProperty, "Strings[OpenTasksFolderTip]");
        var folderIcon = new Path { Classes = { "icon" }, Width = 13, Height = 13 };
        BindResource(folderIcon, Path.DataProperty, "Icon.Folder");
        var pathLabel = new TextBlock
        {
            Classes = { "mono" },
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Shows FolderText, the current path, while the editor below edits MoveFolderText, so a
        // half-typed path does not change this label until the view model updates it.
        BindTo(pathLabel, TextBlock.TextProperty, "FolderText");
        openFolder.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { folderIcon, pathLabel },
        };
        grid.Children.Add(openFolder);

        var separator2 = new Border { Classes = { "vsep" } };
        Grid.SetColumn(separator2, 9);
        grid.Children.Add(separator2);

        var ignoreFolder = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(ignoreFolder, 10);
        // Bound to IsIgnored, not to the IgnoreFolder property the setup card uses, so the two
        // checkboxes can hold different values.
        BindTo(ignoreFolder, CheckBox.IsCheckedProperty, "IsIgnored");
        BindTo(ignoreFolder, ContentControl.ContentProperty, "Strings[IgnoreFolder]");
        BindTo(ignoreFolder, ToolTip.TipProperty, "Strings[ShowHintsTip]");
        grid.Children.Add(ignoreFolder);

        return strip;
    }

    /// <summary>
    /// Inline editor for the tasks folder, shown while IsFolderEditorOpen is true; Browse fills
    /// MoveFolderText, and Save or Cancel go through the view model.
    /// </summary>
    private Control BuildPathEditor()
    {
        var card = new FrameBorder
        {
            Classes = { "panelcard" },
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(14, 12, 14, 12),
        };
        DockPanel.SetDock(card, Dock.Top);
        // Docked on top after the toolbar, so when IsFolderEditorOpen turns true it pushes the
        // columns down instead of covering them.
        BindTo(card, Visual.IsVisibleProperty, "IsFolderEditorOpen");

        var body = new StackPanel { Spacing = 10 };
        card.Child = body;

        var heading = new TextBlock { FontWeight = FontWeight.SemiBold };
        BindTo(heading, TextBlock.TextProperty, "Strings[TasksFolder]");
        body.Children.Add(heading);

        var pathRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        var pathBox = new TextBox { Classes = { "mono" }, PlaceholderText = "docs/tasks" };
        // Typing and Browse both write MoveFolderText; nothing is applied until ApplyFolderCommand
        // runs.
        BindTo(pathBox, TextBox.TextProperty, "MoveFolderText");
        pathRow.Children.Add(pathBox);

        var browse = new Button { Classes = { "outline" } };
        Grid.SetColumn(browse, 1);
        BindTo(browse, ContentControl.ContentProperty, "Strings[Browse]");
        // A click handler rather than a command, because the picker needs this control's TopLevel,
        // which only the view can supply.
        browse.Click += OnBrowseFolderAsync;
        pathRow.Children.Add(browse);
        body.Children.Add(pathRow);

        var moveFiles = new CheckBox();
        // Two-way by default, so the choice is already in MoveFiles when Save runs
        // ApplyFolderCommand.
        BindTo(moveFiles, CheckBox.IsCheckedProperty, "MoveFiles");
        BindTo(moveFiles, ContentControl.ContentProperty, "Strings[MoveFiles]");
        body.Children.Add(moveFiles);

        var save = new Button { Classes = { "primary" } };
        BindTo(save, Button.CommandProperty, "ApplyFolderCommand");
        BindTo(save, ContentControl.ContentProperty, "Strings[Save]");

        var cancel = new Button { Classes = { "ghost" } };
        BindTo(cancel, Button.CommandProperty, "CancelFolderEditorCommand");
        BindTo(cancel, ContentControl.ContentProperty, "Strings[Cancel]");

        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { save, cancel },
        });

        return card;
    }

    /// <summary>
    /// Confirmation shown before the tasks folder stops being tracked, with forget, delete and
    /// dismiss actions. The dismiss button reuses the Cancel text.
    /// </summary>
    private Control BuildRemoveTrackingConfirmation()
    {
        var warning = new Border
        {
            Classes = { "warnbox" },
            Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(warning, Dock.Top);
        // Shown only while IsRemoveConfirmOpen is true; the three buttons only run commands and
        // close nothing themselves.
        BindTo(warning, Visual.IsVisibleProperty, "IsRemoveConfirmOpen");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            ColumnSpacing = 8,
        };
        warning.Child = grid;

        var message = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        BindTo(message, TextBlock.TextProperty, "Strings[RemoveTrackingConfirm]");
        grid.Children.Add(message);

        var forget = new Button { Classes = { "outline" } };
        Grid.SetColumn(forget, 1);
        BindTo(forget, Button.CommandProperty, "ForgetTrackingCommand");
        BindTo(forget, ContentControl.ContentProperty, "Strings[ForgetTracking]");
        grid.Children.Add(forget);

        var delete = new Button { Classes = { "outline", "danger" } };
        Grid.SetColumn(delete, 2);
        BindTo(delete, Button.CommandProperty, "DeleteTrackingCommand");
        BindTo(delete, ContentControl.ContentProperty, "Strings[DeleteTracking]");
        grid.Children.Add(delete);

        var dismiss = new Button { Classes = { "ghost" } };
        Grid.SetColumn(dismiss, 3);
        BindTo(dismiss, Button.CommandProperty, "CancelRemoveTrackingCommand");
        BindTo(dismiss, ContentControl.ContentProperty, "Strings[Cancel]");
        grid.Children.Add(dismiss);

        return warning;
    }

    /// <summary>
    /// New-task form shown while IsComposerOpen is true; the title and body are bound to the view
    /// model until it is created or cancelled.
    /// </summary>
    private Control BuildNewTaskCard()
    {
        var card = new FrameBorder
        {
            Classes = { "panelcard" },
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(14, 14, 14, 14),
        };
        DockPanel.SetDock(card, Dock.Top);
        BindTo(card, Visual.IsVisibleProperty, "IsComposerOpen");

        var body = new StackPanel { Spacing = 8 };
        card.Child = body;

        var titleBox = new TextBox { FontWeight = FontWeight.SemiBold };
        // TextBox.Text is two-way by default, so NewTitle holds every keystroke and CreateCommand
        // can read it directly.
        BindTo(titleBox, TextBox.TextProperty, "NewTitle");
        BindTo(titleBox, TextBox.PlaceholderTextProperty, "Strings[NewTaskTitlePlaceholder]");
        body.Children.Add(titleBox);

        var bodyBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 90,
            MaxHeight = 220,
        };
        BindTo(bodyBox, TextBox.TextProperty, "NewDescription");
        BindTo(bodyBox, TextBox.PlaceholderTextProperty, "Strings[NewTaskBodyPlaceholder]");
        BindResource(bodyBox, TextBox.FontFamilyProperty, "Font.Mono");
        body.Children.Add(bodyBox);

        var create = new Button { Classes = { "primary" } };
        // As with setup, the command's CanExecute decides whether Create is enabled.
        BindTo(create, Button.CommandProperty, "CreateCommand");
        BindTo(create, ContentControl.ContentProperty, "Strings[CreateTask]");

        var cancel = new Button { Classes = { "ghost" } };
        BindTo(cancel, Button.CommandProperty, "CancelComposerCommand");
        BindTo(cancel, ContentControl.ContentProperty, "Strings[Cancel]");

        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { create, cancel },
        });

        return card;
    }

    /// <summary>
    /// A Binding with only a path reads from the target's DataContext and takes the property's
    /// default mode, which is two-way for text, checked state and selected item.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new Binding(path));

    /// <summary>
    /// Returns null when there is no Application, when the key is missing for the current theme
    /// variant, or when the resource is not a Geometry, because the `as` cast turns other types
    /// into null.
    /// </summary>
    private static Geometry? FindGeometry(string key) =>
        Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value)
            ? value as Geometry
            : null;

    /// <summary>
    /// An async void event handler: an exception thrown after an await is not caught here.
    /// </summary>
    private async void OnBrowseFolderAsync(object? sender, RoutedEventArgs e)
    {
        // When the module's file browser is available, it alone is used and the method returns
        // whatever it yields, so the platform picker below is never opened as well.
        if (FileBrowserCapability.IsAvailable)
        {
            // GetTopLevel returns null for a control not in a window; the browser is passed that
            // null as is.
            if (await FileBrowserCapability.BrowseFolderAsync(TopLevel.GetTopLevel(this))
                is { } path)
            {
                // A null result means the browse was cancelled, and the folder field is left unchanged.
                Vm?.PickFolder(path);
            }

            return;
        }

        // No file browser: fall back to the platform folder picker.
        var top = TopLevel.GetTopLevel(this);
        // A null TopLevel, a missing StorageProvider or a provider that cannot pick folders all
        // end here with the path field unchanged.
        if (top?.StorageProvider is not { } storage ||
            !storage.CanPickFolder)
        {
            // No folder picker backend (CI / headless): leave the path field
            // for the user to type manually.
            return;
        }

        // AllowMultiple false limits the dialog to one folder, so only folders[0] is ever read.
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Pick a tasks folder",
            AllowMultiple = false,
        });
        // An empty list means the dialog was cancelled, and the folder field is left as it was.
        if (folders.Count > 0)
        {
            // LocalPath turns the picker's URI into a file-system path for the folder field.
            Vm?.PickFolder(folders[0].Path.LocalPath);
        }
    }
}
