/*
 * Writes a plain-text merge summary: a header with the path and optional format name, one line per
 * taken change with its source, the auto-resolved count if any, then each conflict with its base,
 * ours and theirs values and its resolution.
 */
using Graft.Application.Assets;
using Graft.Core.Merge;
using Graft.Core.Text;

namespace Graft.Cli;

/// <summary>
/// Prints the factual merge description: the changes taken, the auto-resolved count and each
/// conflict with its three sides and its resolution.
/// </summary>
internal static class MergeTextFormatter
{
    public static void Write(TextWriter writer, string displayPath, AssetMerge merge, string? formatName)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(displayPath);
        ArgumentNullException.ThrowIfNull(merge);

        // The format name is appended in parentheses with a leading space only when one is known.
        writer.WriteLine(Texts.Format("Cli.MergeTextFormatter.146", displayPath, formatName is null ? string.Empty : $" ({formatName})"));
        writer.WriteLine(Texts.FormatInvariant("Cli.MergeTextFormatter.147", merge.Changes.Count));
        foreach (MergeChange change in merge.Changes)
        {
            writer.WriteLine($"  ~ {change.Path.Value}  [{MergeTerms.Source(change)}]");
        }

        if (merge.AutoResolvedCount > 0)
        {
            writer.WriteLine(Texts.FormatInvariant("Cli.MergeTextFormatter.148", merge.AutoResolvedCount));
        }

        // With no conflicts a single notice ends the output, skipping the conflict count line.
        if (merge.Conflicts.Count == 0)
        {
            writer.WriteLine(Texts.Get("Cli.ConflictsTextFormatter.99"));
            return;
        }

        writer.WriteLine(Texts.FormatInvariant("Cli.MergeTextFormatter.149", merge.Conflicts.Count, merge.UnresolvedCount));
        foreach (MergeConflict conflict in merge.Conflicts)
        {
            string? category = MergeTerms.Category(conflict.Category);
            // The category is appended lower-cased in parentheses only when MergeTerms.Category
            // gives one.
            writer.WriteLine($"  ! {conflict.Path.Value}  {MergeTerms.Kind(conflict.Kind)}{(category is null ? string.Empty : $" ({category.ToLowerInvariant()})")}");
            writer.WriteLine(Texts.Format("Cli.MergeTextFormatter.150", MergeTerms.Of(conflict, MergeSide.Base)));
            writer.WriteLine(Texts.Format("Cli.MergeTextFormatter.151", MergeTerms.Of(conflict, MergeSide.Ours)));
            writer.WriteLine(Texts.Format("Cli.MergeTextFormatter.152", MergeTerms.Of(conflict, MergeSide.Theirs)));
            // The resolution side is lower-cased; the extra default text is passed only for
            // unresolved conflicts, resolved ones get an empty string.
            writer.WriteLine(Texts.Format("Cli.MergeTextFormatter.153", MergeTerms.Side(conflict.Resolution).ToLowerInvariant(), conflict.IsResolved ? string.Empty : Texts.Get("Cli.Merge.Default")));
        }
    }
}
