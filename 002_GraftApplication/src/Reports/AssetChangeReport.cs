/*
 * Builds a Markdown comment body that summarizes a commit's changed assets. Build sorts the
 * entries into three groups: diffs with real content changes, diffs that only record a resave,
 * editor state or identity, and entries with no diff at all. It writes a heading with the first
 * group's count, one section per changed file through AppendFile, a one-line list of quiet files,
 * a "Not compared" list and a count of other files. AppendFile turns each export's content changes
 * into bullet lines, caps them at MaxLinesPerFile and appends a layout count. Code wraps every
 * path, name and value in backticks.
 */
using System.Globalization;
using System.Text;
using Graft.Application.Assets;
using Graft.Core.Diff;
using Graft.Core.Git;

namespace Graft.Application.Reports;

/// <summary>Renders an asset-content diff as the commit-comment body.</summary>
public static class AssetChangeReport {
    /// <summary>Lines rendered per changed file before the overflow is summarized.</summary>
    /// <remarks>A monolithic asset can carry thousands of exports; an uncapped listing
    /// would drown the comment it is meant to make readable.</remarks>
    public const int MaxLinesPerFile = 30;

    /// <summary>Builds the report for a commit's changed assets.</summary>
    /// <param name="assets">The commit's asset entries and their diffs.</param>
    /// <param name="otherFiles">Changed files of every other kind.</param>
    public static string Build(
        IReadOnlyList<(GitCommitFile File, AssetDiffResult Result)> assets,
        int otherFiles) {
        // A null list throws here, while an otherFiles value of zero or below only drops the
        // closing line.
        ArgumentNullException.ThrowIfNull(assets);

        var text = new StringBuilder();

        // The three filters split the input into separate groups: Diff is either null or has a
        // Kind that IsQuiet accepts or rejects, so each entry lands in exactly one group, in input
        // order.
        IReadOnlyList<(GitCommitFile File, AssetDiffResult Result)> modified = [.. assets.Where(
            (AssetEntry) => AssetEntry.Result.Diff is { } AssetDiff && !IsQuiet(AssetDiff.Kind))];

        IReadOnlyList<(GitCommitFile File, AssetDiffResult Result)> quiet = [.. assets.Where(
            (AssetEntry) => AssetEntry.Result.Diff is { } AssetDiff && IsQuiet(AssetDiff.Kind))];

        IReadOnlyList<(GitCommitFile File, AssetDiffResult Result)> unreadable = [.. assets.Where(
            (AssetEntry) => AssetEntry.Result.Diff is null)];

        // The heading counts only the modified group; with two modified, one quiet and one
        // unreadable entry it reads "### Assets: 2 changed".
        text.Append(CultureInfo.InvariantCulture, $"### Assets: {modified.Count} changed").AppendLine();

        foreach ((GitCommitFile File, AssetDiffResult Result) Entry in modified) {
            (GitCommitFile ChangedFile, AssetDiffResult Result) = Entry;

            // The null-forgiving operator relies on the modified filter, which kept only entries
            // with a non-null Diff.
            AppendFile(text, ChangedFile, Result.Diff!);
        }

        // Quiet files share one comma-joined line instead of getting a section each.
        if (quiet.Count > 0) {
            _ = text.AppendLine()
                    .Append("No content changes (resaved or editor state only): ")
                    .AppendJoin(", ", quiet.Select((AssetEntry) => Code(AssetEntry.File.Path)))
                    .AppendLine();
        }

        if (unreadable.Count > 0) {
            _ = text.AppendLine().AppendLine("Not compared:");

            foreach ((GitCommitFile File, AssetDiffResult Result) Entry in unreadable) {
                (GitCommitFile ChangedFile, AssetDiffResult Result) = Entry;

                // The message is written as given, without the backtick wrapping that paths get.
                _ = text.Append(CultureInfo.InvariantCulture, $"- {Code(ChangedFile.Path)}: {Result.Message}").AppendLine();
            }
        }

        if (otherFiles > 0) {
            _ = text.AppendLine()
                    .Append(CultureInfo.InvariantCulture, $"Other changed files: {otherFiles}")
                    .AppendLine();
        }

        return text.ToString();
    }

