/*
 * Turns the NUL-separated output of `git worktree list --porcelain -z` into one `GitWorktreeInfo`
 * per worktree, in output order. Each "worktree" record starts a new `Builder`, and the following
 * records fill it in until the next "worktree" record or the end. The first entry built is marked
 * as the main one. `GitWorktreeReader` later sets the current flag with `with`.
 */
namespace Graft.Core.Git;

internal static class GitWorktreeParser
{
    public static IReadOnlyList<GitWorktreeInfo> Parse(string output)
    {
        ArgumentNullException.ThrowIfNull(output);

        var worktrees = new List<GitWorktreeInfo>();
        Builder? current = null;

        // Empty records are skipped, such as the extra NUL that ends each block.
        foreach (var record in output.Split('\0'))
        {
            if (record.Length == 0)
            {
                continue;
            }

            // The key is the text before the first space, so "HEAD abc" gives key "HEAD" and value
            // "abc", while "bare" gives a null value.
            var space = record.IndexOf(' ');
            var key = space < 0 ? record : record[..space];
            var value = space < 0 ? null : record[(space + 1)..];

            if (key == "worktree" && value is not null)
            {
                if (current is not null)
                {
                    // The previous block is built before a new one starts, and isMain is true only
                    // while the list is still empty.
                    worktrees.Add(current.Build(worktrees.Count == 0));
                }

                current = new Builder(Path.GetFullPath(value));
                continue;
            }

            if (current is null)
            {
                throw new InvalidDataException($"Unexpected worktree list field before the first worktree: {key}");
            }

            current.Apply(key, value);
        }

        // This flushes the last block; empty output yields an empty list.
        if (current is not null)
        {
            worktrees.Add(current.Build(worktrees.Count == 0));
        }

        return worktrees;
    }

    private sealed class Builder(string path)
    {
        private string? _head;
        private string? _branch;
        private bool _detached;
        private bool _bare;
        private bool _locked;
        private string? _lockReason;
        private bool _prunable;
        private string? _prunableReason;

        /// <summary>
        /// Unknown keys fall through the switch and are ignored, and a repeated key overwrites the
        /// earlier value.
        /// </summary>
        public void Apply(string key, string? value)
        {
            switch (key)
            {
                case "HEAD":
                    _head = value;
                    break;

                case "branch":
                    if (value is not null)
                    {
                        // "refs/heads/main" becomes "main", and any other ref is kept whole.
                        _branch = value.StartsWith("refs/heads/", StringComparison.Ordinal)
                            ? value["refs/heads/".Length..]
                            : value;
                    }

                    break;

                case "detached":
                    _detached = true;
                    break;

                case "bare":
                    _bare = true;
                    break;

                case "locked":
                    _locked = true;
                    // "locked" with no value or an empty one both leave the reason null.
                    _lockReason = string.IsNullOrEmpty(value) ? null : value;
                    break;

                case "prunable":
                    _prunable = true;
                    _prunableReason = string.IsNullOrEmpty(value) ? null : value;
                    break;
            }
        }

        /// <summary>
        /// A bare entry's HEAD is dropped, and the final false is the current flag.
        /// </summary>
        public GitWorktreeInfo Build(bool isMain) =>
            new(
                path,
                _bare ? null : _head,
                _branch,
                _detached,
                _bare,
                _locked,
                _lockReason,
                _prunable,
                _prunableReason,
                isMain,
                false);
    }
}
