using Avalonia.Controls;
using Avalonia.Platform;
using Graft.Gui.Localization;

namespace Graft.Gui.Services;

/// <summary>
/// The notification-area entry that keeps a window closed to the tray reachable: a click or
/// "Open" brings the main window back, "Exit" ends the program.
/// </summary>
public static class TrayPresence
{
    private static readonly Uri IconUri = new("avares://graft-gui/Assets/graft.ico");

    /// <summary>Adds the tray entry for <paramref name="main"/> to <paramref name="application"/>.</summary>
    public static void Attach(Avalonia.Application application, MainWindow main)
    {
        ArgumentNullException.ThrowIfNull(application);
        ArgumentNullException.ThrowIfNull(main);

        var open = new NativeMenuItem(Localizer.Current["Tray.Open"]);
        open.Click += (_, _) => main.Restore();
        var exit = new NativeMenuItem(Localizer.Current["Tray.Exit"]);
        exit.Click += (_, _) => main.Exit();

        var tray = new TrayIcon
        {
            ToolTipText = "Graft",
            Menu = new NativeMenu { Items = { open, new NativeMenuItemSeparator(), exit } },
        };
        if (AssetLoader.Exists(IconUri))
        {
            using var icon = AssetLoader.Open(IconUri);
            tray.Icon = new WindowIcon(icon);
        }
        tray.Clicked += (_, _) => main.Restore();

        TrayIcon.SetIcons(application, [tray]);
        // The entry goes with the window: once the main window is gone nothing is left to restore.
        main.Closed += (_, _) => tray.Dispose();
    }
}
