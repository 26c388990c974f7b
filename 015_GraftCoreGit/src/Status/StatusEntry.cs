namespace Graft.Core.Git.Status;

/// <summary>A single entry of a repository status.</summary>
public sealed record StatusEntry
{
  /// <summary>The category of the entry.</summary>
  public required StatusEntryKind Kind { get; init; }

  /// <summary>The path of the entry, relative to the repository root, with forward slashes.</summary>
  public required string Path { get; init; }

  /// <summary>For renames and copies, the original path; otherwise <see langword="null"/>.</summary>
  public string? OriginalPath { get; init; }

  /// <summary>The change in the index relative to <c>HEAD</c>.</summary>
  public StatusChange Index { get; init; }

  /// <summary>The change in the worktree relative to the index.</summary>
  public StatusChange Worktree { get; init; }

  /// <summary>The raw two-character <c>XY</c> code as git reported it.</summary>
  public string Code { get; init; } = string.Empty;

  /// <summary>The rename or copy similarity score, when reported.</summary>
  public int? Score { get; init; }

  /// <summary>Whether the path refers to a submodule.</summary>
  public bool IsSubmodule { get; init; }
}
