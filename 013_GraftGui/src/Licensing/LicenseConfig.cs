using System.Globalization;
using System.Reflection;

namespace Graft.Gui.Licensing;

/// <summary>
/// What the license check needs from this build: the license server address, its public key,
/// and the build date. These are read from assembly metadata and an embedded resource written by the build.
/// </summary>
public static class LicenseConfig
{
    private static readonly Assembly _assembly = typeof(LicenseConfig).Assembly;

    /// <summary>The license server to verify the key against; <see langword="null"/> when this build doesn't carry one.</summary>
    public static Uri? Server { get; } = Metadata("GraftLicenseServer") is { } text && Uri.TryCreate(text, UriKind.Absolute, out var server) ? server : null;

    /// <summary>The server's public key, PEM; <see langword="null"/> when the build carries none.</summary>
    public static string? PublicKeyPem { get; } = ReadKey();

    /// <summary>The moment this build was made; <see cref="DateTimeOffset.MinValue"/> when unknown.</summary>
    public static DateTimeOffset BuildDate { get; } = Metadata("GraftBuildDate") is { } date && DateTimeOffset.TryParse(
                date, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var built) ? built : DateTimeOffset.MinValue;

    /// <summary>The build-time assembly metadata by key.</summary>
    private static string? Metadata(string key) => _assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } value ? value : null;

    /// <summary>The server's signing key embedded as a manifest resource by the build.</summary>
    private static string? ReadKey()
    {
        // The name is matched exactly against the manifest; a resource embedded under a
        // namespace-prefixed name is not found and gives null.
        using var stream = _assembly.GetManifestResourceStream("graft-license-public.pem");
        if (stream is null)
            return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
