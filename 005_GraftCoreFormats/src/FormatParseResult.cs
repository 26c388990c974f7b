using Graft.Core.Model;

namespace Graft.Core.Formats;

/// <summary>
/// The outcome of asking a format to turn bytes into an <see cref="AssetPackage"/>. Three cases, deliberately:
/// not every recognised file is parseable yet (Unsupported is not a failure), and a parseable file can still be
/// structurally wrong (Failed). "Unsupported" and "broken" are different things for anyone deciding whether the file
/// is at fault or the tool is.
/// </summary>
public sealed record FormatParseResult
{
    /// <summary>Which of the three outcomes this is.</summary>
    public FormatParseStatus Status { get; }

    /// <summary>Present when <see cref="Status"/> is <see cref="FormatParseStatus.Parsed"/>.</summary>
    public AssetPackage? Package { get; }

    /// <summary>Why the file could not be parsed: a recognised variant, or a structural problem with one we recognise.
    /// Present when <see cref="Status"/> is not <see cref="FormatParseStatus.Parsed"/>.</summary>
    public string? Reason { get; }

    /// <summary>
    /// The constructor is private, so the three factories are the only way to build a result. Each
    /// one pairs its status with exactly one of Package or Reason.
    /// </summary>
    private FormatParseResult(FormatParseStatus status, AssetPackage? package, string? reason)
    {
        Status = status;
        Package = package;
        Reason = reason;
    }

    public static FormatParseResult Parsed(AssetPackage package)
    {
        // A Parsed result without a package would leave callers to test a null that the status
        // says cannot happen.
        ArgumentNullException.ThrowIfNull(package);
        return new FormatParseResult(FormatParseStatus.Parsed, package, null);
    }

    public static FormatParseResult Unsupported(string reason)
    {
        // An Unsupported or Failed result always carries a non-blank reason, so there is always
        // something to show the user.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new FormatParseResult(FormatParseStatus.Unsupported, null, reason);
    }

    public static FormatParseResult Failed(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new FormatParseResult(FormatParseStatus.Failed, null, reason);
    }
}
