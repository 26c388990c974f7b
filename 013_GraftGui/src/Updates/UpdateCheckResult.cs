namespace Graft.Gui.Updates;

/// <summary>Release-feed outcome: the newest <see cref="AppRelease"/> when the feed holds a newer version than the running build, <c>null</c> when the feed is current, an <c>Error</c> when the check itself failed.</summary>
public sealed record UpdateCheckResult(AppRelease? Release, string? Error)
{
    /// <summary>
    /// Neither release nor error: the feed holds nothing newer.
    /// </summary>
    public static UpdateCheckResult UpToDate { get; } = new(null, null);

    public static UpdateCheckResult Found(AppRelease release) => new(release, null);

    public static UpdateCheckResult Failed(string error) => new(null, error);
}
