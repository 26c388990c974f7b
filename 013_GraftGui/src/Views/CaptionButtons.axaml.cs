/*
 * Supplies minimize, maximize/restore and close buttons for whichever window hosts the control. On
 * attaching to the visual tree it looks up its top-level Window, subscribes to that window's
 * property changes and keeps the maximize and restore icons matched to WindowState. Detaching
 * unsubscribes and drops the reference. The click handlers act on that window and do nothing while
 * there is none.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Graft.Gui.Views;

public partial class CaptionButtons : UserControl
{
  /// <summary>
  /// Set only while attached under a Window; null otherwise, which turns every handler into a
  /// no-op.
  /// </summary>
  private Window? _window;

  public CaptionButtons()
  {
    InitializeComponent();
  }

  /// <summary>
  /// Defaults to true, so the maximize button stays visible unless a host sets it false.
  /// </summary>
  public static readonly StyledProperty<bool> CanMaximizeProperty =
      AvaloniaProperty.Register<CaptionButtons, bool>(nameof(CanMaximize), true);

  public bool CanMaximize
  {
    get => GetValue(CanMaximizeProperty);
    set => SetValue(CanMaximizeProperty, value);
  }

  protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnAttachedToVisualTree(e);
    _window = TopLevel.GetTopLevel(this) as Window;
    if (_window is not null)
    {
      _window.PropertyChanged += OnWindowPropertyChanged;
      ShowState();
    }
  }

  protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
  {
    if (_window is not null)
    {
      // Unsubscribing stops the window's event from keeping this control alive and calling
      // ShowState after detaching.
      _window.PropertyChanged -= OnWindowPropertyChanged;
    }
    _window = null;
    base.OnDetachedFromVisualTree(e);
  }

  protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);
    if (change.Property == CanMaximizeProperty)
    {
      MaximizeButton.IsVisible = CanMaximize;
    }
  }

  private void OnWindowPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
  {
    if (e.Property == Window.WindowStateProperty)
    {
      ShowState();
    }
  }

  private void ShowState()
  {
    // With no window the comparison is false, so the maximize icon shows.
    var maximized = _window?.WindowState == WindowState.Maximized;
    MaximizeIcon.IsVisible = !maximized;
    RestoreIcon.IsVisible = maximized;
  }

  private void OnMinimize(object? sender, RoutedEventArgs e)
  {
    if (_window is null) return;
    _window.WindowState = WindowState.Minimized;
  }

  private void OnMaximize(object? sender, RoutedEventArgs e)
  {
    if (_window is null) return;
    // Minimized and Normal both go to Maximized; only Maximized returns to Normal.
    _window.WindowState = _window.WindowState == WindowState.Maximized
        ? WindowState.Normal
        : WindowState.Maximized;
  }

  private void OnClose(object? sender, RoutedEventArgs e)
  {
    _window?.Close();
  }
}
