/*
 * Builds, in code, the controls that show one executor option and one status entry in an agent
 * task window, each bound to the item in its data context. A small helper reduces a pull request
 * status to a single outcome key string.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Graft.Core.Git;
using Graft.Sdk;
using Graft.Sdk.Ui;

namespace Graft.Modules.Agents.Tasks;

public partial class AgentTaskWindow : Window
{
    private Control BuildExecutorOption()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 6, 8, 6)
        };
        button.Classes.Add("ghost");
        // A Binding with no path puts the whole data context item into Tag, so the button carries
        // the item it shows.
        button.Bind(Control.TagProperty, new Binding());
        // Runs the handler for Click events raised directly on the button and for those bubbling
        // up to it.
        button.AddHandler(Button.ClickEvent, OnExecutorPicked, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        button.Content = content;

        var tile = new Border();
        content.Children.Add(tile);
        tile.Classes.Add("agenttile");
        tile.Classes.Add("small");
        // The tile's Tag holds the item's Kind, so styles matching on Tag can vary the tile by
        // kind.
        tile.Bind(Control.TagProperty, new Binding("Kind"));

        var monogram = new TextBlock();
        tile.Child = monogram;
        // The Monogram converter derives the tile text from DisplayName.
        monogram.Bind(TextBlock.TextProperty, new Binding("DisplayName") { Converter = AgentsConverters.Monogram });

        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

        return button;
    }

    private static Control BuildStatusEntry()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var dot = new Border();
        panel.Children.Add(dot);
        dot.Classes.Add("statusdot");
        // The dot's color comes from styles that match the bound status key held in Tag.
        dot.Bind(Control.TagProperty, new Binding("Key"));
        dot.VerticalAlignment = VerticalAlignment.Center;

        var label = new TextBlock();
        panel.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Name"));

        return panel;
    }
}

/// <summary>
/// The checks go in a fixed order: null, then merged, then any failed, then any running, then any
/// passed. For example, 1 failed and 3 running gives Failed, 2 passed and 1 running gives Running,
/// and zero of all three gives None.
/// </summary>
internal static class PullRequestChecks
{
    /// <summary>
    /// Coarse outcome key of a pull request's checks: None, Merged, Failed, Running or Passed.
    /// </summary>
    public static string KeyOf(PullRequestStatus? status)
        => status is null
            ? "None"
            : status.Phase == PullRequestPhase.Merged
                ? "Merged"
                : status.ChecksFailed > 0
                    ? "Failed"
                : status.ChecksRunning > 0 ? "Running" : status.ChecksPassed > 0 ? "Passed" : "None";
}
