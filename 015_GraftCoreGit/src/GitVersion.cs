/*
 * Parses the first line of `git --version` output into a major/minor/patch triple and orders
 * triples numerically, so callers can compare versions with operators. The generated regex
 * captures the digit runs, and int.TryParse converts each one; any failure returns false and
 * leaves version at 0.0.0.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Graft.Core.Git;

/// <summary>The reported version of the <c>git</c> executable.</summary>
public readonly partial record struct GitVersion(int Major, int Minor, int Patch)
    : System.IComparable<GitVersion>
{
    public static bool TryParse(string? text, out GitVersion version)
    {
        version = default;
        if (text is null)
            return false;

        // The pattern is anchored at the start, so "git version 2.51.0.windows.1" gives 2, 51 and
        // 0, and the trailing text is ignored.
        Match match = VersionLine().Match(text);
        // NumberStyles.None allows digits only, and a run too large for int fails here.
        if (!match.Success
            || !int.TryParse(match.Groups["major"].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out int major)
            || !int.TryParse(match.Groups["minor"].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out int minor))
        {
            return false;
        }

        // "git version 2.39" has no patch group and parses as 2.39.0.
        var patch = 0;
        if (match.Groups["patch"].Success
            && !int.TryParse(match.Groups["patch"].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out patch))
        {
            return false;
        }

        version = new GitVersion(major, minor, patch);
        return true;
    }

    public static bool operator <(GitVersion left, GitVersion right) => left.CompareTo(right) < 0;

    public static bool operator >(GitVersion left, GitVersion right) => left.CompareTo(right) > 0;

    public static bool operator <=(GitVersion left, GitVersion right) => left.CompareTo(right) <= 0;

    public static bool operator >=(GitVersion left, GitVersion right) => left.CompareTo(right) >= 0;

    /// <summary>
    /// Fields are compared in order, so 2.9.9 sorts before 2.10.0.
    /// </summary>
    public int CompareTo(GitVersion other)
    {
        int major = Major.CompareTo(other.Major);
        if (major != 0)
            return major;
        int minor = Minor.CompareTo(other.Minor);
        return minor != 0 ? minor : Patch.CompareTo(other.Patch);
    }

    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");

    /// <summary>
    /// The line reported by <c>git --version</c>, for example
    /// <c>git version 2.51.0.windows.1</c>. The patch component is optional
    /// and zero when absent.
    /// </summary>
    [GeneratedRegex(@"^\s*git version (?<major>\d+)\.(?<minor>\d+)(?:\.(?<patch>\d+))?")]
    private static partial Regex VersionLine();
}
