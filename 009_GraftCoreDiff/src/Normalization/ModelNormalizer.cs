/*
 * Runs a sequence of normalization rules over an asset package, feeding each rule's output to the
 * next. The default sequence holds only SortPropertiesRule. The rule list is copied into an
 * immutable array at construction, and a null rule is rejected there rather than at use.
 */
using Graft.Core.Model;
using System.Collections.Immutable;

namespace Graft.Core.Diff.Normalization;
public sealed class ModelNormalizer {
    private readonly ImmutableArray<INormalizationRule> _rules;

    public ModelNormalizer() : this(CreateDefaultRules()) {
    }

    public ModelNormalizer(IEnumerable<INormalizationRule> rules) {
        ArgumentNullException.ThrowIfNull(rules);
        _rules = [.. rules];
        if (_rules.Any(rule => rule is null)) {
            throw new ArgumentException("A normalization rule is null.", nameof(rules));
        }
    }

    public IReadOnlyList<INormalizationRule> Rules => _rules;

    public static IReadOnlyList<INormalizationRule> CreateDefaultRules() => [new SortPropertiesRule()];

    public AssetPackage Normalize(AssetPackage package) {
        ArgumentNullException.ThrowIfNull(package);
        AssetPackage normalized = package;
        foreach (INormalizationRule rule in _rules) {
            // Order matters, since each rule sees the previous rule's result; a null result stops
            // the chain with an exception.
            normalized = rule.Apply(normalized) ?? throw new InvalidOperationException($"Normalization rule {rule.GetType().Name} returned null.");
        }

        return normalized;
    }
}
