using System.Diagnostics.CodeAnalysis;

namespace Graft.Core.Git;

/// <summary>A local or remote branch.</summary>
public sealed record GitBranchInfo
{
    [SetsRequiredMembers]
    public GitBranchInfo() => CommitHash = string.Empty;

    public required string Name { get; init; }
    public required bool IsRemote { get; init; }
    public bool IsCurrent { get; init; }
    public bool IsDefault { get; init; }

    /// <summary>The upstream this branch tracks, local branches only.</summary>
    public string? Upstream { get; init; }

    /// <summary>True when the upstream was configured but its branch is gone: git reports it as
    /// <c>[gone]</c>, which a branch list should say rather than showing an unexplained empty track.</summary>
    public bool UpstreamGone { get; init; }
    /// <summary>
    /// Ahead and Behind count commits relative to Upstream and stay zero when there is none.
    /// </summary>
    public int Ahead { get; init; }
    public int Behind { get; init; }
    public string CommitHash { get; init; }
}
