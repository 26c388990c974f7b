namespace Graft.Core.Diff;

/// <summary>
/// Describes how one pin changed.
/// </summary>
/// <param name="Path">Path below the owning export diff (typically <see cref="ModelPath.Pins"/>).</param>
/// <param name="PinName">Stable pin name.</param>
/// <param name="Part">Pin component the change relates to.</param>
/// <param name="Change">Lifecycle operation of the pin.</param>
/// <param name="Old">Old pin value, or <see langword="null"/> when added.</param>
/// <param name="New">New pin value, or <see langword="null"/> when removed.</param>
/// <param name="Category">Semantic category of the change.</param>
public sealed record PinChange(
    ModelPath Path,
    string PinName,
    PinChangeKind Part,
    ChangeKind Change,
    string? Old = null,
    string? New = null,
    ChangeCategory Category = ChangeCategory.Content);
