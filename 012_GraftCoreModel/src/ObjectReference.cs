using System;
using System.Runtime.CompilerServices;

namespace Graft.Core.Model;

/// <summary>
/// Says either that an object is null, or names the object either as the name of an import or one of a sequence of
/// name as they'd appear in the scoped list of exports.
/// </summary>
public sealed record ObjectReference
{
    /// <summary>
    /// Private so every instance comes from Import, Export or Null, which keeps non-null references
    /// from ever having an empty name list.
    /// </summary>
    private ObjectReference(ObjectReferenceKind kind, EquatableArray<string> names)
    {
        Kind = kind;
        Names = names;
    }

    /// <summary>Whether this is a null reference, an import reference, or an export reference.</summary>
    public ObjectReferenceKind Kind { get; }

    /// <summary>
    /// The basic name, then additional parts as necessary to distinguish inner exports.
    /// </summary>
    public EquatableArray<string> Names { get; }

    /// <summary>
    /// Throws if no names are given or any name is null or empty.
    /// </summary>
    public static ObjectReference Import(params ReadOnlySpan<string> names) =>
        Create(ObjectReferenceKind.Import, names);

    public static ObjectReference Export(params ReadOnlySpan<string> names) =>
        Create(ObjectReferenceKind.Export, names);

    /// <summary>The null reference.</summary>
    public static ObjectReference Null { get; } =
        new(ObjectReferenceKind.Null, EquatableArray.Create(ReadOnlySpan<string>.Empty));

    public override string ToString()
    {
        // Export names join with slashes, e.g. Export("Graph", "Node") prints "Export:Graph/Node".
        return Kind == ObjectReferenceKind.Null ? "Null" : $"{Kind}:{string.Join("/", Names)}";
    }

    /// <summary>
    /// Rejects empty lists here; only Null may carry zero names, so Names is non-empty for every
    /// import or export.
    /// </summary>
    private static ObjectReference Create(ObjectReferenceKind kind, ReadOnlySpan<string> names)
    {
        if (names.IsEmpty) {
            throw new ArgumentException("A non-null reference needs at least one name.", nameof(names));
        }

        foreach (var name in names) {
            ArgumentException.ThrowIfNullOrEmpty(name, nameof(names));
        }

        return new(kind, EquatableArray.Create(names));
    }
};
