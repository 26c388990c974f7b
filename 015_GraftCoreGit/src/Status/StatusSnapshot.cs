using System.Collections.Immutable;
using System.Linq;

namespace Graft.Core.Git.Status;

/// <summary>The normalized status of a repository.</summary>
public sealed record StatusSnapshot
{
  /// <summary>
  /// The full object name of the commit <c>HEAD</c> points at; <see langword="null"/> when the
  /// branch is unborn.
  /// </summary>
  public string? Oid { get; init; }

  /// <summary>The checked-out branch name; <see langword="null"/> when HEAD is detached.</summary>
  public string? Branch { get; init; }

  /// <summary>Whether HEAD is detached.</summary>
  public bool IsDetached { get; init; }

  /// <summary>The upstream branch (e.g. <c>origin/main</c>), when one is configured.</summary>
  public string? Upstream { get; init; }

  /// <summary>Commits ahead of the upstream; <see langword="null"/> without an upstream.</summary>
  public int? Ahead { get; init; }

  /// <summary>Commits behind the upstream; <see langword="null"/> without an upstream.</summary>
  public int? Behind { get; init; }

  /// <summary>The individual entries, in the order git reported them.</summary>
  public ImmutableArray<StatusEntry> Entries { get; init; } = ImmutableArray<StatusEntry>.Empty;

  /// <summary>Whether the branch has no commits yet.</summary>
  public bool IsUnborn => Oid is null;

  /// <summary>Whether any entry is an unmerged (conflicted) path.</summary>
  public bool HasConflicts => Entries.Any(e => e.Kind == StatusEntryKind.Unmerged);
}
