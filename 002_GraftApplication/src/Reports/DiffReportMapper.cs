using Graft.Application.Assets;
using Graft.Application.Repositories;
using Graft.Core.Git;
using Graft.Core.Text;

namespace Graft.Application.Reports;

/// <summary>
/// Maps the read model (<see cref="FileDiffView"/>) to the <c>graft.diff/v1</c> report contract — pure and deterministic
/// (no I/O; the view is already read). Hunks come straight from <see cref="FileDiffView.Hunks"/>, mapped one-to-one into
/// <see cref="HunkDto"/> with line kinds as stable enum names; the asset diff DTO contract
/// is reused as-is from <see cref="AssetDiffDtoMapper"/>. <see cref="Unchanged"/> builds the false-difference
/// <c>unchanged</c> report for a path without a view.
/// </summary>
public static class DiffReportMapper
{
    /// <summary>The shared <c>unchanged</c> report for a path without a view (no difference); <paramref name="command"/>
    /// selects the discriminator and, for <c>"show"</c>, the message.</summary>
    public static DiffReport Unchanged(string path, string command = "diff")
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(command);
        return new(
            1,
            command,
            path,
            "unchanged",
            "ok",
            HasDifferences: false,
            Message: command == "show" ? Texts.Get("App.DiffReportMapper.63") : Texts.Get("App.AssetDiffSummary.14"),
            Asset: null,
            Hunks: null);
    }

    /// <summary>
    /// Maps one file's view to a diff report. Only a Text view with at least one hunk gets Hunks,
    /// and only an Asset view whose status is Ok with a diff gets Asset.
    /// </summary>
    public static DiffReport Map(string path, FileDiffView view, string command = "diff")
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(command);
        var asset = view.Asset;
        var type = TypeOf(view.Kind);
        // An Asset view reports "ok" when its status is Ok or when the view has no asset at all;
        // only a non-Ok status surfaces its enum name.
        var status = view.Kind switch
        {
            FileDiffViewKind.Asset when asset is not null && asset.Status != AssetDiffStatus.Diffed => EnumNames.Of(asset.Status),
            FileDiffViewKind.TooLarge => "tooLarge",
            FileDiffViewKind.Failed => "failed",
            _ => "ok",
        };
        // Both Ok status and a non-null Diff are required, which is what makes the null-forgiving
        // asset!.Diff! uses below hold.
        var hasAssetDiff = view.Kind == FileDiffViewKind.Asset && asset is { Status: AssetDiffStatus.Diffed, Diff: not null };
        var hunks = view.Kind == FileDiffViewKind.Text && view.Hunks.Count > 0 ? view.Hunks.Select(MapHunk).ToList() : null;
        // Unchanged and Equivalent asset diffs count as no difference. Every other case counts as
        // differing, including TooLarge, Failed and an Asset view without a completed diff.
        var hasDifferences = view.Kind switch
        {
            FileDiffViewKind.Text => view.Hunks.Count > 0,
            FileDiffViewKind.Asset when hasAssetDiff => asset!.Diff!.Kind is not (Graft.Core.Diff.DiffKind.Identical or Graft.Core.Diff.DiffKind.ResavedOnly),
            _ => true,
        };
        // The view's own message wins; only when it is null does an Asset view with an asset fall
        // back to the summary.
        return new DiffReport(ReportSchema.Version, command, path, type, status, hasDifferences, view.Message ?? (view.Kind == FileDiffViewKind.Asset && asset is not null ? AssetDiffSummary.Describe(asset) : null), hasAssetDiff ? AssetDiffDtoMapper.Map(asset!.Diff!) : null, hunks);
    }

    /// <summary>
    /// Asset maps to "asset", and every other kind uses its stable enum name.
    /// </summary>
    private static string TypeOf(FileDiffViewKind kind) => kind == FileDiffViewKind.Asset ? "asset" : EnumNames.Of(kind);

    private static HunkDto MapHunk(GitDiffHunk hunk) =>
        new(hunk.OldStart, hunk.OldCount, hunk.NewStart, hunk.NewCount, hunk.Section, hunk.Lines.Select(l => new HunkLineDto(EnumNames.Of(l.Kind), l.Text, l.OldLineNumber, l.NewLineNumber)).ToList());
}
