namespace Graft.Cli;

/// Result of parsing command-line arguments into a runnable command.
internal sealed record CliParseResult(
    CliCommand? Command,
    string? Error,
    bool JsonRequested,
    bool PrettyRequested = false)
{
    /// Creates a successful parse result that runs <paramref name="command"/>.
    public static CliParseResult Success(CliCommand command) =>
        new(command, null, command.Json, command.Pretty);

    /// Creates a failed parse with a user-visible error; <paramref name="jsonRequested"/> / <paramref name="prettyRequested"/> reflect output intents for error reporting.
    public static CliParseResult Failure(string error, bool jsonRequested, bool prettyRequested = false) =>
        new(null, error, jsonRequested, prettyRequested);
}
