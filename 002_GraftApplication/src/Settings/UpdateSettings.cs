namespace Graft.Application.Settings;

/// <summary>Where to look for new builds and whether to look at all.</summary>
/// <param name="FeedUrl">The base of the release feed (the directory holding `version.json` and `latest.zip`), or null for the built-in default.</param>
/// <param name="AutoCheck">Whether Graft checks the feed for a newer version once at startup. On by default.</param>
/// <param name="Channel">The release channel (`stable`, `beta`), or null for the built-in default.</param>
public sealed record UpdateSettings(
    string? FeedUrl = null,
    bool AutoCheck = true,
    string? Channel = null);
