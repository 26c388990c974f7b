/*
 * Turns the text of a module.json into a ModuleManifest, returning either the manifest with a null
 * error or null with a localized message. Parse checks in order that the JSON parses, the root is
 * an object, sdk is the number 1 and the id is well formed. It then resolves the listed parser,
 * theme and locale paths and the optional assembly against the module directory through Inside.
 * The first failing check ends parsing, so one bad path rejects the whole manifest.
 */
using Graft.Core.Text;
using Graft.Sdk;
using System.Text.Json;

namespace Graft.Application.Modules;

/// <summary>
/// A module's module.json: who it is and what it contributes.
///
/// Paths inside are always relative to the module folder and may not escape it. The manifest
/// names its contributions explicitly.
/// </summary>
public sealed record ModuleManifest(
    Graft.Sdk.ModuleDescriptor Descriptor,
    string Directory,
    IReadOnlyList<string> Parsers,
    IReadOnlyList<string> Themes,
    IReadOnlyList<string> Locales,
    string? Assembly)
{
    public const string FileName = "module.json";

    /// <summary>
    /// Parses a module.json. The second element explains a null first one.
    /// </summary>
    public static (ModuleManifest? Manifest, string? Error) Parse(string json, string directory)
    {
        ArgumentNullException.ThrowIfNull(json);
        ArgumentException.ThrowIfNullOrEmpty(directory);

        JsonDocument document;
        try
        {
            // Comments and trailing commas are accepted; any other syntax error becomes the
            // returned message.
            document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
        }
        catch (JsonException e)
        {
            return (null, Texts.Format("App.ModuleManifest.176", e.Message));
        }

        // The document rents pooled memory, so it is disposed on every return below, including the
        // early rejections.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return (null, Texts.Get("App.ModuleManifest.172"));
            }

            // Only sdk version 1 is understood; a manifest without a version is rejected.
            if (!root.TryGetProperty("sdk", out var sdk)
                || sdk.ValueKind != JsonValueKind.Number
                || !sdk.TryGetInt32(out var version)
                || version != 1)
            {
                return (null, Texts.Format("App.ModuleManifest.173", 1));
            }

            var id = String(root, "id");
            // An id is at most 64 characters of ASCII letters, digits, '-', '.' and '_'; a
            // missing, non-string or empty id comes back from String as null and is rejected here.
            if (id is null || id.Length > 64 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
            {
                return (null, Texts.Get("App.ModuleManifest.174"));
            }

            // Filled in the order of the names below, so lists[0], lists[1] and lists[2] are
            // parsers, themes and locales in the constructor call.
            var lists = new List<IReadOnlyList<string>>();
            foreach (var name in new[] { "parsers", "themes", "locales" })
            {
                var paths = new List<string>();
                foreach (var relative in Strings(root, name))
                {
                    var inside = Inside(directory, relative);
                    if (inside is null)
                    {
                        return (null, Texts.Format("App.ModuleManifest.175", relative));
                    }

                    paths.Add(inside);
                }

                lists.Add(paths);
            }

            // The assembly is optional, but when present it must pass the same folder check as the
            // listed paths.
            string? assembly = null;
            var relativeAssembly = String(root, "assembly");
            if (relativeAssembly is not null)
            {
                assembly = Inside(directory, relativeAssembly);
                if (assembly is null)
                {
                    return (null, Texts.Format("App.ModuleManifest.175", relativeAssembly));
                }
            }

            // The display name falls back to the id; version, author and description stay null
            // when absent.
            return (new ModuleManifest(
                new ModuleDescriptor(
                    id,
                    String(root, "name") ?? id,
                    String(root, "version"),
                    String(root, "author"),
                    String(root, "description")),
                directory,
                lists[0],
                lists[1],
                lists[2],
                assembly), null);
        }
    }

    /// <summary>
    /// Returns the trimmed text of a non-empty string property, and null when the property is
    /// missing, not a string or empty.
    /// </summary>
    private static string? String(JsonElement root, string name)
    {
        if (root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 } text)
        {
            return text.Trim();
        }

        return null;
    }

    private static IEnumerable<string> Strings(JsonElement root, string name)
    {
        // A missing property, or one that is not an array, gives an empty list rather than an
        // error.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Non-string entries and empty strings are dropped without complaint.
        return value.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString())
            .OfType<string>().Where(s => s.Length > 0);
    }

    /// <summary>The full path of a manifest-relative path, or null when it escapes the module folder.</summary>
    private static string? Inside(string directory, string relative)
    {
        // Rooted paths are refused outright, since resolving them would ignore the module folder.
        if (Path.IsPathRooted(relative))
        {
            return null;
        }

        try
        {
            // For directory /m, "a/../../x" resolves to /x, whose path from /m is "../x", so it is
            // refused; "." resolves to the folder itself and is refused too, while
            // "parsers/p.json" gives /m/parsers/p.json.
            var full = Path.GetFullPath(relative, directory);
            var fromFolder = Path.GetRelativePath(directory, full);
            return fromFolder != "." && !fromFolder.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(fromFolder)
                ? full
                : null;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Paths the path APIs throw on count as escaping, so they become a manifest error
            // instead of an exception.
            return null;
        }
    }
}
