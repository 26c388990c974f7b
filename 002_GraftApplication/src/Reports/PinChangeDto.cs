namespace Graft.Application.Reports;

/// <summary>
/// A pin file change, ready for JSON serialization.
/// </summary>
public sealed record PinChangeDto(
    string Path,
    string Pin,
    string Part,
    string Change,
    string Category,
    string Old,
    string New);
