/*
 * Builds environment variables that stop git, its credential manager and ssh from prompting, so
 * commands fail instead of waiting for input.
 */
namespace Graft.Cli;

internal static class CliGitEnvironment
{
    internal static IReadOnlyDictionary<string, string> Create(bool hasOwnSsh)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["GCM_INTERACTIVE"] = "never",
            ["GIT_ASKPASS"] = "",
            ["SSH_ASKPASS"] = "",
            ["SSH_ASKPASS_REQUIRE"] = "never",
        };
        // A user's own ssh setting is left in charge; otherwise ssh runs in batch mode.
        if (!hasOwnSsh) values["GIT_SSH_COMMAND"] = "ssh -o BatchMode=yes";
        return values;
    }

    /// <summary>
    /// True when either variable is set to a non-empty value.
    /// </summary>
    internal static bool HasOwnSsh =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GIT_SSH")) ||
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GIT_SSH_COMMAND"));
}
