using System.Text.Json;

namespace Graft.Application.Reports;

// Reports backs its enum-valued fields (Operation, Source, Class, Kind, ChangeType, the merge
// conflict enums...) with the domain's own enum types, and persists them as lower camelCase
// strings. Spelled enum identifiers are PascalCase, and Enum.ToString() hands back that
// PascalCase spelling, so without this helper the on-disk format would silently be the
// identifier names instead of the lower-camelCase wire contract.
public static class EnumNames
{
    /// <summary>
    /// JsonNamingPolicy.CamelCase lowercases only the leading uppercase run, so "ChangeType"
    /// becomes "changeType". Flags combinations come out as one comma-joined string.
    /// </summary>
    public static string Of<T>(T value) where T : struct, Enum => JsonNamingPolicy.CamelCase.ConvertName(value.ToString());
}
