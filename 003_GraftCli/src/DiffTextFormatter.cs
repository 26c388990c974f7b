using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Graft.Application.Assets;
using Graft.Application.Repositories;
using Graft.Core.Diff;
using Graft.Core.Formats;
using Graft.Core.Git;
using Graft.Core.Model;
using Graft.Core.Text;

namespace Graft.Cli;

/// <summary>
/// Turns a file-scoped diff view into the text shown by <c>graft diff</c>: a plain patch for text, and a per-export
/// summary for an asset.
/// </summary>
internal static class DiffTextFormatter
{
    /// <summary>
    /// Writes <paramref name="view"/> under the path heading <c>graft diff</c> always prints.
    /// </summary>
    public static void Write(TextWriter writer, string path, FileDiffView view, bool showAll)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(view);

        writer.WriteLine(path);

        // Only an asset view that carries a diff gets the summary; an asset view without one falls
        // through to the hunks or the message like any other file.
        if (view.Kind == FileDiffViewKind.Asset && view.Asset is { Diff: { } diff } result)
        {
            WriteAsset(writer, diff, AssetDiffSummary.Describe(result), showAll, result.Terms);
            return;
        }

        if (view.Hunks.Count > 0)
        {
            WriteHunks(writer, view.Hunks);
            return;
        }

