/*
 * Builds a two-column settings row: a bound label beside a chip-styled border whose bound text
 * uses the Font.Mono resource.
 */
using Graft.Core.Git;
using Graft.Core.Text;
using Graft.Gui.Services;
using Graft.Gui.ViewModels;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Text.Json;
using Avalonia;
using Avalonia.Markup.Xaml;

namespace Graft.Gui;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Builds a settings row: a label on the left and a monospaced value chip on the right.
    /// </summary>
    private static Grid BuildChipRow(BindingBase label, BindingBase chipText)
    {
        // The star column gives the label all spare width, while the Auto column fits the chip to
        // its text.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8),
        };

        var labelText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        labelText.Bind(TextBlock.TextProperty, label);
        row.Children.Add(labelText);

        var chip = new Border();
        row.Children.Add(chip);
        // Without column 1, the chip would overlap the label in column 0.
        Grid.SetColumn(chip, 1);
        chip.Classes.Add("chip");

        var chipValue = new TextBlock();
        chip.Child = chipValue;
        // A resource value that isn't a FontFamily maps to null.
        chipValue.Bind(TextBlock.FontFamilyProperty, chipValue.GetResourceObservable("Font.Mono", v => v as FontFamily));
        chipValue.Bind(TextBlock.TextProperty, chipText);

        return row;
    }
}
