using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Avalonia;
using Graft.Application.Assets;
using Graft.Core.Diff;
using Graft.Core.Formats;
using Graft.Core.Model;
using Graft.Gui.Localization;

namespace Graft.Gui.ViewModels;

/// <summary>
/// One row behind an asset-diff card: a change category or an individual export.
/// Everything is pre-formatted presentation so the view binds and styles without logic;
/// translation and property inspection stay in the application over time, the GUI only
/// decides how a row looks (git-graph convention: green added, red removed, yellow changed).
/// </summary>
/// <remarks>
/// Record, not class, deliberately: card rows are rebuilt wholesale on every staging refresh
/// while the selection usually did not change. Value equality lets DynamicRow treat the fresh
/// collection as unchanged (real expander state survives) and the card treat the same
/// selection as unchanged (the ScrollViewer height cap is not reset under the user's mouse,
/// which is what made the "property changes" list shake).
/// </remarks>
public sealed record AssetDiffRowItem
{
    private const double IndentStep = 20.0;

    private readonly Thickness _indent;
    private readonly string _marker;
    private readonly string _text;
    private readonly string? _detail;
    private readonly bool _isAdded;
    private readonly bool _isRemoved;
    private readonly bool _isChanged;
    private readonly bool _isHeader;
    private readonly bool _isMuted;

    private AssetDiffRowItem(int level, string marker, string text, string? detail,
        ChangeKind? change, bool isHeader, bool isMuted)
    {
        _indent = new Thickness(level * IndentStep, 0, 0, 0);
        _marker = marker;
        _text = text;
        _detail = detail;
        _isAdded = change == ChangeKind.Added;
        _isRemoved = change == ChangeKind.Removed;
        _isChanged = change == ChangeKind.Changed;
        _isHeader = isHeader;
        _isMuted = isMuted;
    }

    public Thickness Indent => _indent;

    public string Marker => _marker;

    public string Text => _text;

    public string? Detail => _detail;

    public bool IsAdded => _isAdded;

    public bool IsRemoved => _isRemoved;

    public bool IsChanged => _isChanged;

    public bool IsHeader => _isHeader;

    public bool IsMuted => _isMuted;

    /// <summary>Builds the rows for a package diff: changed exports are listed first with
    /// their field and property detail; the per-category groups afterwards cover material
    /// (layout, graph wires) and ignored (editor state) findings.</summary>
    /// <param name="showService">Whether service findings (editor state, identity, move) are
    /// shown at all; when off they are omitted entirely rather than listed muted.</param>
    public static IReadOnlyList<AssetDiffRowItem> Build(AssetDiff diff, bool showService, DiffTerms? terms = null)
    {
        ArgumentNullException.ThrowIfNull(diff);
        var rows = new List<AssetDiffRowItem>();
        var changed = diff.Exports.Where(e => e.HasContentChanges).ToList();
        if (changed.Count > 0)
        {
            // The resource key is composed from the noun, so each DiffTerms.CardNoun needs a
            // matching "Rows.Changed…" entry.
            rows.Add(Header(Localizer.Current.Format("Rows.Changed" + (terms ?? DiffTerms.Generic).CardNoun, changed.Count)));
            foreach (var export in changed)
                AddExport(rows, export, ChangeCategory.Content, muted: false);
        }

        AddCategory(rows, diff, ChangeCategory.Layout, Localizer.Current["Rows.Layout"], muted: false);
        if (!showService)
            return rows;
        // Shown muted, never removed: editor state swings pin layout and must stay visible
        // as a signal, it is only downgraded out of RebuildNeeded.
        AddCategory(rows, diff, ChangeCategory.EditorState, Localizer.Current["Rows.EditorState"], muted: true);
        // Recreated exports and unanalyzed exports are service-level output and are reached only
        // when showService is true.
        if (!diff.RecreatedExports.IsEmpty)
        {
            rows.Add(Header(Localizer.Current.Format("Rows.Recreated", diff.RecreatedExports.Count)));
            foreach (var rename in diff.RecreatedExports)
                rows.Add(new AssetDiffRowItem(0, "=",
                    ExportName(rename.Old) + " → " + ExportName(rename.New), null, null, false, true));
        }

        // Exports counted here may also have appeared above under content, layout or service.
        var unanalyzed = diff.Exports.Where(e => !e.HasAnalyzedChanges).ToList();
        if (unanalyzed.Count > 0)
        {
            rows.Add(Header(Localizer.Current.Format("Rows.Unanalyzed", unanalyzed.Count)));
            foreach (var export in unanalyzed)
                rows.Add(new AssetDiffRowItem(0, "?", ExportName(export.Path), ClassOf(export), null, false, true));
        }

        return rows;
    }

    private static void AddCategory(List<AssetDiffRowItem> rows, AssetDiff diff, ChangeCategory category,
        string title, bool muted)
    {
        var exports = diff.Exports.Where(e => e.Has(category)).ToList();
        if (exports.Count == 0)
            return;
        rows.Add(Header($"{title}: {exports.Count}"));
        foreach (var export in exports)
            AddExport(rows, export, category, muted);
    }

