using Avalonia.Controls;
using Avalonia.Input;

namespace Graft.Gui;

public static class WindowChrome
{
    /// <summary>
    /// Attach native <see cref="Window.BeginMoveDrag"/> to pointer presses on the supplied
    /// header controls, plus double-click-to-maximize on the same surfaces.
    /// </summary>
    public static void Attach(Window window, params Control[] dragSurfaces)
    {
        foreach (var surface in dragSurfaces)
        {
            surface.PointerPressed += (_, e) =>
            {
                // Source is the control actually hit, so presses on child controls such as buttons
                // inside a header are ignored and keep their own behavior.
                if (!dragSurfaces.Contains(e.Source as Control)) return;
                if (!e.GetCurrentPoint(window).Properties.IsLeftButtonPressed) return;

                // A window that cannot resize is never toggled; its double-click falls through to
                // a move drag.
                if (e.ClickCount == 2 && window.CanResize)
                {
                    window.WindowState = window.WindowState == WindowState.Maximized
                        ? WindowState.Normal
                        : WindowState.Maximized;
                    return;
                }

                window.BeginMoveDrag(e);
            };
        }
    }
}
