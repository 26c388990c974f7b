namespace Graft.Cli;

/// <summary>Option names the parsers match on, as typed on the command line.</summary>
internal static class CliOptions
{
    public const string Json = "--json";
    public const string Pretty = "--pretty";
    public const string NoColor = "--no-color";
    public const string Verbose = "--verbose";
    public const string Help = "--help";
    public const string LogLevel = "--log-level";
    public const string Amend = "--amend";
    public const string Message = "--message";
    public const string From = "--from";
}
