namespace Graft.Licensing;

/// <summary>A licence key as the user types it.</summary>
public static class LicenseKey
{
    /// <summary>
    /// The key without spaces and dashes, in upper case; null when nothing is left or it holds
    /// anything but letters and digits.
    /// </summary>
    public static string? Normalize(string? key)
    {
        string compact = string.Concat((key ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c != '-')).ToUpperInvariant();
        return compact.Length > 0 && compact.All(char.IsAsciiLetterOrDigit) ? compact : null;
    }
}
