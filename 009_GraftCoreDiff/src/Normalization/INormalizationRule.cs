/*
 * A rule maps one asset package to another; ModelNormalizer rejects a null result.
 */
using Graft.Core.Model;

namespace Graft.Core.Diff.Normalization;
public interface INormalizationRule {
    AssetPackage Apply(AssetPackage package);
}
