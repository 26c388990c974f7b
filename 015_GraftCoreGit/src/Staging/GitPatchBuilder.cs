using System.Globalization;
using System.Text;

namespace Graft.Core.Git.Staging;

/// <summary>
/// Converts a user's selection of diff lines into a valid <c>git apply</c> patch. One
/// renderer serves all three operations; they differ only in which diff they select from
/// and whether the patch is applied in reverse.
/// </summary>
public static class GitPatchBuilder
{
    /// <summary>
    /// Builds the patch. <paramref name="selections"/> drives the build directly: an entry
    /// with <see langword="null"/> line indexes takes its whole hunk, a listed hunk takes
    /// exactly the listed lines (exclusion is implicit), and a hunk that appears more than
    /// once has its selections folded in.
    /// </summary>
    /// <param name="mode">
    /// Which operation the patch is for, and so its direction: staging applies forwards,
    /// unstaging and discarding apply in reverse.
    /// </param>
    public static GitPatchBuildResult Build(
        GitPatchSource source,
        IReadOnlyList<GitPatchSelection> selections,
        GitPatchMode mode)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(selections);

        // Unstage works on the index-against-HEAD diff and the other two modes on the working-tree
        // diff. Pairing a mode with the wrong diff is a caller error, so it throws rather than
        // returning a failed result.
        if (mode == GitPatchMode.Unstage != source.IsStaged)
        {
            throw new ArgumentException(
                "Unstage needs the index-against-HEAD diff; stage and discard need the " +
                "working-tree-against-index diff.",
                nameof(mode));
        }

        var reverse = mode != GitPatchMode.Stage;
        var normalized = Normalize(source, selections, out var error);
        if (normalized is null)
        {
            return GitPatchBuildResult.Fail(error);
        }

        var body = new StringBuilder();
        var totalOld = 0;
        var totalNew = 0;

        // Running displacement introduced by applying *these same hunks* in the same
        // direction, accumulated over earlier hunks so each renumbered `@@` range lines up
        // with where git will actually find its context in the file being patched.
        var cumulative = 0;

        foreach (var (hunkIndex, selected) in normalized)
        {
            var hunk = source.Hunks[hunkIndex];
            var built = BuildHunk(hunk, selected, reverse);
            if (built.Error is not null)
            {
                return GitPatchBuildResult.Fail(built.Error);
            }

            // A hunk that yields no selected changes is left out entirely, so it adds nothing to
            // the counts or to the running displacement.
            if (built.ChangeCount == 0)
            {
                continue;
            }

            // In reverse the patch is written against the new side, so the new side's numbers are
            // the ones git will look for in the file.
            var hunkStart = reverse ? hunk.NewStart : hunk.OldStart;
            var hunkCount = reverse ? hunk.NewCount : hunk.OldCount;
            var writtenOld = reverse ? built.OldCount : built.NewCount;

            // git / GNU patch read "start" as the line *after which* the change goes in a
            // zero-count side, so an empty-sided hunk sits a position past its line —
            // except at the top of the file, where position 0 is the start.
            var side = hunkCount == 0 ? (hunkStart + 1) : hunkStart;
            var position = side + cumulative;
            // A side that ends up with zero written lines takes the line before the change as its
            // start. Example: position 10 with nothing written on that side becomes start 9.
            var matchPosition = writtenOld == 0 ? position - 1 : position;
            // Only the side the patch is matched against can drift. Example: a hunk spanning 5
            // lines where 3 are written shifts every later hunk by -2.
            cumulative += writtenOld - hunkCount;

            // The matched side gets the renumbered start. The other side keeps the hunk's own
            // start, because git rebuilds that side from the match anyway.
            var oldStart = reverse ? matchPosition : hunkStart;
            var newStart = reverse ? hunkStart : matchPosition;
            body.Append(CultureInfo.InvariantCulture, $"@@ -{oldStart},{built.OldCount} +{newStart},{built.NewCount} @@");

            if (hunk.Section.Length > 0)
            {
                body.Append(' ').Append(hunk.Section);
            }

            body.Append('\n').Append(built.Text);

            totalOld += built.OldCount;
            totalNew += built.NewCount;
        }

