/*
 * Builds in code the visual tree for one branch chip: a bordered row with a visibility toggle
 * button, a select button, and a context menu of branch commands. Classes, commands, icon
 * visibility and labels are all bound by path to the data context, so the same tree works for any
 * branch item it is given. Localized text and icon geometry come from markup extensions resolved
 * against the passed service provider. SetOrBind then applies each result, whether it is a binding
 * or a plain value.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Graft.Gui;

public sealed partial class MainWindow : Window
{
    private static Control BuildBranchChip(IServiceProvider services)
    {
        var chip = new Border();
        chip.Classes.Add("branchchip");
        // The "sel" class follows IsSelected, while "hidden" uses the "!" negation, so it is added
        // when IsShown is false.
        chip.BindClass("sel", new Binding("IsSelected"), null);
        chip.BindClass("hidden", new Binding("!IsShown"), null);

        var menu = new ContextMenu();
        chip.ContextMenu = menu;
        menu.Items.Add(CreateChipMenuItem(services, "Branches.Switch", "SwitchCommand"));
        menu.Items.Add(CreateChipMenuItem(services, "Branches.NewBranchHere", "NewBranchHereCommand"));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateChipMenuItem(services, "Branches.OnlyThis", "OnlyThisCommand"));

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        chip.Child = row;

        var toggleButton = new Button();
        row.Children.Add(toggleButton);
        toggleButton.Classes.Add("chipbtn");
        toggleButton.Classes.Add("icon");
        toggleButton.Bind(Button.CommandProperty, new Binding("ToggleVisibilityCommand"));
        // The tooltip and the automation name use the same key but call ProvideValue separately,
        // so each gets its own result.
        SetOrBind(toggleButton, ToolTip.TipProperty, new Localization.T("Branches.ShowInGraph").ProvideValue(services));
        SetOrBind(toggleButton, AutomationProperties.NameProperty, new Localization.T("Branches.ShowInGraph").ProvideValue(services));

        var toggleContent = new Panel();
        toggleButton.Content = toggleContent;

        var iconPanel = new Panel();
        toggleContent.Children.Add(iconPanel);
        iconPanel.Classes.Add("cliless");
        // Both icons share one panel; their visibility paths are IsShown and its negation, so
        // exactly one is visible for any boolean value.
        iconPanel.Children.Add(CreateChipIcon(services, "Icon.Eye", "IsShown"));
        iconPanel.Children.Add(CreateChipIcon(services, "Icon.EyeOff", "!IsShown"));

        var mark = new TextBlock();
        toggleContent.Children.Add(mark);
        mark.Classes.Add("clionly");
        mark.Classes.Add("chipmark");
        mark.FontSize = 12;
        mark.VerticalAlignment = VerticalAlignment.Center;

        var selectButton = new Button();
        row.Children.Add(selectButton);
        selectButton.Classes.Add("chipbtn");
        selectButton.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        // The asymmetric padding (2 left, 14 right) keeps the label close to the toggle button and
        // leaves space at the chip's right edge.
        selectButton.Padding = new Thickness(2, 0, 14, 0);
        SetOrBind(selectButton, ToolTip.TipProperty, new Localization.T("History.ChipTip").ProvideValue(services));
        // The automation name is bound to the branch Name rather than the localized tooltip, so
        // each chip is announced by its own name.
        selectButton.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        selectButton.Content = label;

        var lane = new Rectangle();
        label.Children.Add(lane);
        lane.Classes.Add("round");
        lane.Width = 8;
        lane.Height = 8;
        lane.VerticalAlignment = VerticalAlignment.Center;
        // The converter turns the integer LaneIndex into the fill brush of the 8×8 round marker.
        lane.Bind(Shape.FillProperty, new Binding("LaneIndex") { Converter = Graft.Gui.Controls.LaneBrushConverter.Instance });

        var name = new TextBlock();
        label.Children.Add(name);
        name.FontSize = 12;
        name.VerticalAlignment = VerticalAlignment.Center;
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        return chip;
    }

    /// <summary>
    /// The header text is localized, while the command is resolved from commandPath against the
    /// data context.
    /// </summary>
    private static MenuItem CreateChipMenuItem(IServiceProvider services, string headerKey, string commandPath)
    {
        var item = new MenuItem();
        SetOrBind(item, MenuItem.HeaderProperty, new Localization.T(headerKey).ProvideValue(services));
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        return item;
    }

    private static Path CreateChipIcon(IServiceProvider services, string resourceKey, string visibilityPath)
    {
        var icon = new Path();
        icon.Classes.Add("icon");
        icon.Width = 13;
        icon.Height = 13;
        // The resource is looked up by resourceKey through the service provider instead of being
        // referenced directly.
        SetOrBind(icon, Path.DataProperty, new StaticResourceExtension(resourceKey).ProvideValue(services));
        icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return icon;
    }

    /// <summary>
    /// ProvideValue may return either a BindingBase or a direct value; bindings are attached with
    /// Bind, and anything else, including null, is assigned with SetValue.
    /// </summary>
    private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
