using System;
using System.Collections.Generic;

namespace Graft.Core.Diff;

/// <summary>
/// Classifies the changes of a property diff by property name: layout, editor state or content,
/// and which array properties have no meaningful element order.
/// </summary>
public sealed class PropertyCategories
{
    readonly HashSet<string> _layout;
    readonly HashSet<string> _editorState;
    readonly HashSet<string> _unordered;

    public PropertyCategories(IEnumerable<string> layout, IEnumerable<string> editorState, IEnumerable<string> unordered)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(editorState);
        ArgumentNullException.ThrowIfNull(unordered);

        // Ordinal comparison makes names case-sensitive: "Pos" and "pos" are different properties.
        _layout = new(layout, StringComparer.Ordinal);
        _editorState = new(editorState, StringComparer.Ordinal);
        _unordered = new(unordered, StringComparer.Ordinal);
    }

    /// <summary>
    /// Whether the named array property's element order carries no meaning.
    /// </summary>
    public bool IsUnordered(string propertyName)
    {
        ArgumentNullException.ThrowIfNull(propertyName);
        return _unordered.Contains(propertyName);
    }

    public ChangeCategory Of(string propertyName)
    {
        ArgumentNullException.ThrowIfNull(propertyName);
        // Layout is checked first, so a name listed both as layout and as editor state counts as
        // layout.
        if (_layout.Contains(propertyName))
        {
            return ChangeCategory.Layout;
        }

        if (_editorState.Contains(propertyName))
        {
            return ChangeCategory.EditorState;
        }

        // Any name in neither set, including an unknown one, is treated as content.
        return ChangeCategory.Content;
    }

    /// <summary>
    /// Nothing is flagged layout, editor state or unordered.
    /// </summary>
    public static PropertyCategories None { get; } = new(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
}
