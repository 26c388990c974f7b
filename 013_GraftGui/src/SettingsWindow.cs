/*
 * Builds in code, not markup, the visual row shown for each module entry in the settings window.
 * The row is a bordered three-column grid holding stacked detail text, an enable switch and a
 * remove button. Every text, visibility and command value is bound by property name to the data
 * context the row receives later, so the row holds no module data itself. Localized strings and
 * the trash icon geometry are resolved through the service provider passed in, which SetLocalized
 * uses for each localized text.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Graft.Sdk.Ui;

namespace Graft.Gui;

public sealed partial class SettingsWindow : Window
{
    private partial class RowBuilders
    {
        /// <summary>
        /// The provider must be able to serve both the localization markup extension and the
        /// Icon.Trash static resource. The returned object is the Border with the whole control
        /// tree already attached.
        /// </summary>
        public static object BuildModuleRow(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("parserrow");

            // The star column gives the details all the remaining width, and the two Auto columns
            // size to the switch and the button. The details panel sets no column, so it falls
            // into column 0.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            row.Child = grid;

            var details = new StackPanel { Spacing = 2 };
            grid.Children.Add(details);

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            details.Children.Add(header);

            var name = new TextBlock { FontWeight = FontWeight.SemiBold };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            header.Children.Add(name);

            var version = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            version.Classes.Add("faint");
            version.Bind(TextBlock.TextProperty, new Binding("Version"));
            header.Children.Add(version);

            var configPath = new TextBlock { FontSize = 12 };
            configPath.Classes.Add("dim");
            // Binding to the resource observable, rather than setting the font once, lets the font
            // follow Font.Mono as it is found in the control's resource tree or later changes.
            configPath.Bind(TextBlock.FontFamilyProperty, configPath.GetResourceObservable("Font.Mono"));
            configPath.Bind(TextBlock.TextProperty, new Binding("ConfigPath"));
            details.Children.Add(configPath);

            var summary = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            summary.Classes.Add("faint");
            summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
            // Visibility comes from a separate boolean on the data context, so hiding an empty
            // summary depends on HasSummary agreeing with Summary.
            summary.Bind(Visual.IsVisibleProperty, new Binding("HasSummary"));
            details.Children.Add(summary);

            var description = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            description.Classes.Add("dim");
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
            details.Children.Add(description);

            // Prefix trimming cuts the start of a long path so its file-name end stays visible.
            // The tooltip below carries the full path.
            var assemblyPath = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.PrefixCharacterEllipsis };
            assemblyPath.Classes.Add("faint");
            assemblyPath.Bind(TextBlock.FontFamilyProperty, assemblyPath.GetResourceObservable("Font.Mono"));
            assemblyPath.Bind(TextBlock.TextProperty, new Binding("AssemblyPath"));
            assemblyPath.Bind(ToolTip.TipProperty, new Binding("AssemblyPath"));
            assemblyPath.Bind(Visual.IsVisibleProperty, new Binding("HasAssemblyPath"));
            details.Children.Add(assemblyPath);

            var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
            error.Classes.Add("hint");
            error.Classes.Add("bad");
            error.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
            error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
            details.Children.Add(error);

            var restartNote = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            restartNote.Classes.Add("faint");
            // The note's text is the same localized string for every row, and only its visibility
            // varies per module.
            SetLocalized(restartNote, TextBlock.TextProperty, "Modules.RestartNote", serviceProvider);
            restartNote.Bind(Visual.IsVisibleProperty, new Binding("HasConfigPathAndAssembly"));
            details.Children.Add(restartNote);

            // Empty On and Off content hides the switch's built-in labels, so the tooltip and
            // automation name carry its meaning.
            var enabledSwitch = new ToggleSwitch
            {
                VerticalAlignment = VerticalAlignment.Center,
                OnContent = "",
                OffContent = ""
            };
            Grid.SetColumn(enabledSwitch, 1);
            enabledSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled"));
            SetLocalized(enabledSwitch, ToolTip.TipProperty, "Modules.EnabledTip", serviceProvider);
            SetLocalized(enabledSwitch, AutomationProperties.NameProperty, "Modules.EnabledTip", serviceProvider);
            grid.Children.Add(enabledSwitch);

            var removeButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(removeButton, 2);
            removeButton.Classes.Add("ghost");
            removeButton.Classes.Add("icon");
            removeButton.Bind(Button.CommandProperty, new Binding("Remove"));
            // The button appears only for rows with an assembly path, using the same flag as the
            // path line above.
            removeButton.Bind(Visual.IsVisibleProperty, new Binding("HasAssemblyPath"));
            SetLocalized(removeButton, ToolTip.TipProperty, "Modules.Remove", serviceProvider);
            SetLocalized(removeButton, AutomationProperties.NameProperty, "Modules.Remove", serviceProvider);
            grid.Children.Add(removeButton);

            var trashIcon = new Avalonia.Controls.Shapes.Path();
            trashIcon.Classes.Add("icon");
            // The as cast leaves Data null if the resource is missing or is not a Geometry, so the
            // button then shows no icon.
            trashIcon.Data = new StaticResourceExtension("Icon.Trash").ProvideValue(serviceProvider) as Geometry;
            removeButton.Content = trashIcon;

            return row;
        }

        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            var value = new Localization.T(key).ProvideValue(serviceProvider);
            // The extension may hand back a binding, which is attached so the text can update, or
            // a plain value, which is set once.
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
