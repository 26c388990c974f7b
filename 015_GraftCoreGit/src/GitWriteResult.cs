namespace Graft.Core.Git;

/// <summary>
/// The outcome of a repository write performed through the installed <c>git</c>, i.e. a state change of
/// the working tree or its index.
/// </summary>
public sealed record GitWriteResult
{
    /// <summary>
    /// Whether the process exited with code 0; an operation that leaves state to resolve (a merge with
    /// conflicts, a rebase that stops) exits non-zero and is reported here, not thrown.
    /// </summary>
    public required bool Succeeded { get; init; }

    /// <summary>The process' exit code.</summary>
    public required int ExitCode { get; init; }

    /// <summary>
    /// The error stream, so the caller can present git's message, e.g.
    /// "CONFLICT (content): Merge conflict in ...".
    /// </summary>
    public string StandardError { get; init; } = string.Empty;
}
