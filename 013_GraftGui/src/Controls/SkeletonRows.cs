/*
 * Shows placeholder rows while data loads, rebuilding its content each time IsLoading, ItemCount
 * or Kind changes. Rebuild derives ShowsProgress, clears Content when there is nothing to show,
 * and otherwise stacks a thin indeterminate progress bar above ItemCount placeholder rows. Rows
 * are framed cards or flat lines depending on Kind. Their look comes from the "skel" and "card"
 * style classes.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace Graft.Gui.Controls;

/// A stack of shimmering placeholder rows shown while data loads —
/// skeleton loading instead of a bare spinner, so the page keeps its shape.
/// Set IsLoading to toggle; "card" mirrors the look of an expanded run entry.
public class SkeletonRows : UserControl
{
    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<SkeletonRows, bool>(nameof(IsLoading));

    /// <summary>
    /// Defaults to five placeholder rows.
    /// </summary>
    public static readonly StyledProperty<int> ItemCountProperty =
        AvaloniaProperty.Register<SkeletonRows, int>(nameof(ItemCount), 5);

    /// <summary>
    /// Defaults to "card", so rows are framed unless Kind is set to another value.
    /// </summary>
    public static readonly StyledProperty<string?> KindProperty =
        AvaloniaProperty.Register<SkeletonRows, string?>(nameof(Kind), "card");

    public static readonly StyledProperty<double> RowHeightProperty =
        AvaloniaProperty.Register<SkeletonRows, double>(nameof(RowHeight));

    /// <summary>
    /// Read-only direct property that only Rebuild sets; SetAndRaise sends change notifications so
    /// bindings see the new value.
    /// </summary>
    public static readonly DirectProperty<SkeletonRows, bool> ShowsProgressProperty =
        AvaloniaProperty.RegisterDirect<SkeletonRows, bool>(nameof(ShowsProgress), s => s.ShowsProgress);

    bool _showsProgress;

    public bool IsLoading { get => GetValue(IsLoadingProperty); set => SetValue(IsLoadingProperty, value); }
    public int ItemCount { get => GetValue(ItemCountProperty); set => SetValue(ItemCountProperty, value); }

    /// "card" — framed rows like the run-group list; anything else — flat lines.
    public string? Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }

    public double RowHeight { get => GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }

    public bool ShowsProgress { get => _showsProgress; private set => SetAndRaise(ShowsProgressProperty, ref _showsProgress, value); }

    static SkeletonRows()
    {
        // Default values raise no change, so Content stays unset until one of these three
        // properties is assigned.
        IsLoadingProperty.Changed.AddClassHandler<SkeletonRows>((s, _) => s.Rebuild());
        ItemCountProperty.Changed.AddClassHandler<SkeletonRows>((s, _) => s.Rebuild());
        KindProperty.Changed.AddClassHandler<SkeletonRows>((s, _) => s.Rebuild());
    }

    void Rebuild()
    {
        // A zero or negative ItemCount counts as not loading: IsLoading true with ItemCount 0
        // gives false.
        ShowsProgress = IsLoading && ItemCount > 0;
        // Setting Content to null drops the rows from the previous loading pass.
        if (!ShowsProgress) { Content = null; return; }

        var rows = new List<Control> { new ProgressBar { Classes = { "thin" }, IsIndeterminate = true } };
        // The match ignores case, so "Card" also gives framed rows, while null or any other text
        // gives flat rows.
        bool card = string.Equals(Kind, "card", StringComparison.OrdinalIgnoreCase);

        for (int i = 0; i < ItemCount; i++)
        {
            // These bars and lines are built on every pass but only the flat branch uses them.
            var titleBar = new Border { Classes = { "skel" }, Height = 11, Width = 180 };
            var detailBar = new Border { Classes = { "skel" }, Height = 9, Width = 300 };
            var lines = new StackPanel { Spacing = 8, Children = { titleBar, detailBar } };

            if (card)
            {
                // Framed row — mirrors the run-group / commit-list card shape.
                rows.Add(new Border
                {
                    Classes = { "card" },
                    Margin = new Thickness(2, 2),
                    Padding = new Thickness(12, 10),
                    Child = new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new Border { Classes = { "skel" }, Height = 10, Width = 260 },
                            new Border { Classes = { "skel" }, Height = 8, Width = 400 },
                        },
                    },
                });
            }
            else
            {
                // A flat row is a 44 by 44 square beside the two stacked lines built above.
                rows.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    Margin = new Thickness(0, 6),
                    Children =
                    {
                        new Border { Classes = { "skel" }, Width = 44, Height = 44 },
                        lines,
                    },
                });
            }
        }
        // The progress bar comes first, then the rows, so ItemCount 5 gives six children.
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.AddRange(rows);
        Content = panel;
    }
}
