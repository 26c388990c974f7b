/*
 * Turns a parsed pin type into an EdGraphPinType struct value whose named properties carry the raw
 * fields, with object indices resolved to object references through the supplied resolver. The
 * member-reference sub-struct is always added. The terminal value-type sub-struct is added only
 * when the raw type has a value category, which the parser sets for container kind 3.
 */
using Graft.Core.Model;
using UAssetAPI.UnrealTypes;

namespace Graft.Modules.Unreal.UAssetApi;

internal static class PinTypeMapper
{
    public static StructValue ToValue(RawPinType type, ReferenceResolver references)
    {
        var properties = new List<AssetProperty>
        {
            new("PinCategory", ScalarValue.Name(type.Category)),
            new("PinSubCategory", ScalarValue.Name(type.SubCategory)),
            new("PinSubCategoryObject", new ObjectValue(Resolve(references, type.SubCategoryObject))),
            new("ContainerType", ScalarValue.UInt8(type.Container)),
            new("bIsReference", ScalarValue.Bool(type.IsReference)),
            new("bIsConst", ScalarValue.Bool(type.IsConst)),
            new("bIsWeakPointer", ScalarValue.Bool(type.IsWeakPointer)),
            new("bIsUObjectWrapper", ScalarValue.Bool(type.IsUObjectWrapper)),
        };
        properties.Add(new AssetProperty("PinSubCategoryMemberReference", new StructValue("SimpleMemberReference",
            EquatableArray.Create(
                new AssetProperty("MemberParent", new ObjectValue(Resolve(references, type.MemberParent))),
                new AssetProperty("MemberName", ScalarValue.Name(type.MemberName)),
                new AssetProperty("MemberGuid", ScalarValue.String(type.MemberGuid.ToString("D")))))));
        if (type.ValueCategory is not null)
            properties.Add(new AssetProperty("PinValueType", new StructValue("EdGraphTerminalType",
                EquatableArray.Create(
                    new AssetProperty("TerminalCategory", ScalarValue.Name(type.ValueCategory)),
                    new AssetProperty("TerminalSubCategory", ScalarValue.Name(type.ValueSubCategory ?? string.Empty)),
                    new AssetProperty("TerminalSubCategoryObject", new ObjectValue(Resolve(references, type.ValueSubCategoryObject)))))));
        return new StructValue("EdGraphPinType", EquatableArray.ToEquatableArray(properties));
    }

    /// <summary>
    /// The raw int is wrapped as an FPackageIndex, so the resolver reads it by UAssetAPI's
    /// package-index sign convention.
    /// </summary>
    public static ObjectReference Resolve(ReferenceResolver references, int index) => references.Resolve(new FPackageIndex(index));
}
