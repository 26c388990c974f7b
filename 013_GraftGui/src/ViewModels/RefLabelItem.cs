/*
 * Turns a git ref label into display flags: each comparison sets at most one of the five kind
 * flags, none for any other kind. IsGrouped is set through init and keeps grouped branch labels
 * out of IsHumanBranch.
 */
using Graft.Core.Git;

namespace Graft.Gui.ViewModels;

/// <summary>コミット行に添える名前ラベル。原本の意味 (HEAD / 枝 / 遠隔 / タグ / 退避) ごとに書体・色を分ける。</summary>
public sealed class RefLabelItem
{
    public RefLabelItem(GitRefLabel label)
    {
        Name = label.Name;
        IsHead = label.Kind == GitRefKind.Head;
        IsBranch = label.Kind == GitRefKind.Branch;
        IsRemote = label.Kind == GitRefKind.RemoteBranch;
        IsTag = label.Kind == GitRefKind.Tag;
        IsStash = label.Kind == GitRefKind.Stash;
    }

    public string Name { get; }

    public bool IsHead { get; }

    public bool IsBranch { get; }

    public bool IsRemote { get; }

    public bool IsTag { get; }

    public bool IsStash { get; }

    /// <summary>まとめた線の枝名かどうか。ラベル行もノード行も同じ表示モデルを通るので、行の向きとは独立して持つ。</summary>
    public bool IsGrouped { get; init; }

    /// <summary>人が見る枝の名前。</summary>
    public bool IsHumanBranch => IsBranch && !IsGrouped;
}
