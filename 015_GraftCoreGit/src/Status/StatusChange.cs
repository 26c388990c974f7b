namespace Graft.Core.Git.Status;

/// <summary>The change of one side (index or worktree) of an entry relative to the other.</summary>
public enum StatusChange
{
  /// <summary>No change.</summary>
  Unmodified,

  /// <summary>The content was modified.</summary>
  Modified,

  /// <summary>The file type changed (for example a file became a symlink).</summary>
  TypeChanged,

  /// <summary>The path was added.</summary>
  Added,

  /// <summary>The path was deleted.</summary>
  Deleted,

  /// <summary>The path was renamed.</summary>
  Renamed,

  /// <summary>The path was copied.</summary>
  Copied,

  /// <summary>The path is unmerged.</summary>
  Unmerged,
}
