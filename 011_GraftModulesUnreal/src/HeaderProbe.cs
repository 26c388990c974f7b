using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using Graft.Core.Model;

namespace Graft.Modules.Unreal;

/// <summary>
/// Reads the start of a package summary - tag, file versions, custom versions, the engine version
/// that saved it and the package flags - without loading the package, so bytes that are not a
/// package readable here are told apart before any reader runs.
/// </summary>
internal static class HeaderProbe
{
    private const uint PackageTag = 0x9E2A83C1;
    private const uint SwappedPackageTag = 0xC1832A9E;
    private const uint UnversionedPropertiesFlag = 0x2000;

    /// <summary>
    /// Legacy file versions with custom versions stored as key and number: -6 and -7 (UE4) and -8
    /// (UE5, which adds the UE5 file version). Older ones store custom versions another way.
    /// </summary>
    private const int NewestLegacyVersion = -8;
    private const int OldestLegacyVersion = -6;

    /// <summary>A header of this many custom versions or more is taken as corrupt.</summary>
    private const int MaxCustomVersions = 1024;

    /// <summary>Never throws: anything not a readable header comes back as an error.</summary>
    public static HeaderProbeResult Probe(ReadOnlyMemory<byte> content)
    {
        var reader = new HeaderReader(content.Span);
        try
        {
            var tag = reader.UInt32();
            if (tag == SwappedPackageTag)
            {
                return HeaderProbeResult.Failure("The package was saved big-endian, which is not supported.");
            }
            if (tag != PackageTag)
            {
                return HeaderProbeResult.Failure("The file is not an Unreal package: it does not start with the package tag.");
            }

            var legacy = reader.Int32();
            if (legacy is > OldestLegacyVersion or < NewestLegacyVersion)
            {
                return HeaderProbeResult.Failure(string.Create(CultureInfo.InvariantCulture,
                    $"Legacy file version {legacy} is not supported (supported: {NewestLegacyVersion} to {OldestLegacyVersion})."));
            }
            reader.Int32(); // LegacyUE3Version
            var ue4 = reader.Int32();
            var ue5 = legacy <= -8 ? reader.Int32() : 0;
            var licensee = reader.Int32();
            if (ue4 == 0 && ue5 == 0 && licensee == 0)
            {
                return HeaderProbeResult.Failure("The package is unversioned (cooked); it cannot be read without the game's mappings.");
            }

            var count = reader.Int32();
            if (count is < 0 or >= MaxCustomVersions)
            {
                return HeaderProbeResult.Failure(string.Create(CultureInfo.InvariantCulture,
                    $"The header names an impossible number of custom versions ({count})."));
            }
            var customVersions = new CustomVersion[count];
            for (var i = 0; i < count; i++)
            {
                customVersions[i] = new CustomVersion(reader.Guid(), reader.Int32());
            }

            var engine = new EngineVersion(reader.UInt16(), reader.UInt16(), reader.UInt16(), reader.UInt32(), reader.String());
            var flags = reader.UInt32();
            return HeaderProbeResult.Success(new AssetFormatInfo
            {
                LegacyFileVersion = legacy,
                FileVersionUE4 = ue4,
                FileVersionUE5 = ue5,
                FileVersionLicenseeUE = licensee,
                CustomVersions = customVersions.ToEquatableArray(),
                SavedByEngineVersion = engine,
                UsesUnversionedProperties = (flags & UnversionedPropertiesFlag) != 0,
            });
        }
        catch (FormatException exception)
        {
            return HeaderProbeResult.Failure("The package header is cut short or damaged: " + exception.Message);
        }
    }

    /// <summary>Little-endian reads over the header; running out of bytes is a FormatException.</summary>
    private ref struct HeaderReader(ReadOnlySpan<byte> data)
    {
        private readonly ReadOnlySpan<byte> _data = data;
        private int _position;

        public uint UInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public int Int32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public ushort UInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public Guid Guid() => new(Take(16));

        /// <summary>An FString: positive length counts Latin-1 bytes, negative UTF-16 units, both with the terminator.</summary>
        public string String()
        {
            var length = Int32();
            if (length == 0)
            {
                return string.Empty;
            }
            if (length is < -0x10000 or > 0x10000)
            {
                throw new FormatException("a string length is out of range");
            }
            return length > 0
                ? Encoding.Latin1.GetString(Take(length)[..^1])
                : Encoding.Unicode.GetString(Take(-length * 2)[..^2]);
        }

        private ReadOnlySpan<byte> Take(int length)
        {
            if (length > _data.Length - _position)
            {
                throw new FormatException("the data ends inside the header");
            }
            var result = _data.Slice(_position, length);
            _position += length;
            return result;
        }
    }
}

/// <summary>What <see cref="HeaderProbe"/> found: the format of a package, or why the bytes are not one.</summary>
internal sealed record HeaderProbeResult(AssetFormatInfo? Format, string? Error)
{
    [MemberNotNullWhen(true, nameof(Format))]
    [MemberNotNullWhen(false, nameof(Error))]
    public bool IsSuccess => Format is not null;

    public static HeaderProbeResult Success(AssetFormatInfo format) => new(format, null);

    public static HeaderProbeResult Failure(string error) => new(null, error);
}
