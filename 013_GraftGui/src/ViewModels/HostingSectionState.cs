/*
 * Turns a hosting connection's status into the localized explanation line and decides whether the
 * add-account card is shown.
 */
using Graft.Application.Hosting;
using Graft.Gui.Localization;

namespace Graft.Gui.ViewModels;

/// <summary>
/// Turns a <see cref="HostingConnection"/> into the words for the section's
/// explanation line.
/// </summary>
public static class HostingSectionState
{
    public static string? Explain(HostingConnection connection)
    {
        // Ready gives null, so there is no explanation line. The two account cases name the
        // remote's host, or "?" when there is no remote. Any other status, Failed included, uses
        // the connection's own message before the generic failed text.
        return connection.Status switch
        {
            HostingConnectionStatus.Ready => null,
            HostingConnectionStatus.NoRemote => Localizer.Current["Hosting.NoRemote"],
            HostingConnectionStatus.UnsupportedRemote => Localizer.Current["Hosting.UnsupportedRemote"],
            HostingConnectionStatus.NoAccount => Localizer.Current.Format(
                "Hosting.NoAccount",
                connection.Remote?.Host ?? "?"),
            HostingConnectionStatus.ChooseAccount => Localizer.Current.Format(
                "Hosting.ChooseAccount",
                connection.Remote?.Host ?? "?"),
            _ => connection.Message ?? Localizer.Current["Hosting.Failed"],
        };
    }

    /// <summary>Whether the section shows the add-account card.</summary>
    public static bool NeedsAccount(HostingConnection connection) =>
        connection.Status is HostingConnectionStatus.NoAccount
            or HostingConnectionStatus.ChooseAccount
            or HostingConnectionStatus.Failed;
}
