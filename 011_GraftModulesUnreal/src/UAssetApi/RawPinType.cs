namespace Graft.Modules.Unreal.UAssetApi;

/// <summary>
/// An FEdGraphPinType. The three object fields are indices into the object table -
/// which is why a pin's shape cannot be compared without the tables it indexes.
/// </summary>
internal sealed record RawPinType(
    string Category,
    string SubCategory,
    int SubCategoryObject,
    byte Container,
    string? ValueCategory,
    string? ValueSubCategory,
    int ValueSubCategoryObject,
    bool IsReference,
    bool IsWeakPointer,
    int MemberParent,
    string MemberName,
    Guid MemberGuid,
    bool IsConst,
    bool IsUObjectWrapper)
{
    /// <summary>Every object index a pin references, in a fixed order.</summary>
    public IEnumerable<int> Indices => [SubCategoryObject, ValueSubCategoryObject, MemberParent];
}
