using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>The width of the commit graph, grown to the widest lane row of the browsed history.</summary>
public sealed class CommitGraphMetrics : ViewModelBase
{
    /// <summary>The most lanes either side of the branch's own, the rest is left clipped off.</summary>
    public const int MaxExtent = 64;

    /// <summary>The lanes the column is wide when no width was chosen.</summary>
    public const int DefaultLanes = 13;

    private int _extent;

    // The width the drag handle chose, null when none was.
    private double? _chosenWidth;

    // The highlighted lane color, null for none.
    private int? _highlightColor;
    public int? HighlightColor
    {
        get => _highlightColor;
        set => SetProperty(ref _highlightColor, value);
    }

    // Whether the commit graph column is shown.
    private bool _isGraphVisible = true;
    public bool IsGraphVisible
    {
        get => _isGraphVisible;
        set => SetProperty(ref _isGraphVisible, value);
    }

    public int Extent
    {
        get => _extent;
        private set
        {
            if (SetProperty(ref _extent, value))
            {
                OnPropertyChanged(nameof(LaneCount));
                OnPropertyChanged(nameof(ColumnWidth));
            }
        }
    }

    // The column's width: what the drag handle lets it have, no longer than its rows reach.
    public double ColumnWidth
    {
        get
        {
            var maximum = LaneCount * CommitItem.LaneWidth;
            // Each lane is 22 units wide. The lower bound is one lane, or less when the lanes
            // reach less; example: extent 2 gives 5 lanes and a maximum of 110, so the default of
            // 286 shows as 110.
            return Math.Clamp(Math.Min(_chosenWidth ?? DefaultLanes * CommitItem.LaneWidth, _availableWidth), Math.Min(maximum, CommitItem.LaneWidth), maximum);
        }
    }

    // The most width the graph column may take.
    private double _availableWidth = double.PositiveInfinity;
    public double AvailableWidth
    {
        get => _availableWidth;
        set
        {
            // Only a real change notifies, so repeated layout passes that report the same width
            // raise no event.
            if (_availableWidth != value)
            {
                _availableWidth = value;
                OnPropertyChanged(nameof(ColumnWidth));
            }
        }
    }

    // The width chosen with the drag handle, clamped to what the lanes reach.
    public void Resize(double width)
    {
        var maximum = LaneCount * CommitItem.LaneWidth;
        // The chosen width is clamped against the current lanes and not clamped again later, so
        // ColumnWidth also clamps it when the extent changes.
        _chosenWidth = Math.Clamp(width, CommitItem.LaneWidth, Math.Max(CommitItem.LaneWidth, maximum));
        OnPropertyChanged(nameof(ColumnWidth));
    }

    public void ResetWidth()
    {
        _chosenWidth = null;
        OnPropertyChanged(nameof(ColumnWidth));
    }

    // Derived, never stored or notified — it only changes whenever the extent does.
    public int LaneCount => _extent * 2 + 1;

    // Grows to what the branch's lanes need and never shrinks; Reset starts over.
    public void Fit(int min, int max) => Extent = Math.Clamp(Math.Max(_extent, Math.Max(-min, max)), 0, MaxExtent);

    public void Reset() => Extent = 0;
}
