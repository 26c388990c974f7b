/*
 * Turns a parsed asset package into a line-based text dump: a header naming the format, one line
 * per import, then one block per export. Build drives it; ImportLine and ExportLines render each
 * entry, and AppendProperty, PinText, Reference, Text and Escape render the values inside. Sorting
 * at every level makes the result independent of the order the asset stored things in. BinaryNote
 * stands apart, reducing content with no parsed model to its length and SHA-256 hash.
 */
using System.Security.Cryptography;
using System.Text;
using Graft.Core.Model;
using Graft.Core.Text;

namespace Graft.Application.Assets;

/// <summary>
/// Reduces a parsed asset to names sorted independently of serialization order.
/// </summary>
/// <remarks>
/// Imports, export blocks, and the lines within each export are sorted ordinally, so a reordered
/// file dumps the same. An export that did not parse is represented by a hash of its bytes, so two
/// different opaque exports never dump identically.
/// </remarks>
public static class AssetTextDump
{
    public static string Build(AssetPackage package, string formatName)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(formatName);

        var builder = new StringBuilder();
        builder.Append("# graft textconv: ").Append(formatName).Append('\n');
        foreach (var line in package.Imports.Select(ImportLine).Order(StringComparer.Ordinal))
        {
            builder.Append(line).Append('\n');
        }

        // Blocks are ordered by their header line first; the whole joined block breaks ties, so
        // two exports with equal headers still come out in a fixed order.
        foreach (var block in package.Exports.Select(ExportLines).OrderBy(b => b[0], StringComparer.Ordinal).ThenBy(b => string.Join('\n', b), StringComparer.Ordinal))
        {
            foreach (var line in block)
            {
                builder.Append(line).Append('\n');
            }
        }

        return builder.ToString();
    }

    /// <summary>The single deterministic line that replaces an unsupported blob's bytes in a dump.</summary>
    public static string BinaryNote(ReadOnlySpan<byte> content, string reason)
    {
        ArgumentNullException.ThrowIfNull(reason);
        string sha = Convert.ToHexStringLower(SHA256.HashData(content));
        return Texts.FormatInvariant("App.AssetTextDump.26", content.Length, sha, reason);
    }

    private static string ImportLine(AssetImport import)
    {
        // A null outer marks a top-level import, which prints its bare name; otherwise outer names
        // ["Game","Maps"] and name "Door" give "Game/Maps/Door".
        string outer = import.Outer.Kind == ObjectReferenceKind.Null ? import.ObjectName : string.Join('/', import.Outer.Names) + "/" + import.ObjectName;
        return $"import {outer} class={import.ClassPackage}.{import.ClassName}";
    }

    private static List<string> ExportLines(AssetExport export)
    {
        string name = export.ObjectName;
        string header = $"export {name} class={Reference(export.Class)} outer={Reference(export.Outer)} super={Reference(export.Super)} "
            + $"template={Reference(export.Template)} flags=0x{export.ObjectFlags:x8}";
        var lines = new List<string>();
        foreach (var property in export.Properties)
        {
            // Index 0 adds no suffix, so a property prints as "Speed" rather than "Speed[0]";
            // index 2 prints "Speed[2]".
            AppendProperty(lines, name, property.Name + (property.ArrayIndex > 0 ? $"[{property.ArrayIndex}]" : string.Empty), property.Value);
        }

        foreach (var pin in export.Pins)
        {
            lines.Add($"{name}.pin[{pin.Name}/{pin.Direction}] = {PinText(pin)}");
        }

        if (export.Status != ParseStatus.Parsed)
        {
            // A blob's truth is its bytes; two different opaque files must not dump identically.
            string sha = Convert.ToHexStringLower(SHA256.HashData(export.RawData.AsSpan()));
            // The line carries the failure reason, or the status name when no reason is set, plus
            // the byte count, and the hash is appended at the end.
            lines.Add(Texts.Format("App.AssetTextDump.27", name, Escape(export.FailureReason ?? export.Status.ToString()), export.RawData.Count) + sha);
        }

        // Sorting happens before the header goes in, so the header always stays first, and Build
        // can order blocks by element 0.
        lines.Sort(StringComparer.Ordinal);
        lines.Insert(0, header);
        return lines;
    }

    private static void AppendProperty(List<string> lines, string prefix, string path, PropertyValue value)
    {
        string full = prefix + "." + path;
        switch (value)
        {
            // A struct with fields is flattened into dotted paths such as "Door.Location.X"; an
            // empty struct falls through to the default case and becomes a single value line.
            case StructValue { Fields.Count: > 0 } structure:
                foreach (var field in structure.Fields)
                {
                    AppendProperty(lines, full, field.Name + (field.ArrayIndex > 0 ? $"[{field.ArrayIndex}]" : string.Empty), field.Value);
                }

                break;

            case SetValue set:
                // Items are sorted, so a set stored in a different order still dumps the same.
                lines.Add(full + " = {" + string.Join(", ", set.Items.Select(Text).Order(StringComparer.Ordinal)) + "}");
                break;

            default:
                lines.Add(full + " = " + Text(value));
                break;
        }
    }

    private static string PinText(GraphPin pin)
    {
        // Links are sorted, so their stored order does not change the pin's line.
        string links = string.Join(",", pin.LinkedTo.Select(l => Reference(l.Node) + "#" + l.PinName).Order(StringComparer.Ordinal));
        return $"category={pin.Category} sub={pin.SubCategory} subObject={Reference(pin.SubCategoryObject)} container={pin.ContainerType} "
            + $"default=\"{Escape(pin.DefaultValue)}\" defaultObject={Reference(pin.DefaultObject)} defaultText=\"{Escape(pin.DefaultText)}\" "
            + $"flags=0x{pin.Flags:x} links=[{links}]";
    }

    private static string Text(PropertyValue value)
    {
        return Escape(PropertyValueFormatter.Format(value, int.MaxValue));
    }

    private static string Reference(ObjectReference reference)
    {
        // A null reference prints "None"; any other prints its kind in lower case, a colon, and
        // its names joined by '/'.
        return reference.Kind == ObjectReferenceKind.Null ? "None" : $"{reference.Kind.ToString().ToLowerInvariant()}:{string.Join('/', reference.Names)}";
    }

    /// <summary>
    /// Escaping CR and LF keeps every value on one line, so no entry spills into lines that would
    /// be sorted separately.
    /// </summary>
    private static string Escape(string text) => text.Replace("\r", "\\r", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal);
}
