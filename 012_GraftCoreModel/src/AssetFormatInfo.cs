namespace Graft.Core.Model;

/// <summary>Serialization and version metadata from the package summary header.</summary>
/// <remarks>Corresponds to UE's FPackageFileSummary. These flags are required to correctly 
/// interpret the byte layout of exports and property serialization.</remarks>
public sealed record AssetFormatInfo
{
	/// <summary>Legacy UE3 file version number. See ObjectVersion.h for valid values.</summary>
	public required int LegacyFileVersion { get; init; }

	/// <summary>UE4 file version number. See UE Editor's VER_UE4_CURRENT_SERIALIZER for valid values.</summary>
	public required int FileVersionUE4 { get; init; }

	/// <summary>UE5 file version number. See UE Editor's VER_UE5_CURRENT_SERIALIZER for valid values.</summary>
	public int FileVersionUE5 { get; init; }

	/// <summary>Licensee-specific file version number.</summary>
	public int FileVersionLicenseeUE { get; init; }

	/// <summary>Custom serialization version overrides, paired to the FGuid.</summary>
	public EquatableArray<CustomVersion> CustomVersions { get; init; }

	/// <summary>Encoded engine version. See FEngineVersionBase.h for valid values.</summary>
	public EngineVersion SavedByEngineVersion { get; init; } = EngineVersion.Unknown;

	/// <summary>Indicates whether the file contains any unversioned properties.</summary>
	public bool UsesUnversionedProperties { get; init; }

	/// <summary>Returns the custom version number associated with <paramref name="key"/>. <see langword="null"/> if not found.</summary>
	public int? GetCustomVersion(Guid key)
	{
		// A linear scan over the header's version list; the first entry whose key matches wins, so
		// a duplicate key never overrides an earlier one. An empty or default list yields null
		// rather than throwing, so callers must treat null as "version absent", not as version
		// zero.
		foreach (CustomVersion version in CustomVersions)
			if (version.Key == key)
				return version.Version;

		return null;
	}
}
