namespace Graft.Application.Modules;

/// <summary>
/// A module's format: its identifier, display name and the file
/// extensions it handles.
/// </summary>
public sealed record ModuleFormatInfo(string Id, string Name, IReadOnlyList<string> Extensions);
