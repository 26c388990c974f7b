namespace Graft.Application.Navigation;

/// <summary>
/// A point in the UI's navigation history: a <see cref="Repository">repository</see>, a
/// <see cref="Section">panel</see> within it, and an optional <see cref="Item">selected item</see>
/// within the panel (<see langword="null"/> = the section's initial state). Carries plain string
/// keys so this library stays free of the rendering layer that owns the concrete ids and selections.
/// </summary>
public sealed record NavigationLocation(string Repository, string Section, string? Item = null);
