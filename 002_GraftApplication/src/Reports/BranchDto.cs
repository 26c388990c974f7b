namespace Graft.Application.Reports;

/// <summary>
/// One local or remote branch as <c>graft inspect branch</c> reports it
/// in a <see cref="BranchListReport"/>.
/// </summary>
public sealed record BranchDto(
    string Name,
    bool IsRemote,
    bool IsCurrent,
    string? Upstream,
    bool UpstreamGone,
    int? Ahead,
    int? Behind,
    string Commit)
{
    /// <summary>
    /// Short branch name (<c>refs/heads/</c> or
    /// <c>refs/remotes/&lt;remote&gt;/</c> prefix stripped).
    /// </summary>
    public string Name { get; init; } = Name;

    /// <summary>True for remote-tracking branches; false for local ones.</summary>
    public bool IsRemote { get; init; } = IsRemote;

    /// <summary>True for exactly the local branch HEAD names; false for every other branch.</summary>
    public bool IsCurrent { get; init; } = IsCurrent;

    /// <summary>
    /// Upstream label (<c>origin/main</c>); <c>null</c> for no upstream
    /// and for every remote-tracking branch.
    /// </summary>
    public string? Upstream { get; init; } = Upstream;

    /// <summary>
    /// True when this local branch configures an upstream but the
    /// upstream commit is unreachable; false otherwise (present upstream
    /// or no upstream configured).
    /// </summary>
    public bool UpstreamGone { get; init; } = UpstreamGone;

    /// <summary>
    /// Commits the branch holds that the upstream lacks; <c>null</c>
    /// when the upstream is gone or no upstream is configured.
    /// </summary>
    public int? Ahead { get; init; } = Ahead;

    /// <summary>
    /// Commits the upstream holds that the branch lacks; <c>null</c> when
    /// the upstream is gone or no upstream is configured.
    /// </summary>
    public int? Behind { get; init; } = Behind;

    /// <summary>Full 40-char tip commit lowercase hex.</summary>
    public string Commit { get; init; } = Commit;
}
