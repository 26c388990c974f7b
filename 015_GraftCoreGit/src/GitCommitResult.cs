namespace Graft.Core.Git;

/// <summary>The outcome of running <c>git commit</c>, classified
/// from git's exit code and diagnostics rather than inferred by the
/// UI.</summary>
public sealed record GitCommitResult
{
    /// <summary>How the commit ended.</summary>
    public required GitCommitStatus Status { get; init; }

    /// <summary>The created commit when <see cref="Status"/> is
    /// <see cref="GitCommitStatus.Succeeded"/>.</summary>
    public string? Oid { get; init; }

    /// <summary>The git process exit code.</summary>
    public int ExitCode { get; init; }

    /// <summary>The git process diagnostics.</summary>
    public string StandardError { get; init; } = string.Empty;
}
