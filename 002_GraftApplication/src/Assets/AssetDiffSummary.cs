using System.Text;
using Graft.Core.Diff;
using Graft.Core.Formats;
using Graft.Core.Text;

namespace Graft.Application.Assets;

/// <summary>
/// Describes one asset diff in domain language. The format supplies the vocabulary for its nodes
/// through its diff terms; this class builds the sentence from it. The count is of exports
/// because, in an asset, a node is one of them.
/// </summary>
public static class AssetDiffSummary
{
    public static string Describe(AssetDiffResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A status of OK without a diff is handled like a failure, falling back to a generic text
        // when no message is given.
        if (result.Status != AssetDiffStatus.Diffed || result.Diff is null)
        {
            return result.Message ?? Texts.Get("App.AssetDiffSummary.13");
        }

        var diff = result.Diff;
        var terms = result.Terms;

        var lead = diff.Kind switch
        {
            DiffKind.Unparsed => Texts.Get("App.AssetDiffSummary.16") + diff.UnparsedReason,
            DiffKind.UnanalyzedOnly => Texts.Get("App.AssetDiffSummary.17"),
            DiffKind.EditorStateOnly => terms.EditorStateOnly,
            DiffKind.LayoutOnly => terms.LayoutOnly,
            _ => DescribeContent(diff, terms),
        };

        // An unparsed asset is described by its lead alone.
        return diff.Kind is DiffKind.Unparsed
            ? lead
            : lead + DescribeRest(diff);
    }

    /// <summary>
    /// What a content diff is, with the per-category counts so a glance says more than the verdict.
    /// The node count is the exports that changed; each node in turn counts its own edits, so the
    /// numbers here are the modifications by kind, not a recount.
    /// </summary>
    private static string DescribeContent(AssetDiff diff, DiffTerms terms)
    {
        // Exports without content changes are left out, so the counts below all refer to the same
        // set of nodes.
        var changed = diff.Exports.Where(e => e.HasContentChanges).ToList();
        var added = changed.Count(e => e.Change == ChangeKind.Added);
        var modified = changed.Count(e => e.Change == ChangeKind.Changed);
        var propsModified = changed.Sum(e => e.Properties.Count(p => p.Category == ChangeCategory.Content));
        // Only pin edits in the modified category are counted; added pins are kept apart from
        // every other kind of pin edit so each gets its own clause.
        var pinsAdded = changed.Sum(e => e.Pins.Count(p => p.Category == ChangeCategory.Content && p.Part == PinChangeKind.Pin && p.Change == ChangeKind.Added));
        var pinsOther = changed.Sum(e => e.Pins.Count(p => p.Category == ChangeCategory.Content && !(p.Part == PinChangeKind.Pin && p.Change == ChangeKind.Added)));

        var head = Texts.FormatInvariant("App.AssetDiffSummary.18", terms.Many, changed.Count, added, modified, propsModified);

        var extras = new StringBuilder();
        if (pinsAdded > 0)
        {
            extras.Append(Texts.FormatInvariant("App.AssetDiffSummary.19", pinsAdded));
        }

        if (pinsOther > 0)
        {
            extras.Append(Texts.FormatInvariant("App.AssetDiffSummary.20", pinsOther));
        }

        // An empty builder adds nothing, so with no pin edits the sentence is the head followed by
        // the closing full stop.
        return head + extras + ".";
    }

    /// <summary>
    /// What the content summary does not already say: the catch-all's other categories, the pieces
    /// the artifact keeps apart from its content, and the nodes no stable path answered for.
    /// </summary>
    private static string DescribeRest(AssetDiff diff)
    {
        var sb = new StringBuilder();

        var moved = diff.Exports.Count(e => e.Has(ChangeCategory.Layout));
        // A layout-only diff already says as much in its lead, so the move count would repeat it;
        // every other kind still reports moves.
        if (moved > 0 && diff.Kind != DiffKind.LayoutOnly)
        {
            sb.Append(Texts.FormatInvariant("App.AssetDiffSummary.21", moved));
        }

        var editorPart = diff.Exports.Count(e => e.Has(ChangeCategory.EditorState));
        var unanalyzed = diff.Exports.Count(e => !e.HasAnalyzedChanges);

        var details = new List<string>();
        // An editor-state-only diff names this in its lead, so the count is added only when it
        // sits beside other changes.
        if (editorPart > 0 && diff.Kind != DiffKind.EditorStateOnly)
        {
            details.Add(Texts.FormatInvariant("App.AssetDiffSummary.22", editorPart));
        }

        // A metadata-only diff skips the unanalysed count, which would otherwise qualify its own
        // lead.
        if (unanalyzed > 0 && diff.Kind != DiffKind.UnanalyzedOnly)
        {
            details.Add(Texts.FormatInvariant("App.AssetDiffSummary.23", unanalyzed));
        }

        if (!diff.RecreatedExports.IsEmpty)
        {
            details.Add(Texts.FormatInvariant("App.AssetDiffSummary.24", diff.RecreatedExports.Count));
        }

        // The detail clause appears only when at least one detail exists, so a diff with nothing
        // extra ends at the content sentence.
        if (details.Count > 0)
        {
            sb.Append(Texts.Get("App.AssetDiffSummary.25")).Append(string.Join(", ", details)).Append('.');
        }

        return sb.ToString();
    }

    private static string Invariant(FormattableString text) =>
        text.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
