using Graft.Application.Assets;
using Graft.Core.Diff;
using Graft.Core.Formats;
using Graft.Core.Model;

using Graft.Gui.Localization;

namespace Graft.Gui.ViewModels;

/// <summary>
/// A resolved diff, rendered as change cards instead of text lines — the GUI's
/// format-appropriate view. Each card names one exported object and lists what
/// changed in it; the summary strip tallies the whole diff at a glance.
///
/// <para>
/// This is a grouping, not a rendering: <see cref="AssetDiff"/> stays the single
/// contract, and the card layout is derived from it here. Content, layout, and
/// unattributed changes are separate results, so that placement noise and
/// service rows never bury the edits that matter.
/// </para>
/// </summary>
/// <param name="Chips">The summary strip: what the whole diff amounts to.</param>
/// <param name="Content">Property and wiring changes, one card per export.</param>
/// <param name="Layout">Placement changes, one card per export.</param>
/// <param name="Service">
/// Changes that could not be attributed to an export — imports, schema, issues.
/// </param>
public sealed record AssetDiffCards(
    IReadOnlyList<DiffChipItem> Chips,
    IReadOnlyList<ExportCardItem> Content,
    IReadOnlyList<ExportCardItem> Layout,
    IReadOnlyList<ExportCardItem> Service)
{
    /// <summary>Empty cards: an unparsed package, or one the host could not render.</summary>
    public static AssetDiffCards Empty { get; } = new(
        Chips: Array.Empty<DiffChipItem>(),
        Content: Array.Empty<ExportCardItem>(),
        Layout: Array.Empty<ExportCardItem>(),
        Service: Array.Empty<ExportCardItem>());

    /// <summary>Total service rows, for the section header.</summary>
    public int ServiceCount => Service.Sum(c => c.Rows.Count);

    /// <summary>
    /// Wiring rendered as node trees, one per export whose graph actually
    /// changed — the pin changes in <see cref="Content"/> drawn as a diagram
    /// instead of lines. Empty when nothing re-wired.
    /// </summary>
    public IReadOnlyList<NodeGraphItem> Graphs { get; init; } = Array.Empty<NodeGraphItem>();

    /// <summary>Whether there is any wiring diagram to show.</summary>
    public bool HasGraphs => Graphs.Count > 0;

    /// <summary>Cards are equal when every list holds the same items in the same order.</summary>
    public bool Equals(AssetDiffCards? other)
        => other is not null
           && Chips.SequenceEqual(other.Chips)
           && Content.SequenceEqual(other.Content)
           && Layout.SequenceEqual(other.Layout)
           && Service.SequenceEqual(other.Service)
           && Graphs.SequenceEqual(other.Graphs);

    /// <summary>
    /// Only the list counts are hashed. Cards that are equal always have equal counts, so this
    /// stays consistent with Equals, which compares every list item by item, Graphs included.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Chips.Count, Content.Count, Layout.Count, Service.Count);

    /// <summary>
    /// Builds the cards from a structural diff.
    ///
    /// <para>
    /// The grouping is format-agnostic: the format chooses only the wording, so
    /// a Niagara diff's components render under the same Content / Layout
    /// contract as a UE graph's exports — the label just isn't "Content".
    /// </para>
    /// </summary>
    public static AssetDiffCards Build(AssetDiff diff, DiffTerms? terms = null)
    {
        // A null diff throws at once rather than producing empty cards. Empty is the value for a
        // package with nothing to show.
        ArgumentNullException.ThrowIfNull(diff);

        // When no terms are given, the generic wording is used. The noun is appended to
        // localization keys, so "Diff.Added" plus the noun names the key for the added card's
        // title.
        var noun = Noun(terms ?? DiffTerms.Generic);
        var loc = Localizer.Current;

        // One added or removed real export is rarely worth its own card: bulky
        // functions (UserConstructionScript, EventGraphs) each carry hundreds of
        // intermediate pins that all show as added/removed. The export list,
        // the node map, and the on-disk comparison surface still show them
        // individually. `HasContentChanges` keeps unanalyzed imports/class
        // defs (analysis gap rows) out of both sets.
        var changedGroup = diff.Exports.Where(e => e.HasContentChanges).ToList();

        var content = changedGroup
            .Where(e => e.Change is ChangeKind.Changed)
            .Select(e => Group(e, ChangeCategory.Content, false))
            .ToList();

        // All added exports share one card, created only when there is at least one. It is
        // appended after the per-export modified cards, so Content reads modified first, then
        // added, then removed.
        var added = changedGroup.Where(e => e.Change is ChangeKind.Added).ToList();
        if (added.Count > 0)
        {
            content.Add(new ExportCardItem(
                Title: loc["Diff.Added" + noun],
                Detail: string.Empty,
                Rows: added.Select(e => Row(
                    "+",
                    Short(AssetDiffRowItem.ExportName(e.Path)),
                    AssetDiffRowItem.ClassOf(e),
                    null,
                    loc["Diff.New"],
                    ChangeKind.Added,
                    false)).ToList(),
                IsAdded: true, IsRemoved: false, IsChanged: false, IsLink: false, IsMuted: false));
        }

        // All removed exports share one card, created only when there is at least one. Old shows
        // the localized "present" word and New is left empty, mirroring the added card.
        var removed = changedGroup.Where(e => e.Change is ChangeKind.Removed).ToList();
        if (removed.Count > 0)
        {
            content.Add(new ExportCardItem(
                Title: loc["Diff.Removed" + noun],
                Detail: string.Empty,
                Rows: removed.Select(e => Row(
                    "−",
                    Short(AssetDiffRowItem.ExportName(e.Path)),
                    AssetDiffRowItem.ClassOf(e),
                    loc["Diff.Present"],
                    null,
                    ChangeKind.Removed,
                    false)).ToList(),
                IsAdded: false, IsRemoved: true, IsChanged: false, IsLink: false, IsMuted: false));
        }

        // Placement is its own card rather than a section of Content: layout is
        // routinely half a diff on its own, and reading it as part of "what changed
        // in this object" is how editor noise gets mistaken for a real edit.
        var layout = diff.Exports
            .Where(e => e.Has(ChangeCategory.Layout) && e.Change is ChangeKind.Changed)
            .Select(e => Group(e, ChangeCategory.Layout, muted: false))
            .ToList();

        // Service cards come only from modified exports. Added or removed exports never get a
        // service card, even when they carry service changes.
        var service = diff.Exports
            .Where(e => e.Has(ChangeCategory.EditorState) && e.Change is ChangeKind.Changed)
            .Select(e => Group(e, ChangeCategory.EditorState, muted: true))
            .ToList();

        // Real renames of objects the native `=` line rewrote by folder move
        // (widget assets get these): the join key changed, so they read as
        // removed+added above — here they read as the rename they are.
        if (!diff.RecreatedExports.IsEmpty)
            service.Add(new ExportCardItem(
                Title: loc["Diff.Recreated"],
                Detail: loc["Diff.RecreatedHint"],
                Rows: diff.RecreatedExports.Select(r => Row(
                    "=",
                    AssetDiffRowItem.ExportName(r.Old),
                    null,
                    null,
                    AssetDiffRowItem.ExportName(r.New),
                    null,
                    true)).ToList(),
                IsAdded: false, IsRemoved: false, IsChanged: false, IsLink: false, IsMuted: true));

        // Objects a vocab hasn't taught the analyzer to read: their bytes are
        // real changes, but nothing here could be compared, so they must not
        // hide behind a green diff. The hex comparison still has them.
        var unanalyzed = diff.Exports.Where(e => !e.HasAnalyzedChanges).ToList();
        // This list is taken from all exports, not only those with content changes. An export can
        // therefore appear here and also on a content card.
        if (unanalyzed.Count > 0)
            service.Add(new ExportCardItem(
                Title: loc["Diff.Unanalyzed"],
                Detail: loc["Diff.UnanalyzedHint"],
                Rows: unanalyzed.Select(e => Row(
                    "?",
                    AssetDiffRowItem.ExportName(e.Path),
                    AssetDiffRowItem.ClassOf(e),
                    null,
                    null,
                    null,
                    true)).ToList(),
                IsAdded: false, IsRemoved: false, IsChanged: false, IsLink: false, IsMuted: true));

        // Graphs is set through init after construction, and NodeGraphItem builds it from the same
        // diff.
        return new AssetDiffCards(
            Chips: BuildChips(diff, noun),
            Content: content,
            Layout: layout,
            Service: service)
        {
            Graphs = NodeGraphItem.Build(diff),
        };
    }

    /// <summary>The format's word for the object a card describes.</summary>
    private static string Noun(DiffTerms terms) => terms.CardNoun;

    /// <summary>
    /// The summary strip: what this diff amounts to, so a reviewer knows before
    /// reading a card. Counts real changes only — a node re-wiring is shown once,
    /// on its card, not twice (the output/input pair it assembles is not a third
    /// change, it is the same one looked at from both ends).
    /// </summary>
    private static List<DiffChipItem> BuildChips(AssetDiff diff, string noun)
    {
        var loc = Localizer.Current;
        var chips = new List<DiffChipItem>();

        // Analysis-gap rows (an import the reader surfaced but the native diff
        // didn't produce) are neither changes nor renames, so they are not
        // counted here.
        var real = diff.Exports.Where(e => e.HasContentChanges).ToList();
        // Added, removed and modified are counted from the same filtered list as the cards, so the
        // chip totals match the rows on the added, removed and modified cards.
        var modified = real.Count(e => e.Change is ChangeKind.Changed);
        var added = real.Count(e => e.Change is ChangeKind.Added);
        var removed = real.Count(e => e.Change is ChangeKind.Removed);
        var properties = real.Sum(e => e.Properties.Count(p => p.Category is ChangeCategory.Content));
        // Only Link parts in the Content category count as re-wiring. Type, value, flag and id
        // changes on pins are not counted here.
        var rewired = real.Sum(e => e.Pins.Count(p => p.Category is ChangeCategory.Content && p.Part is PinChangeKind.Link));
        // Unlike the counts above, this counts every export that has a Position change, taken from
        // all of diff.Exports. That includes exports that are added, removed or have no content
        // change.
        var moved = diff.Exports.Count(e => e.Has(ChangeCategory.Layout));

        // The strip order is fixed: changed, added, removed, properties, links, layout. A chip is
        // added only when its count is above zero, so a diff with no changes gives an empty strip.
        if (modified > 0)
            chips.Add(new DiffChipItem(loc.Format("Diff.ChangedChip", loc.Plural("Count." + noun, modified)), false, false, true, false, false));
        if (added > 0)
            chips.Add(new DiffChipItem("+" + loc.Plural("Count." + noun, added), true, false, false, false, false));
        if (removed > 0)
            chips.Add(new DiffChipItem("−" + loc.Plural("Count." + noun, removed), false, true, false, false, false));
        if (properties > 0)
            chips.Add(new DiffChipItem(loc.Plural("Count.Properties", properties), false, false, false, false, false));
        if (rewired > 0)
            chips.Add(new DiffChipItem(loc.Plural("Count.Links", rewired), false, false, false, true, false));
        if (moved > 0)
            chips.Add(new DiffChipItem(loc.Format("Diff.LayoutChip", loc.Plural("Count.Nodes", moved)), false, false, false, false, true));

        return chips;
    }

    /// <summary>One export's changes, gathered under a single category.</summary>
    private static ExportCardItem Group(ExportDiff export, ChangeCategory category, bool muted)
    {
        var loc = Localizer.Current;

        var rows = new List<CardRowItem>();

        // Top-level field changes exist only on Content cards, and they come before property and
        // pin rows.
        if (category is ChangeCategory.Content)
            foreach (var field in export.ChangedFields)
                rows.Add(Row(
                    "~",
                    field,
                    null,
                    AssetDiffRowItem.FieldValue(export.Old, field),
                    AssetDiffRowItem.FieldValue(export.New, field),
                    ChangeKind.Changed,
                    muted));

        // Property paths under this export start with the export's property path plus one
        // separator character, and the + 1 skips that separator. For example, prefix "Door.Mesh"
        // and path "Door.Mesh.Color" give "Color". Paths that do not start with the prefix keep
        // their full path.
        var prefix = export.Path.Properties.Value;
        foreach (var p in export.Properties.Where(p => p.Category == category))
        {
            // Card header is the export label; repeating the instance prefix here is noise.
            var shortPath = AssetDiffRowItem.ShortenKeys(p.Path.Value.StartsWith(prefix, System.StringComparison.Ordinal)
                ? p.Path.Value[(prefix.Length + 1)..]
                : p.Path.Value);
            // The type comes from the new value when present, otherwise from the old one. A
            // removed property still names its type, and the row gets no type only when both sides
            // are null.
            rows.Add(Row(
                AssetDiffRowItem.MarkerOf(p.Change),
                shortPath,
                TypeOf(p.New ?? p.Old), // the populated side names the type on a change
                Display(p.Old),
                Display(p.New),
                p.Change,
                muted));
        }

        foreach (var p in export.Pins.Where(p => p.Category == category))
        {
            // Any pin part not listed here falls back to the general pin label, so a row is always
            // labelled.
            rows.Add(Row(
                AssetDiffRowItem.MarkerOf(p.Change),
                p.PinName,
                p.Part switch
                {
                    PinChangeKind.Link  => loc["Diff.PinLink"],
                    PinChangeKind.Type  => loc["Diff.PinType"],
                    PinChangeKind.DefaultValue => loc["Diff.PinValue"],
                    PinChangeKind.Flags => loc["Diff.PinFlags"],
                    PinChangeKind.Identity    => loc["Diff.PinId"],
                    _                   => loc["Diff.Pin"],
                },
                p.Part is PinChangeKind.Identity ? null : Blank(p.Old),
                p.Part is PinChangeKind.Identity ? loc["Diff.New"] : Blank(p.New),
                p.Change,
                muted));
        }

        // Reader-tag properties whose bytes moved but whose decoded reading matched the base.
        if (category is ChangeCategory.Content && export.UnanalyzedDataChanged)
            rows.Add(Row("?", loc["Diff.NativeData"], null, null, null, null, true));

        // Whether any of this card's pins were re-wired.
        var wired = export.Pins.Any(p => p.Category == category && p.Part is PinChangeKind.Link);

        // A muted card is never expanded and never wired. An unmuted card is either wired, which
        // leaves it collapsed so its diagram carries the change, or expanded, never both.
        return new ExportCardItem(
            Title: Short(AssetDiffRowItem.ExportName(export.Path)),
            Detail: AssetDiffRowItem.ClassOf(export) ?? string.Empty,
            Rows: rows,
            IsAdded: false,
            IsRemoved: false,
            IsChanged: !muted && !wired,
            IsLink: !muted && wired,
            IsMuted: muted);
    }

    /// <summary>
    /// Only object references are cut down to their last path segment. Every other value keeps its
    /// full formatted text. A null value stays null, so the row shows that side as absent.
    /// </summary>
    private static string? Display(PropertyValue? value)
        => value is null
            ? null
            : value is ObjectValue
                ? Short(PropertyValueFormatter.Format(value))
                : PropertyValueFormatter.Format(value);

    /// <summary>The type a property value declares, for the type filter.</summary>
    private static string? TypeOf(PropertyValue? value) => value switch
    {
        ScalarValue s => s.Kind.ToString(),
        StructValue s => s.StructType,
        ArrayValue => "Array",
        SetValue => "Set",
        MapValue => "Map",
        ObjectValue => "Object",
        RawValue r => r.TypeName,
        _ => null,
    };

    /// <summary>What an absent value is written as, so it is never just missing.</summary>
    private static string? Blank(string? value) => value is null ? null : value.Length == 0 ? "—" : value;

    /// <summary>The segment after the last separator, for a compact heading.</summary>
    private static string Short(string path)
    {
        // Returns the text after the last '/'. For example, "Game/Maps/Door" gives "Door". A path
        // with no '/' is returned whole.
        var i = path.LastIndexOf('/');
        return i < 0 ? path : path[(i + 1)..];
    }

    /// <summary>One card row; a muted row carries no change highlight.</summary>
    private static CardRowItem Row(string marker, string label, string? type, string? old, string? @new, ChangeKind? change, bool muted)
        => new CardRowItem(
            marker,
            label,
            old,
            @new,
            !muted && change == ChangeKind.Added,
            !muted && change == ChangeKind.Removed,
            !muted && change == ChangeKind.Changed,
            muted,
            type);
}
