using UAssetAPI;

namespace Graft.Modules.Unreal.UAssetApi;

/// <summary>
/// The standalone round-trip developer gate: reads an asset and writes it straight back out,
/// comparing the bytes with the original.
/// <para>
/// It uses <see cref="UAssetLoader.Load"/>, the same read step every other asset reader shares.
/// Preload dependencies are skipped while loading.
/// </para>
/// </summary>
internal static class RoundTripCheck
{
    /// <summary>
    /// Returns a mismatch result for an ordinary read or write failure; cancellation, out-of-memory
    /// and stack overflow propagate to the caller instead.
    /// </summary>
    public static Result Run(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);

        byte[] written;
        try
        {
            var asset = UAssetLoader.Load(content, CustomSerializationFlags.SkipPreloadDependencyLoading);
            written = asset.WriteData().ToArray();
        }
        catch (Exception exception) when (UAssetLoader.IsReadFailure(exception))
        {
            // WrittenLength and FirstDifference are -1 here because nothing was written to compare
            // against.
            return new Result(
                IsEqual: false,
                OriginalLength: content.Length,
                WrittenLength: -1,
                FirstDifference: -1,
                Error: $"{exception.GetType().Name}: {exception.Message}");
        }

        // Comparing only the shared length keeps both spans in range when the written output is
        // shorter or longer than the original.
        var commonLength = Math.Min(content.Length, written.Length);
        var common = content.AsSpan(0, commonLength).CommonPrefixLength(written.AsSpan(0, commonLength));
        // A matching prefix alone is not equality: 100 original bytes against 120 written ones
        // share all 100 but still differ, with FirstDifference reported as 100.
        var isEqual = common == commonLength && content.Length == written.Length;

        return new Result(
            IsEqual: isEqual,
            OriginalLength: content.Length,
            WrittenLength: written.Length,
            FirstDifference: isEqual ? -1 : common,
            Error: null);
    }

    public sealed record Result(
        bool IsEqual,
        long OriginalLength,
        long WrittenLength,
        long FirstDifference,
        string? Error);
}
