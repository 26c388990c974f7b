namespace Graft.Application.Reports;

/// <summary>
/// A single property change, ready for JSON serialization.
/// </summary>
public sealed record PropertyChangeDto(
    string Path,
    string Change,
    string Category,
    ValueDto Old,
    ValueDto New);
