namespace Graft.Core.Model;

/// <summary>The top-level parsed representation of a .uasset package.</summary>
/// <remarks>The caller potentially may not know whether a given package was properly decoded, since most of the design 
/// for these archive files depends on unversioned serialization of data. For this reason, each export may indicate 
/// whether it was fully or partially decoded, with <see cref="Status"/> providing a composite of that status.</remarks>
public sealed record AssetPackage
{
	/// <summary>Package file header and versioning data.</summary>
	public AssetFormatInfo? Format { get; init; }

	/// <summary>List of external object references (used for resolving dependencies).</summary>
	public EquatableArray<AssetImport> Imports { get; init; }

	/// <summary>List of actual objects contained within the .uasset file.</summary>
	public EquatableArray<AssetExport> Exports { get; init; }

	/// <summary>Human-readable reason why this package failed to parse, if FailureReason is non-null. Otherwise, <see langword="null"/>.</summary>
	public string? FailureReason { get; init; }

	/// <summary>Raw serialized bytes for the entire asset. Used by Get_Asset for exports that could not be fully parsed.</summary>
	public EquatableArray<byte> RawData { get; init; }

	/// <summary>Indicates overall parse confidence — how thoroughly the package was decoded.</summary>
	public ParseStatus Status
	{
		// Computed on every read, never stored, so a copy made with a with-expression always
		// reports the status of its own exports and failure reason. A package-level failure
		// outranks every export, and one export that is not fully parsed is enough to demote the
		// whole package to partial. No exports and no failure reason counts as fully parsed.
		get
		{
			// Format could not be read, or no summary was loaded...
			// Nothing is available, so all decoded is equal to zero.
			if (this.FailureReason != null) 
				return ParseStatus.Unparsed;

			// Infer status from export parse status. If we have mixed results,
			// then any rating at all must demote us to partial.
			foreach (AssetExport export in this.Exports)
				if (export.Status != ParseStatus.Parsed)
					return ParseStatus.PartiallyParsed;

			// Otherwise, we are indicating that everything is good.
			return ParseStatus.Parsed;
		}
	}
}