    private static void AppendFile(StringBuilder text, GitCommitFile file, AssetDiff diff) {
        // A renamed file shows both paths, old then new.
        string label = file.OldPath is { } OldPath
                     ? Code(OldPath) + " → " + Code(file.Path)
                     : Code(file.Path);

        // Every kind other than Added or Deleted, including a rename, is reported as "modified".
        string verb = file.Kind switch {
            GitChangeKind.Added => "added",
            GitChangeKind.Deleted => "deleted",
            _ => "modified",
        };

        _ = text.AppendLine()
                .Append(CultureInfo.InvariantCulture, $"**{label}** — {verb}")
                .AppendLine();

        List<string> lines = [];

        // Only exports with content changes produce lines, and an export that changed only its
        // layout is counted further down instead.
        foreach (ExportDiff Export in diff.Exports.Where(
            (Export) => Export.HasContentChanges)) {
            // A removed export has no New side, so the name falls back to Old, and the operator
            // assumes at least one side is set.
            string Name = Code((Export.New ?? Export.Old)!.ObjectName);

            switch (Export.Change) {
                case ChangeKind.Added:
                    lines.Add($"- {Name}: object added");
                    break;
                case ChangeKind.Removed:
                    lines.Add($"- {Name}: object removed");
                    break;
                default:
                    // Property paths start with the export's own path, and the slice skips that
                    // prefix plus one separator character, so a 4-character prefix on a
                    // 10-character path leaves the last 5 characters as the field.
                    int PrefixLength = Export.Path.Properties.Value.Length;

                    foreach (PropertyChange Property in Export.Properties
                                                              .Where((PropertyChange) => PropertyChange.Category is ChangeCategory.Content)) {
                        string Field = Code(Property.Path.Value[(PrefixLength + 1) ..]);

                        // An added property has only a New value and a removed one only an Old, so
                        // each arm reads just the side it has.
                        lines.Add(Property.Change switch {
                            ChangeKind.Added => $"- {Name}.{Field} added: {Value(Property.New!)}",
                            ChangeKind.Removed => $"- {Name}.{Field} removed (was {Value(Property.Old!)})",
                            _ => $"- {Name}.{Field}: {Value(Property.Old!)} → {Value(Property.New!)}",
                        });
                    }

                    // Link edits and all other pin edits are reduced to at most one counted line
                    // each per export, not one line per pin.
                    List<PinChange> LinkEdits = [.. Export.Pins.Where(
                        (PinChange) => PinChange.Category is ChangeCategory.Content
                                       && PinChange.Part is PinChangeKind.Link)];

                    if (LinkEdits.Count > 0) {
                        lines.Add($"- {Name}: links changed ({LinkEdits.Count})");
                    }

                    int PinEdits = Export.Pins.Count(
                        (PinChange) => PinChange.Category is ChangeCategory.Content
                                       && PinChange.Part is not PinChangeKind.Link);

                    if (PinEdits > 0) {
                        lines.Add($"- {Name}: pins changed ({PinEdits})");
                    }

                    break;
            }
        }

        // The cap counts lines across all exports of the file, so 45 lines print 30 followed by "…
        // and 15 more".
        foreach (string Line in lines.Take(MaxLinesPerFile)) {
            _ = text.AppendLine(Line);
        }

        if (lines.Count > MaxLinesPerFile) {
            _ = text.Append(CultureInfo.InvariantCulture, $"- … and {lines.Count - MaxLinesPerFile} more")
                    .AppendLine();
        }

        // The layout count covers every export, including those with no content changes, and is
        // never cut by the cap.
        int LayoutChanged = diff.Exports.Count((Export) => Export.Has(ChangeCategory.Layout));

        if (LayoutChanged > 0) {
            _ = text.Append(CultureInfo.InvariantCulture, $"- graph layout changed in {LayoutChanged} object(s)")
                    .AppendLine();
        }
    }

    /// <summary>
    /// These three kinds count as "no content changes" for the quiet list.
    /// </summary>
    private static bool IsQuiet(DiffKind kind) =>
        kind is DiffKind.Identical or DiffKind.ResavedOnly or DiffKind.EditorStateOnly;

    /// <summary>
    /// The formatter receives a limit of 120 before the result is wrapped as code.
    /// </summary>
    private static string Value(Core.Model.PropertyValue value) =>
        Code(PropertyValueFormatter.Format(value, 120));

    /// <summary>
    /// Backticks inside the text become apostrophes, so the text cannot end the code span early.
    /// </summary>
    private static string Code(string text) => "`" + text.Replace("`", "'", StringComparison.Ordinal) + "`";
}
