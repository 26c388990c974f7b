/*
 * Turns Git LFS lock JSON into LockInfo records. ParseList reads a bare array and leaves ownership
 * unknown. ParseVerified reads optional "ours" and "theirs" arrays and sets IsMine to true or
 * false. TryParseLock reads a single object and returns null instead of throwing on malformed
 * JSON. Every entry point goes through ReadArray and ReadLock, and a lock needs a non-empty path
 * to be produced.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Graft.Core.Git;

/// <summary>A Git LFS lock as reported by Git.</summary>
public sealed record LockInfo(
	string Id,
	string Path,
	string Owner,
	DateTimeOffset? LockedAt,
	bool? IsMine);

/// <summary>Parses Git LFS JSON lock payloads while preserving domain state.</summary>
public static class LockJsonParser
{
	/// <summary>Parses the stable ordinary locks format.</summary>
	public static IReadOnlyList<LockInfo> ParseList(string json)
	{
		using JsonDocument document = JsonDocument.Parse(json);
		// A null isMine gives IsMine = null on every lock, because a plain listing says nothing
		// about who owns each lock.
		return ReadArray(document.RootElement, null);
	}

	/// <summary>Parses the verified ours/theirs payload.</summary>
	public static IReadOnlyList<LockInfo> ParseVerified(string json)
	{
		using JsonDocument document = JsonDocument.Parse(json);
		JsonElement root = document.RootElement;
		if (root.ValueKind != JsonValueKind.Object)
		{
			throw new JsonException("Verified lock list must be an object.");
		}

		List<LockInfo> result = [];
		// If a key is missing it adds nothing. Locks from "ours" come first in the result, then
		// locks from "theirs".
		if (root.TryGetProperty("ours", out JsonElement ours))
		{
			result.AddRange(ReadArray(ours, true));
		}

		if (root.TryGetProperty("theirs", out JsonElement theirs))
		{
			result.AddRange(ReadArray(theirs, false));
		}

		return result;
	}

	/// <summary>Parses a single create payload if it is valid JSON-shaped output.</summary>
	public static LockInfo? TryParseLock(string json)
	{
		try
		{
			using JsonDocument document = JsonDocument.Parse(json);

			// An array or scalar root gives null. An object without a path also gives null,
			// through ReadLock. A created lock is taken to be the caller's own.
			return document.RootElement.ValueKind == JsonValueKind.Object
				? ReadLock(document.RootElement, true)
				: null;
		}
		catch (JsonException)
		{
			return null;
		}
	}

	private static List<LockInfo> ReadArray(JsonElement element, bool? isMine)
	{
		// A JSON null where a list is expected counts as no locks, not as a format error.
		if (element.ValueKind == JsonValueKind.Null)
		{
			return [];
		}

		if (element.ValueKind != JsonValueKind.Array)
		{
			throw new JsonException("Lock list must be an array.");
		}

		List<LockInfo> result = [];
		foreach (JsonElement item in element.EnumerateArray())
		{
			if (item.ValueKind != JsonValueKind.Object)
			{
				throw new JsonException("Lock must be an object.");
			}

			// Inside a list, a lock without a path makes the whole parse fail instead of being
			// skipped.
			result.Add(ReadLock(item, isMine) ?? throw new JsonException("Lock has no path."));
		}

		return result;
	}

	private static LockInfo? ReadLock(JsonElement element, bool? isMine)
	{
		string? path = ReadString(element, "path");
		if (string.IsNullOrEmpty(path))
		{
			return null;
		}

		string? owner = null;
		if (element.TryGetProperty("owner", out JsonElement ownerElement)
			&& ownerElement.ValueKind == JsonValueKind.Object)
		{
			owner = ReadString(ownerElement, "name");
		}

		DateTimeOffset? lockedAt = null;
		// A missing or non-string locked_at gives TryParse a null input, which fails and leaves
		// lockedAt null. A timestamp without an offset is read as UTC.
		if (DateTimeOffset.TryParse(
			ReadString(element, "locked_at"),
			CultureInfo.InvariantCulture,
			DateTimeStyles.AssumeUniversal,
			out DateTimeOffset parsed))
		{
			lockedAt = parsed;
		}

		// Backslashes are normalised, so "art\\hero.psd" becomes "art/hero.psd". A missing id or
		// owner becomes an empty string.
		return new LockInfo(
			ReadString(element, "id") ?? string.Empty,
			path.Replace('\\', '/'),
			owner ?? string.Empty,
			lockedAt,
			isMine);
	}

	/// <summary>
	/// A property of another JSON type, such as a number, counts as absent.
	/// </summary>
	private static string? ReadString(JsonElement element, string name) =>
		element.TryGetProperty(name, out JsonElement value)
		&& value.ValueKind == JsonValueKind.String
			? value.GetString()
			: null;
}
