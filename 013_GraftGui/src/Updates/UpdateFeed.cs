using System.Reflection;
using Graft.Application.Settings;

namespace Graft.Gui.Updates;

/// <summary>The release feed: a user-supplied URL wins over the build's default — the default feed is stamped into the build as assembly metadata (unset in development ⇒ no check).</summary>
public static class UpdateFeed
{
    /// <summary>Assembly-metadata key carrying the build's default feed.</summary>
    public const string MetadataKey = "GraftUpdateFeed";

    /// <summary>The feed this build ships with — the stamped assembly-metadata value; <c>null</c> when none is stamped.</summary>
    public static string? BuiltIn { get; } =
        typeof(UpdateFeed).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == MetadataKey) is { Value: { Length: > 0 } built }
            ? built
            : null;

    /// <summary>The user's <c>FeedUrl</c> when one is set, else the build's own feed.</summary>
    public static string? Resolve(UpdateSettings settings, string? builtIn)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A whitespace-only URL counts as unset and falls back to the build's feed; a set one is
        // trimmed.
        return string.IsNullOrWhiteSpace(settings.FeedUrl) ? builtIn : settings.FeedUrl.Trim();
    }

    /// <summary>Whether the resolved feed can be handed to the Velopack update source: a local folder path or an <c>http(s)</c> URL.</summary>
    public static bool IsValid(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp || uri.IsFile);
}
