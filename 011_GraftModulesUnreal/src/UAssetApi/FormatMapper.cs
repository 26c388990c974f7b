/*
 * Copies the header version data of a loaded UAssetAPI asset into the model's AssetFormatInfo
 * record.
 */
using System.Linq;
using Graft.Core.Model;

namespace Graft.Modules.Unreal.UAssetApi;

internal static class FormatMapper
{
    public static AssetFormatInfo From(UAssetAPI.UAsset asset)
    {
        var version = asset.RecordedEngineVersion;
        // A null custom-version container becomes an empty array, and a null branch becomes an
        // empty string, so these fields never hold null. Both object versions are stored as their
        // integer values.
        return new AssetFormatInfo
        {
            LegacyFileVersion = asset.LegacyFileVersion,
            FileVersionUE4 = (int)asset.ObjectVersion,
            FileVersionUE5 = (int)asset.ObjectVersionUE5,
            FileVersionLicenseeUE = asset.FileVersionLicenseeUE,
            CustomVersions = (asset.CustomVersionContainer ?? [])
                .Select(c => new CustomVersion(c.Key, c.Version))
                .ToEquatableArray(),
            SavedByEngineVersion = new EngineVersion(
                version.Major, version.Minor, version.Patch,
                version.Changelist, version.Branch?.Value ?? string.Empty),
            UsesUnversionedProperties = asset.HasUnversionedProperties,
        };
    }
}
