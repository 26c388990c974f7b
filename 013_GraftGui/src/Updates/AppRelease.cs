namespace Graft.Gui.Updates;

/// <summary>One downloaded release awaiting its apply on exit — the SDK's typed handle stays opaque at this boundary.</summary>
public sealed record AppRelease(string Version, string Notes, object? Handle);
