namespace Graft.Application.Settings;

/// <summary>
/// Resolves the application's data directory: the folder that holds
/// <c>settings.json</c> and the repository cache.
/// </summary>
/// <remarks>
/// The <c>GRAFT_DATA_DIR</c> environment variable overrides the platform
/// default, which lets smoke runs and integration tests isolate themselves
/// from a real user's settings and cache.
/// </remarks>
public static class AppDataDirectory
{
    /// <summary>Environment variable that overrides the application data directory.</summary>
    public const string EnvironmentVariable = "GRAFT_DATA_DIR";

    /// <summary>The directory in effect right now.</summary>
    public static string Current => Resolve(Environment.GetEnvironmentVariable(EnvironmentVariable));

    /// <summary>
    /// Resolves <paramref name="configured"/> (typically the raw environment
    /// variable value) or, when it is unset, the platform-local application
    /// data folder.
    /// </summary>
    public static string Resolve(string? configured) =>
        string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Graft")
            : configured;
}