    private static void AddExport(List<AssetDiffRowItem> rows, ExportDiff export, ChangeCategory category, bool muted)
    {
        // Only the content pass marks an export with its own add/remove/change kind; other
        // categories always show it as "~" changed, because the export itself was not added or
        // removed by them.
        var header = category == ChangeCategory.Content;
        rows.Add(new AssetDiffRowItem(0,
            header ? MarkerOf(export.Change) : "~",
            ExportName(export.Path),
            ClassOf(export),
            muted ? null : (header ? export.Change : ChangeKind.Changed),
            false,
            muted));
        // Package-wide context ("8 exports renumbered") is noise per export - visible in
        // package properties; the export card stays about the export.
        if (export.Change != ChangeKind.Changed)
            return;
        // Presentation transform text comes from the shared PropertyValueFormatter:
        // the same vocabulary the CLI reports print.
        if (header)
        {
            // Changed fields are listed only in the content pass, so layout and service passes do
            // not repeat them.
            foreach (var field in export.ChangedFields)
                rows.Add(new AssetDiffRowItem(1, "~", $"{field}: {FieldValue(export.Old, field)} → {FieldValue(export.New, field)}",
                    null, ChangeKind.Changed, false, false));
        }

        var dataPrefix = export.Path.Properties.Value;
        foreach (var property in export.Properties.Where(p => p.Category == category))
        {
            var path = property.Path.Value;
            // Strips the export's properties prefix plus one separator character, so a path
            // "P.Data.Speed" under prefix "P.Data" becomes "Speed"; paths outside the prefix are
            // kept whole.
            var name = ShortenKeys(path.StartsWith(dataPrefix, StringComparison.Ordinal)
                ? path[(dataPrefix.Length + 1)..]
                : path);
            var text = property.Change switch
            {
                ChangeKind.Added => name + " = " + PropertyValueFormatter.Format(property.New),
                ChangeKind.Removed => name + " = " + PropertyValueFormatter.Format(property.Old),
                _ => name + ": " + PropertyValueFormatter.Format(property.Old) + " → " + PropertyValueFormatter.Format(property.New),
            };
            rows.Add(new AssetDiffRowItem(1, MarkerOf(property.Change), text, null,
                muted ? null : property.Change, false, muted));
        }

        foreach (var pin in export.Pins.Where(p => p.Category == category))
            rows.Add(new AssetDiffRowItem(1, MarkerOf(pin.Change), PinText(pin), null, muted ? null : pin.Change, false, muted));
        if (header && export.UnanalyzedDataChanged)
            rows.Add(new AssetDiffRowItem(1, "?", Localizer.Current["Rows.NativeData"], null, null, false, true));
    }

    private static string PinText(PinChange pin) => pin.Part switch
    {
        PinChangeKind.Link => Localizer.Current.Format("Rows.PinLink", pin.PinName, pin.New ?? pin.Old),
        PinChangeKind.Pin => Localizer.Current.Format("Rows.Pin", pin.PinName, pin.New ?? pin.Old),
        PinChangeKind.Type => Localizer.Current.Format("Rows.PinType", pin.PinName, pin.Old, pin.New),
        PinChangeKind.DefaultValue => Localizer.Current.Format("Rows.PinDefault", pin.PinName, Empty(pin.Old), Empty(pin.New)),
        PinChangeKind.Flags => Localizer.Current.Format("Rows.PinFlags", pin.PinName, pin.Old, pin.New),
        _ => Localizer.Current.Format("Rows.PinGuid", pin.PinName),
    };

    /// <summary>
    /// Map keys are unreadable identifiers; shorten every long bracketed key segment
    /// to […] while keeping short keys.
    /// </summary>
    internal static string ShortenKeys(string name)
    {
        var builder = new StringBuilder();
        int depth = 0, start = 0;
        // Text after an unmatched '[' is dropped, since depth never returns to 0; a stray ']' at
        // depth 0 drives depth negative and suppresses output after it.
        for (int i = 0; i < name.Length; i++)
        {
            // Bracket depth is tracked so nested keys stay inside one segment; the segment start
            // is taken only when entering depth 0 to 1.
            if (name[i] == '[' && depth++ == 0)
                start = i;
            if (name[i] == ']' && --depth == 0)
                builder.Append(i - start <= 24 ? name[start..(i + 1)] : "[…]");
            else if (depth == 0)
                builder.Append(name[i]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Empty pin defaults read as a dash so "old → new" never shows a blank side.
    /// </summary>
    private static string Empty(string? value) => string.IsNullOrEmpty(value) ? "—" : value;

    internal static string MarkerOf(ChangeKind change) => change switch
    {
        ChangeKind.Added => "+",
        ChangeKind.Removed => "−",
        _ => "~",
    };

    private static AssetDiffRowItem Header(string text)
        => new(0, string.Empty, text, null, null, isHeader: true, isMuted: false);

    internal static string ExportName(ModelPath path)
    {
        // Export[17] -> 17: the raw id is enough identification in this window.
        const string Prefix = "Export[";
        // Only the exact "Export[…]" form is shortened, e.g. "Export[17]" becomes "17"; any other
        // path shows in full.
        return path.Value.StartsWith(Prefix, StringComparison.Ordinal) && path.Value.EndsWith(']')
            ? path.Value[Prefix.Length..^1]
            : path.Value;
    }

    internal static string? ClassOf(ExportDiff export)
    {
        var deserialized = export.New ?? export.Old;
        // Prefers the new side so removed exports still name a class from the old side; the last
        // name segment is the short class name.
        return deserialized?.Class?.Names.Count > 0 ? deserialized.Class.Names[^1] : null;
    }

    internal static string FieldValue(AssetExport export, string field) => field switch
    {
        "Class" => Reference(export.Class),
        "Super" => Reference(export.Super),
        "Template" => Reference(export.Template),
        _ => "0x" + export.ObjectFlags.ToString("X", CultureInfo.InvariantCulture),
    };

    private static string Reference(ObjectReference reference)
        => reference.Kind == ObjectReferenceKind.Null ? "None" : string.Join("/", reference.Names);
}
