using System.Collections.Immutable;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Settings;

/// <summary>
/// Immutable logging options: the default floor plus per-category overrides.
/// </summary>
public sealed record LoggingSettings
{
    /// <summary>The floor used when none is configured.</summary>
    public static LogLevel DefaultLevel { get; } = LogLevel.Information;

    /// <summary>
    /// Dictionaries compare by reference, so the record's generated equality would treat equal
    /// overrides as different; Equals and GetHashCode below compare contents instead.
    /// </summary>
    private readonly ImmutableDictionary<string, LogLevel> _overrides;

    /// <summary>Creates settings with the default floor and no overrides.</summary>
    public LoggingSettings() => _overrides = ImmutableDictionary<string, LogLevel>.Empty;

    /// <summary>The floor applied to every category without its own override.</summary>
    public LogLevel MinimumLevel { get; init; } = DefaultLevel;

    /// <summary>Per-category overrides keyed by type name or namespace prefix.</summary>
    public IReadOnlyDictionary<string, LogLevel> Overrides
    {
        get => _overrides;
        // A null value becomes empty, and keys are rebuilt with ordinal comparison, so keys
        // differing only in case remain separate overrides.
        init => _overrides = (value ?? ImmutableDictionary<string, LogLevel>.Empty).ToImmutableDictionary(StringComparer.Ordinal);
    }

    /// <inheritdoc/>
    public bool Equals(LoggingSettings? other)
    {
        // Equal counts plus every key matching in one direction proves the two maps are equal,
        // because keys are unique.
        if (other is null || MinimumLevel != other.MinimumLevel || _overrides.Count != other._overrides.Count)
        {
            return false;
        }

        foreach (var pair in _overrides)
        {
            if (!other._overrides.TryGetValue(pair.Key, out var level) || level != pair.Value)
            {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(MinimumLevel);
        // Keys are hashed in sorted order so that equal maps, whose enumeration order may differ,
        // produce the same hash.
        foreach (var pair in _overrides.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            hash.Add(pair.Key);
            hash.Add(pair.Value);
        }

        return hash.ToHashCode();
    }
}
