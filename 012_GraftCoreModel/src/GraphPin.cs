namespace Graft.Core.Model;

/// <summary>Which container a pin's type is wrapped in.</summary>
public enum ContainerType
{
    None = 0,
    Array = 1,
    Set = 2,
    Map = 3,
}

/// <summary>A pin of a graph node: its type, its default and the pins it links to.</summary>
public sealed record GraphPin
{
    public string Name { get; init; } = string.Empty;
    public string PinId { get; init; } = string.Empty;
    public PinDirection Direction { get; init; }
    public string Category { get; init; } = string.Empty;
    public string? SubCategory { get; init; }
    public ObjectReference SubCategoryObject { get; init; } = ObjectReference.Null;
    public ContainerType ContainerType { get; init; }
    public string? ValueCategory { get; init; }
    public string? ValueSubCategory { get; init; }
    public ObjectReference ValueSubCategoryObject { get; init; } = ObjectReference.Null;
    public bool IsReference { get; init; }
    public bool IsConst { get; init; }
    public bool IsWeakPointer { get; init; }
    public bool IsUObjectWrapper { get; init; }
    public ObjectReference MemberParent { get; init; } = ObjectReference.Null;
    public string? MemberName { get; init; }
    public string DefaultValue { get; init; } = string.Empty;
    public ObjectReference DefaultObject { get; init; } = ObjectReference.Null;
    public string DefaultText { get; init; } = string.Empty;
    public EquatableArray<PinLink> LinkedTo { get; init; }
    public uint Flags { get; init; }
}