        // An empty body means every selected hunk contributed nothing. That case fails instead of
        // producing a patch with a header only.
        if (body.Length == 0)
        {
            return GitPatchBuildResult.Fail(Graft.Core.Text.Texts.Get("Git.PatchBuilder.114"));
        }

        // The totals tell the header whether an added file has gained no old lines, or a deleted
        // file has kept no new ones.
        return new GitPatchBuildResult(Header(source, totalOld, totalNew) + body, Error: null);
    }

    private const string NoNewlineMarker = @"\ No newline at end of file" + "\n";

    /// <summary>
    /// Merges selections by hunk and validates the indexes. A hunk that appears twice is
    /// folded into one entry rather than emitted twice, because read-then-split callers
    /// legitimately produce that shape and the renderer would otherwise emit two entries
    /// for one hunk.
    /// </summary>
    private static SortedDictionary<int, HashSet<int>?>? Normalize(
        GitPatchSource source,
        IReadOnlyList<GitPatchSelection> selections,
        out string? error)
    {
        error = null;
        // A sorted dictionary emits hunks in ascending index order. The cumulative displacement in
        // Build depends on that order.
        var byHunk = new SortedDictionary<int, HashSet<int>?>();

        foreach (var selection in selections)
        {
            // Reported indexes are one-based for the user. Example: hunk index 0 is reported as 1.
            if (selection.HunkIndex < 0 || selection.HunkIndex >= source.Hunks.Count)
            {
                error = Graft.Core.Text.Texts.Format("Git.PatchBuilder.115", selection.HunkIndex + 1);
                return null;
            }

            var hunk = source.Hunks[selection.HunkIndex];
            if (selection.LineIndexes is null)
            {
                byHunk[selection.HunkIndex] = null;
                continue;
            }

            // Once a hunk is whole, later per-line entries for it are ignored. A later whole-hunk
            // entry always overrides earlier lines, because line 135 assigns null unconditionally.
            if (byHunk.TryGetValue(selection.HunkIndex, out var existing) && existing is null)
            {
                continue; // already whole-hunk; nothing a per-line entry adds.
            }

            // Line sets for a repeated hunk are unioned, and duplicate indexes collapse in the
            // set.
            var lines = existing ?? [];
            foreach (var index in selection.LineIndexes)
            {
                if (index < 0 || index >= hunk.Lines.Count)
                {
                    error = Graft.Core.Text.Texts.Format("Git.PatchBuilder.116", selection.HunkIndex + 1, index + 1);
                    return null;
                }

                // Context lines cannot be selected. They always render as context, so listing one
                // is reported as an error and not skipped silently.
                if (hunk.Lines[index].Kind == GitDiffLineKind.Context)
                {
                    error = Graft.Core.Text.Texts.Format("Git.PatchBuilder.117", index + 1, selection.HunkIndex + 1);
                    return null;
                }

                lines.Add(index);
            }

            byHunk[selection.HunkIndex] = lines;
        }

        return byHunk;
    }

    /// <summary>
    /// The file header. Identity always uses the two-path <c>/dev/null</c> creation form.
    /// Add/delete are declared with an explicit mode so <c>--cached</c> records the real
    /// mode instead of falling back to <c>100644</c>.
    /// </summary>
    private static string Header(GitPatchSource source, int oldLines, int newLines)
    {
        var oldName = QuotePath("a/" + source.Path);
        var newName = QuotePath("b/" + source.Path);

        // The add form is used only while no old lines are written. A partial add of an added file
        // has context lines on the old side and falls back to an ordinary header.
        var isNew = source.FileKind == GitPatchFileKind.Added && oldLines == 0;
        var isDeleted = source.FileKind == GitPatchFileKind.Deleted && newLines == 0;

        var sb = new StringBuilder();
        sb.Append("diff --git ").Append(oldName).Append(' ').Append(newName).Append('\n');

        if (isNew)
        {
            // If no mode is known, the regular non-executable file mode is used.
            sb.Append("new file mode ").Append(source.FileMode ?? "100644").Append('\n');
        }
        else if (isDeleted)
        {
            sb.Append("deleted file mode ").Append(source.FileMode ?? "100644").Append('\n');
        }

        // A trailing tab after a path that contains spaces marks where the name ends, so the
        // parser does not cut it at a space.
        var separator = source.Path.Contains(' ', StringComparison.Ordinal) ? "\t" : string.Empty;
        sb.Append("--- ").Append(isNew ? "/dev/null" : oldName).Append(separator).Append('\n');
        sb.Append("+++ ").Append(isDeleted ? "/dev/null" : newName).Append(separator).Append('\n');

        return sb.ToString();
    }

    /// <summary>Git's quoting for paths that need it: double quotes with C-style escapes.</summary>
    internal static string QuotePath(string path)
    {
        // A path with no quote, backslash or control character goes out unquoted.
        if (!path.Any(c => c is '"' or '\\' || char.IsControl(c)))
        {
            return path;
        }

        var sb = new StringBuilder("\"");
        foreach (var c in path)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (char.IsControl(c))
                    {
                        // Other control characters become three-digit octal escapes. Example:
                        // character 1 becomes \001.
                        sb.Append('\\').Append(Convert.ToString((int)c, 8).PadLeft(3, '0'));
                        break;
                    }

                    sb.Append(c);
                    break;
            }
        }

        return sb.Append('"').ToString();
    }

    private static BuiltHunk BuildHunk(GitDiffHunk hunk, HashSet<int>? selected, bool reverse)
    {
        var rendered = new List<(GitDiffLineKind Kind, GitDiffLine Line)>();
        var changeCount = 0;

        for (var i = 0; i < hunk.Lines.Count; i++)
        {
            var line = hunk.Lines[i];

            if (line.Kind == GitDiffLineKind.Context)
            {
                rendered.Add((GitDiffLineKind.Context, line));
                continue;
            }

            if (selected is null || selected.Contains(i))
            {
                rendered.Add((line.Kind, line));
                changeCount++;
                continue;
            }

            // Unselected change: kept as context only on the side the patch is written
            // against, so git finds the lines it expects there; otherwise it is elided.
            if (line.Kind == GitDiffLineKind.Added == reverse)
            {
                rendered.Add((GitDiffLineKind.Context, line));
            }
        }

        // When nothing is selected, the result is empty with no error, and Build skips the hunk.
        if (changeCount == 0)
        {
            return new BuiltHunk(string.Empty, 0, 0, 0, null);
        }

        // This check runs on the rendered lines, after unselected changes have been turned into
        // context or dropped. Those are the lines that decide where the marker lands.
        if (HasMisplacedNoNewline(rendered))
        {
            return new BuiltHunk(string.Empty, 0, 0, 0, Graft.Core.Text.Texts.Get("Git.PatchBuilder.118"));
        }

        var text = new StringBuilder();
        var writtenOld = 0;
        var writtenNew = 0;

        foreach (var (kind, line) in rendered)
        {
            text.Append(kind switch
            {
                GitDiffLineKind.Added => '+',
                GitDiffLineKind.Removed => '-',
                _ => ' ',
            });
            text.Append(line.Text);
            // The carriage return is put back before the newline, so files with CRLF endings still
            // match byte for byte.
            if (line.HasCarriageReturn)
            {
                text.Append('\r');
            }

            text.Append('\n');
            // The marker follows the line it belongs to, in the same place as in the source diff.
            if (line.NoNewlineAtEndOfFile)
            {
                text.Append(NoNewlineMarker);
            }

            // Context lines count on both sides, additions only on the new side and removals only
            // on the old side.
            if (kind != GitDiffLineKind.Added)
            {
                writtenOld++;
            }

            if (kind != GitDiffLineKind.Removed)
            {
                writtenNew++;
            }
        }

        return new BuiltHunk(text.ToString(), writtenOld, writtenNew, changeCount, null);
    }

    /// <summary>
    /// Rejects a lone no-trailing-newline marker that would land in the middle of a side,
    /// where GNU patch misplaces it instead of treating it as end-of-file.
    /// </summary>
    private static bool HasMisplacedNoNewline(List<(GitDiffLineKind Kind, GitDiffLine Line)> lines)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            if (!lines[i].Line.NoNewlineAtEndOfFile)
            {
                continue;
            }

            // Each side must end with the marked line. A line with the marker on one side is
            // misplaced if any line of the same side follows it. Context belongs to both sides.
            var trailing = lines.Skip(i + 1).Select(l => l.Kind).ToList();

            var misplaced = lines[i].Kind switch
            {
                GitDiffLineKind.Context => trailing.Count > 0,
                GitDiffLineKind.Removed =>
                    trailing.Any(k => k is GitDiffLineKind.Context or GitDiffLineKind.Removed),
                _ => trailing.Any(k => k is GitDiffLineKind.Context or GitDiffLineKind.Added),
            };

            if (misplaced)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// ChangeCount counts only selected changes. The written counts also include context lines.
    /// </summary>
    private sealed record BuiltHunk(string Text, int OldCount, int NewCount, int ChangeCount, string? Error);
}

