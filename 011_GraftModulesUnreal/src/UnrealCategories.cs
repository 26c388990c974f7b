using Graft.Core.Diff;

namespace Graft.Modules.Unreal;

/// <summary>
/// Unreal property categories. Node layout saved inside graphs is cosmetic:
/// moving a node in the editor must not count as a content change or a
/// merge conflict.
/// </summary>
public static class UnrealCategories
{
    /// <summary>
    /// Names are matched as property names; a name listed here is ignored in diffs and conflicts
    /// wherever it appears.
    /// </summary>
    public static PropertyCategories Value { get; } = new(
        layout: [
            // Node/graph editor layout.
            "NodePosX", "NodePosY", "NodeWidth", "NodeHeight", "CommentColor",
            "bColorCommentBubble", "bCommentBubbleVisible", "bCommentBubblePinned"],
        editorState: [
            // Editor session state: open documents, category order, node
            // ids, compiler messages. Not game content.
            "LastEditedDocuments", "CategorySorting", "NodeGuid", "ErrorMsg",
            "ErrorType", "bHasCompilerMessage",
        ],
        unordered: ["Nodes"]);
}
