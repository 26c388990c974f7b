using System;

namespace Graft.Core.Model;

/// <summary>
/// An inclusive <c>FileVersionUE5</c> range, used to check whether something applies to a given
/// <see cref="AssetFormatInfo"/>.
/// </summary>
public sealed record VersionRange
{
    /// <summary>
    /// Both bounds are inclusive, and a single-version range has min equal to max.
    /// </summary>
    public VersionRange(int minFileVersionUE5, int maxFileVersionUE5)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(minFileVersionUE5);
        // Max below min throws, so an empty range can't be built.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxFileVersionUE5, minFileVersionUE5);

        MinFileVersionUE5 = minFileVersionUE5;
        MaxFileVersionUE5 = maxFileVersionUE5;
    }

    public int MinFileVersionUE5 { get; }
    public int MaxFileVersionUE5 { get; }

    public bool Contains(AssetFormatInfo format)
    {
        ArgumentNullException.ThrowIfNull(format);
        // With range 3..5, versions 3 and 5 match but 6 doesn't.
        return format.FileVersionUE5 >= MinFileVersionUE5 && format.FileVersionUE5 <= MaxFileVersionUE5;
    }

    /// <summary>Whether this range and <paramref name="other"/> share at least one version.</summary>
    public bool Overlaps(VersionRange other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Inclusive ends mean ranges that touch overlap, e.g. 1..3 and 3..7 share version 3, but
        // 1..3 and 4..7 don't.
        return MinFileVersionUE5 <= other.MaxFileVersionUE5 && other.MinFileVersionUE5 <= MaxFileVersionUE5;
    }

    public override string ToString() => $"UE5 file version {MinFileVersionUE5}..{MaxFileVersionUE5}";
}
