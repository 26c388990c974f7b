/*
 * Holds the user record and a set of lenient readers for JSON API responses. Each reader walks a
 * chain of property names from an element and stops with a fallback (null, false or empty) as soon
 * as a step is not an object or lacks the property. It returns the value only if the final JSON
 * kind matches. An empty path reads the element itself.
 */
namespace Graft.Hosting.Providers;

using System.Text.Json;

public sealed record HostingUser(string Login, string DisplayName);

internal static class JsonValues
{
    public static string? String(this JsonElement element, params string[] path)
    {
        var cur = element;
        foreach (var step in path)
        {
            if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(step, out cur))
            {
                return null;
            }
        }

        return cur.ValueKind == JsonValueKind.String ? cur.GetString() : null;
    }

    public static long? Number(this JsonElement element, params string[] path)
    {
        var cur = element;
        foreach (var step in path)
        {
            if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(step, out cur))
            {
                return null;
            }
        }

        // A number that is fractional or outside the long range also gives null, because
        // TryGetInt64 fails for it.
        return cur.ValueKind == JsonValueKind.Number && cur.TryGetInt64(out var value) ? value : null;
    }

    public static DateTimeOffset? Date(this JsonElement element, params string[] path)
    {
        var text = String(element, path);
        // Parsing uses the invariant culture and TryParse, so a missing or unparsable string gives
        // null rather than an exception.
        return text is not null && DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Gives null when either end is missing or the end is earlier than the start, so a negative
    /// duration is never returned.
    /// </summary>
    public static TimeSpan? Span(DateTimeOffset? start, DateTimeOffset? end) =>
        start is { } a && end is { } b && b >= a ? b - a : null;

    public static bool Bool(this JsonElement element, params string[] path)
    {
        var cur = element;
        foreach (var step in path)
        {
            if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(step, out cur))
            {
                return false;
            }
        }

        // Only a JSON true counts. False, a string "true", a number or a missing path all give
        // false.
        return cur.ValueKind == JsonValueKind.True;
    }

    public static IEnumerable<JsonElement> Array(this JsonElement element, params string[] path)
    {
        var cur = element;
        foreach (var step in path)
        {
            if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(step, out cur))
            {
                return [];
            }
        }

        return cur.ValueKind == JsonValueKind.Array ? cur.EnumerateArray() : default(JsonElement.ArrayEnumerator);
    }
}
