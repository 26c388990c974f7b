namespace Graft.Application.Settings;

/// <summary>A repository the user has opened recently.</summary>
/// <param name="Path">The repository's root path.</param>
/// <param name="Pinned">Whether the user pinned the repository.</param>
/// <param name="LastOpened">
/// When the repository was last opened; <c>null</c> when this was not recorded.
/// </param>
public sealed record RecentRepository(string Path, bool Pinned = false, DateTimeOffset? LastOpened = null);
