namespace Graft.Gui.Launch;

/// <summary>
/// What a standalone <c>graft-gui diff</c> run diffs — the change of one repository file: <c>--base</c>
/// against <c>--head</c>, or against the working copy when no <c>--head</c> is given. <c>--base</c>
/// defaults to <c>HEAD</c>. Paths are kept as the user wrote them; they are resolved against the
/// repository's work tree once the repository is opened.
/// </summary>
public sealed record DiffLaunchRequest(string Repository, string File, string Base = DiffLaunchRequest.DefaultBase, string? Head = null)
{
    /// <summary>The revision diffed against when <c>--base</c> is not given.</summary>
    public const string DefaultBase = "HEAD";
}