        // Reached when there is no asset diff and no hunks, so the view's message stands in for
        // the whole body.
        writer.WriteLine(view.Message);
    }

    private static void WriteHunks(TextWriter writer, IReadOnlyList<GitDiffHunk> hunks)
    {
        foreach (GitDiffHunk hunk in hunks)
        {
            // The section text after the closing @@ is optional; the leading space is added only
            // when there is one, so an empty section leaves no trailing blank.
            string section = hunk.Section.Length == 0 ? string.Empty : " " + hunk.Section;

            // Formatted in the invariant culture so the hunk header numbers never pick up
            // culture-specific digits or separators.
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"@@ -{hunk.OldStart},{hunk.OldCount} +{hunk.NewStart},{hunk.NewCount} @@{section}"));

            foreach (GitDiffLine line in hunk.Lines)
            {
                // Any kind other than added or removed, context lines included, gets a space so
                // every body line keeps the one-column prefix of a unified patch.
                char prefix = line.Kind switch
                {
                    GitDiffLineKind.Added => '+',
                    GitDiffLineKind.Removed => '-',
                    _ => ' ',
                };

                writer.WriteLine(prefix + line.Text);
            }
        }
    }

    private static void WriteAsset(TextWriter writer, AssetDiff diff, string summary, bool showAll, DiffTerms terms)
    {
        writer.WriteLine(summary);

        // These kinds have no per-export detail to list, so only the summary line is written.
        if (diff.Kind is DiffKind.Identical or DiffKind.Unparsed)
        {
            return;
        }

        List<ExportDiff> changed = diff.Exports.Where(static e => e.HasContentChanges).ToList();

        if (changed.Count > 0)
        {
            writer.WriteLine();
            writer.WriteLine(Texts.FormatInvariant("Cli.DiffTextFormatter.101", terms.Plural, changed.Count));

            foreach (ExportDiff export in changed)
            {
                WriteContentExport(writer, export);
            }
        }

        WriteCategory(writer, diff, ChangeCategory.Layout, Texts.Get("Cli.DiffTextFormatter.102"));

        int quietByEditorState = diff.Exports.Count(static e => e.Has(ChangeCategory.EditorState));
        // Exports with no analyzed change are counted or listed separately, since their change is
        // not explained by any category.
        List<ExportDiff> unanalyzed = diff.Exports.Where(static e => e.HasAnalyzedChanges == false).ToList();

        if (showAll == false)
        {
            // Without showAll, editor-state changes, recreated exports and unexplained exports collapse
            // into one total; an export with an editor-state change that is also unexplained counts in
            // both terms.
            int quiet = quietByEditorState + diff.RecreatedExports.Count + unanalyzed.Count;

            if (quiet > 0)
            {
                writer.WriteLine();
                writer.WriteLine(Texts.FormatInvariant("Cli.DiffTextFormatter.103", quiet));
            }

            return;
        }

        // Editor-state changes, recreations and unexplained exports are listed in full only when showAll
        // is set.
        WriteCategory(writer, diff, ChangeCategory.EditorState, Texts.Get("Cli.DiffTextFormatter.104"));

        if (diff.RecreatedExports.IsEmpty == false)
        {
            writer.WriteLine();
            writer.WriteLine(Texts.FormatInvariant("Cli.DiffTextFormatter.105", diff.RecreatedExports.Count));

            foreach (ExportRename rename in diff.RecreatedExports)
            {
                writer.WriteLine($"  = {rename.Old} → {rename.New}");
            }
        }

        if (unanalyzed.Count > 0)
        {
            writer.WriteLine();
            writer.WriteLine(Texts.FormatInvariant("Cli.DiffTextFormatter.106", unanalyzed.Count));

            foreach (ExportDiff export in unanalyzed)
            {
                writer.WriteLine($"  ? {export.Path}{ClassSuffix(export)}");
            }
        }
    }

    /// <summary>
    /// One export with content changes: a one-line <c>+</c>/<c>-</c> for an export that appeared or disappeared,
    /// otherwise its changed record fields, its content properties and pins, and a line for unanalyzed data that
    /// changed.
    /// </summary>
    private static void WriteContentExport(TextWriter writer, ExportDiff export)
    {
        switch (export.Change)
        {
            case ChangeKind.Added:
                writer.WriteLine($"+ {export.Path}{ClassSuffix(export)}");
                break;

            case ChangeKind.Removed:
                writer.WriteLine($"- {export.Path}{ClassSuffix(export)}");
                break;

            default:
                foreach (string field in export.ChangedFields)
                {
                    // Old and New are both dereferenced here, so an export with changed fields is
                    // assumed to exist on both sides whenever its change is neither added nor
                    // removed.
                    writer.WriteLine($"  {export.Path}.{field}: {FieldValue(export.Old!, field)} → {FieldValue(export.New!, field)}");
                }

                WriteProperties(writer, export, ChangeCategory.Content);

                if (export.UnanalyzedDataChanged)
                {
                    writer.WriteLine(Texts.Format("Cli.DiffTextFormatter.107", export.Path));
                }

                break;
        }
    }

    /// <summary>
    /// Writes the exports that carry changes of one category, under a heading with their count.
    /// </summary>
    private static void WriteCategory(TextWriter writer, AssetDiff diff, ChangeCategory category, string title)
    {
        List<ExportDiff> exports = diff.Exports.Where(e => e.Has(category)).ToList();

        if (exports.Count == 0)
        {
            return;
        }

        writer.WriteLine();
        writer.WriteLine(Invariant($"{title}: {exports.Count}"));

        foreach (ExportDiff export in exports)
        {
            WriteProperties(writer, export, category);
        }
    }

    /// <summary>
    /// The properties and pins of one export that fall into <paramref name="category"/>: a <c>path = value</c> line
    /// under a <c>+</c> / <c>-</c> marker for one that appeared or disappeared, and an old-to-new line for one that
    /// changed.
    /// </summary>
    private static void WriteProperties(TextWriter writer, ExportDiff export, ChangeCategory category)
    {
        foreach (PropertyChange property in export.Properties.Where(p => p.Category == category))
        {
            switch (property.Change)
            {
                case ChangeKind.Added:
                    writer.WriteLine($"+ {property.Path} = {PropertyValueFormatter.Format(property.New)}");
                    break;

                case ChangeKind.Removed:
                    writer.WriteLine($"- {property.Path} = {PropertyValueFormatter.Format(property.Old)}");
                    break;

                default:
                    writer.WriteLine($"  {property.Path}: {PropertyValueFormatter.Format(property.Old)} → {PropertyValueFormatter.Format(property.New)}");
                    break;
            }
        }

        foreach (PinChange pin in export.Pins.Where(p => p.Category == category))
        {
            string marker = pin.Change switch
            {
                ChangeKind.Added => "+ ",
                ChangeKind.Removed => "- ",
                _ => "  ",
            };

            // For a pin that appeared or disappeared only one side is set, so the coalesce picks
            // whichever exists; a changed pin shows both.
            writer.WriteLine(pin.Change != ChangeKind.Changed
                ? $"{marker}{pin.Path} = {pin.New ?? pin.Old}"
                : $"{marker}{pin.Path}: {pin.Old} → {pin.New}");
        }
    }

    /// <summary>
    /// The short class of an export in parentheses, appended to a bare export change; empty when the class is
    /// unknown.
    /// </summary>
    private static string ClassSuffix(ExportDiff export)
    {
        AssetExport? reference = export.New ?? export.Old;

        // Only the last name is shown, e.g. names [Script, Engine, Actor] give " (Actor)".
        return reference is { Class: { Names.Count: > 0 } class_ } ? " (" + class_.Names[^1] + ")" : string.Empty;
    }

    /// <summary>
    /// The rendering of one of the changed record fields -- class, super, template or object flags --
    /// named the way <see cref="ExportDiff.ChangedFields"/> lists it.
    /// </summary>
    private static string FieldValue(AssetExport export, string field) => field switch
    {
        "Class" => Reference(export.Class),
        "Super" => Reference(export.Super),
        "Template" => Reference(export.Template),
        _ => "0x" + export.ObjectFlags.ToString("X", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// The rendering of an object reference: its names joined by <c>/</c>, or <c>None</c> for the null reference.
    /// </summary>
    private static string Reference(ObjectReference reference) => reference.Kind == ObjectReferenceKind.Null
        ? "None"
        : string.Join("/", reference.Names);

    /// <summary>
    /// Renders <paramref name="text"/> in the invariant culture.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
