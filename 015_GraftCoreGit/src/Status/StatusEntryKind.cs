namespace Graft.Core.Git.Status;

/// <summary>The category of a status entry.</summary>
public enum StatusEntryKind
{
  /// <summary>A tracked path whose index or worktree content differs from <c>HEAD</c>.</summary>
  Ordinary,

  /// <summary>A rename, as detected by git's rename detection.</summary>
  Renamed,

  /// <summary>A copy, as detected by git's copy detection.</summary>
  Copied,

  /// <summary>A path with unmerged content (a merge conflict).</summary>
  Unmerged,

  /// <summary>A path git does not track.</summary>
  Untracked,

  /// <summary>A path matched by an ignore rule.</summary>
  Ignored,
}
