/*
 * Code-behind for a commit history list that sizes the graph column against the available row
 * width, pages in more commits as the user scrolls near the end, and copies the selected commit's
 * hash or message to the clipboard. List size changes and graph column width changes both run
 * UpdateCompact, which writes AvailableWidth back to the view model and toggles a "compact" class.
 * Scroll events and each finished load both run LoadMoreIfNearEnd, so loading repeats while the
 * viewport stays near the bottom.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Graft.Gui.ViewModels;

namespace Graft.Gui.Views;

public partial class HistoryView : UserControl
{
    /// <summary>
    /// Pixels from the bottom of the scroll extent at which the next page is requested.
    /// </summary>
    private const double LoadAhead = 600;
    private const double MessageRoom = 420;
    private const double MetaColumns = 208;
    private const double RowMargins = 60;
    private const double LeastMessageRoom = 180;
    private ScrollViewer? _scroll;

    public HistoryView()
    {
        InitializeComponent();
        CommitList.SizeChanged += (_, _) => UpdateCompact();
        CommitList.TemplateApplied += (_, _) =>
        {
            // The ScrollViewer exists only once the template is applied, so it is looked up here.
            _scroll = CommitList.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
            if (_scroll != null) _scroll.ScrollChanged += (_, _) => LoadMoreIfNearEnd();
        };
        DataContextChanged += (_, _) =>
        {
            var vm = ViewModel;
            if (vm == null) return;
            vm.GraphMetrics.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "ColumnWidth") UpdateCompact();
            };
            UpdateCompact();
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(HistoryViewModel.IsLoading) && !vm.IsLoading)
                    Dispatcher.UIThread.Post(LoadMoreIfNearEnd, DispatcherPriority.Background);
            };
        };
    }

    private HistoryViewModel? ViewModel => DataContext as HistoryViewModel;

    private void UpdateCompact()
    {
        var vm = ViewModel;
        if (vm == null || CommitList.Bounds.Width <= 0) return;
        var rowWidth = CommitList.Bounds.Width - RowMargins;
        // Example: list width 800 gives row width 740 and available width 560; the result never
        // drops below 66.
        vm.GraphMetrics.AvailableWidth = Math.Max(66, rowWidth - LeastMessageRoom);
        var graphWidth = vm.GraphMetrics.IsGraphVisible ? vm.GraphMetrics.ColumnWidth : 0;
        // Example: row width 740 with a 120-wide visible graph gives 740 < 120 + 420 + 208 = 748,
        // so compact is set.
        Columns.Classes.Set("compact", rowWidth < graphWidth + MessageRoom + MetaColumns);
    }

    private void OnGraphEdgeDragged(object? sender, VectorEventArgs e) =>
        ViewModel?.GraphMetrics.Resize(ViewModel.GraphMetrics.ColumnWidth + e.Vector.X);

    private void OnGraphEdgeReset(object? sender, TappedEventArgs e) =>
        ViewModel?.GraphMetrics.ResetWidth();

    private void LoadMoreIfNearEnd()
    {
        if (_scroll == null) return;
        var vm = ViewModel;
        if (vm is not { HasMore: true, IsLoading: false }) return;
        // Example: offset 1000 and viewport 500 reach 1500, at least 2000 - 600, so a load starts.
        if (_scroll.Offset.Y + _scroll.Viewport.Height >= _scroll.Extent.Height - LoadAhead)
            vm.LoadMoreCommand.Execute(null);
    }

    private void OnCopyHash(object sender, RoutedEventArgs e) =>
        _ = CopyAsync(ViewModel?.SelectedCommit?.Commit.Hash);

    private void OnCopyMessage(object sender, RoutedEventArgs e) =>
        _ = CopyAsync(ViewModel?.SelectedCommit?.Message);

    /// <summary>
    /// Does nothing when there is no selected commit or no clipboard.
    /// </summary>
    private async Task CopyAsync(string? text)
    {
        if (text == null) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null) await clipboard.SetTextAsync(text);
    }
}
