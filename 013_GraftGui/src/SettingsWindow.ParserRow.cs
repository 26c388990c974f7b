/*
 * Builds, in code, one row of the settings window's parser list and keeps icon-button tooltips
 * matched to their accessible names. BuildParserRow sets no DataContext, so its bindings to Name,
 * Version, Id, Status, IsEnabled, RemoveCommand and the Has* flags resolve against whatever data
 * context the row inherits from where it is placed. Texts taken from string keys go through
 * BindLocalized. HookTooltips only walks the visual tree that exists when it runs, so icon buttons
 * added later get no tooltip handling.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Graft.Core.Model;
using Graft.Gui.Controls;
using Graft.Gui.Localization;

namespace Graft.Gui;

/// <summary>Settings dialog.</summary>
public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Keep the IconButton tooltip content in sync with its accessible name.
    /// Uses direct PropertyChanged subscription.
    /// </summary>
    private void HookTooltips()
    {
        // Only IconButtons already in the visual tree at this moment are found, so this has to run
        // after the window's content is built and attached.
        foreach (var button in this.GetVisualDescendants().OfType<IconButton>())
        {
            // The handler reads the button from sender rather than the loop variable and ignores
            // every property change except the accessible name.
            void SyncTipWithName(object? sender, AvaloniaPropertyChangedEventArgs e)
            {
                if (e.Property == AutomationProperties.NameProperty
                    && sender is IconButton source)
                    ToolTip.SetTip(source, AutomationProperties.GetName(source));
            }
            button.PropertyChanged += SyncTipWithName;

            // Seeds the tooltip right away, because the handler only fires on later changes; a
            // null name leaves the tip unset.
            if (AutomationProperties.GetName(button) is { } name)
                ToolTip.SetTip(button, name);
        }
    }

    /// <summary>One row of the parser list: details on the left, enable switch and remove button on the right.</summary>
    private Border BuildParserRow()
    {
        var row = new Border();
        row.Classes.Add("parserrow");

        // The details take all the width left over, while the switch in column 1 and the remove
        // button in column 2 take only their natural width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        row.Child = grid;

        var details = new StackPanel { Spacing = 2 };
        grid.Children.Add(details);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        details.Children.Add(header);

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(title);

        var version = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        version.Classes.Add("faint");
        version.Bind(TextBlock.TextProperty, new Binding("Version"));
        header.Children.Add(version);

        var id = new TextBlock { FontSize = 12 };
        id.Classes.Add("dim");
        // A resource observable is used rather than a one-time lookup, so the font follows later
        // changes to the Font.Mono resource.
        id.Bind(TextBlock.FontFamilyProperty, id.GetResourceObservable("Font.Mono"));
        id.Bind(TextBlock.TextProperty, new Binding("Id"));
        details.Children.Add(id);

        var description = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        description.Classes.Add("faint");
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        // Optional lines are hidden through their Has* flag, so an empty value takes no room in
        // the stack.
        description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
        details.Children.Add(description);

        var status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        status.Classes.Add("dim");
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
        details.Children.Add(status);

        // Prefix ellipsis trims the start of a long path so its end stays readable, and the
        // tooltip bound below shows the full path.
        var path = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.PrefixCharacterEllipsis };
        path.Classes.Add("faint");
        path.Bind(TextBlock.FontFamilyProperty, path.GetResourceObservable("Font.Mono"));
        path.Bind(TextBlock.TextProperty, new Binding("Path"));
        path.Bind(ToolTip.TipProperty, new Binding("Path"));
        path.Bind(Visual.IsVisibleProperty, new Binding("HasPath"));
        details.Children.Add(path);

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        error.Classes.Add("hint");
        error.Classes.Add("bad");
        error.Bind(TextBlock.TextProperty, new Binding("Error"));
        error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        details.Children.Add(error);

        var restartNote = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        restartNote.Classes.Add("faint");
        BindLocalized(restartNote, TextBlock.TextProperty, "Modules.RestartNote");
        restartNote.Bind(Visual.IsVisibleProperty, new Binding("NeedsRestart"));
        details.Children.Add(restartNote);

        // Empty On and Off content keeps the switch from drawing state text next to itself; its
        // meaning comes from the tooltip and accessible name.
        var enabled = new ToggleSwitch
        {
            VerticalAlignment = VerticalAlignment.Center,
            OnContent = "",
            OffContent = "",
        };
        Grid.SetColumn(enabled, 1);
        enabled.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled"));
        BindLocalized(enabled, ToolTip.TipProperty, "Modules.EnabledTip");
        BindLocalized(enabled, AutomationProperties.NameProperty, "Modules.EnabledTip");
        grid.Children.Add(enabled);

        var remove = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
        };
        Grid.SetColumn(remove, 2);
        remove.Classes.Add("ghost");
        remove.Classes.Add("icon");
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        remove.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
        BindLocalized(remove, ToolTip.TipProperty, "Modules.Remove");
        BindLocalized(remove, AutomationProperties.NameProperty, "Modules.Remove");

        // The icon resource is looked up once at build time; if it is missing or is not a
        // Geometry, Data stays null and the button shows no glyph.
        var trashIcon = new Path();
        trashIcon.Classes.Add("icon");
        if (this.TryFindResource("Icon.Trash", out var trash))
            trashIcon.Data = trash as Geometry;
        remove.Content = trashIcon;
        grid.Children.Add(remove);

        return row;
    }

    private static void BindLocalized(Control target, AvaloniaProperty property, string key)
    {
        // ProvideValue is called with no service provider, and its result decides the path: a
        // BindingBase is bound so it can keep updating, and anything else is stored once as a
        // fixed value.
        switch (new T(key).ProvideValue(null!))
        {
            case BindingBase binding:
                target.Bind(property, binding);
                break;
            case var value:
                target.SetValue(property, value);
                break;
        }
    }
}