/// <summary>
/// The shape-agnostic description of a file's diff that the patch builder works from, so
/// one renderer serves unstaged and staged hunks alike.
/// </summary>
public sealed record GitPatchSource(
    string Path,
    GitPatchFileKind FileKind,
    string? FileMode,
    bool IsStaged,
    IReadOnlyList<GitDiffHunk> Hunks);

/// <summary>A file's shape in the diff a patch is built from.</summary>
public enum GitPatchFileKind
{
    /// <summary>An ordinary change.</summary>
    Modified,

    /// <summary>An added file; selection offers exactly an add or abandon.</summary>
    Added,

    /// <summary>A deleted file; selection offers exactly a delete or abandon.</summary>
    Deleted,
}

/// <summary>
/// What a selection is for — the hunk operations, in the vocabulary the patch
/// builder needs.
/// </summary>
public enum GitPatchMode
{
    /// <summary>
    /// Unstaged drops, forward — working tree to <c>git apply --cached</c>.
    /// <see cref="GitPatchSelection.LineIndexes"/> are the lines the index drops.
    /// </summary>
    Stage,

    /// <summary>
    /// Staged drops, in reverse — HEAD through <c>git apply --cached --reverse</c>.
    /// <see cref="GitPatchSelection.LineIndexes"/> are the lines the index drops.
    /// </summary>
    Unstage,

    /// <summary>
    /// Unstaged drops, in reverse — the index through
    /// <c>git apply --reverse -3</c>. <see cref="GitPatchSelection.LineIndexes"/> are the
    /// lines the working tree drops.
    /// </summary>
    Discard,
}

/// <summary>One selection: a hunk, and which of its lines are selected.</summary>
public sealed record GitPatchSelection(
    int HunkIndex,
    IReadOnlyCollection<int>? LineIndexes = null);

/// <summary>A built patch, or why one could not be built.</summary>
public sealed record GitPatchBuildResult(string? Patch, string? Error)
{
    public bool Succeeded => Patch is not null;

    /// <summary>
    /// A failed result always has a null patch, so Succeeded is false.
    /// </summary>
    internal static GitPatchBuildResult Fail(string? error) => new(null, error);
}
