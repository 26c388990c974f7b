// Stand-in for a Git LFS server: the batch API (basic transfer, objects kept in memory and
// served back from this server) and the file locking API, under /<owner>/<repo>.git/info/lfs/.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static Graft.Stubs.Hosting.StandInServer;

namespace Graft.Stubs.Hosting;

internal static class LfsApi
{
    private const string Marker = "/info/lfs/";
    private const string MediaType = "application/vnd.git-lfs+json";

    public static void Map(WebApplication app, Store store) => app.MapFallback(async (HttpContext c) =>
    {
        var path = c.Request.Path.Value ?? "";
        var at = path.IndexOf(Marker, StringComparison.Ordinal);
        if (at <= 0)
        {
            return Results.NotFound();
        }

        var repoPath = path[1..at];
        repoPath = repoPath.EndsWith(".git", StringComparison.Ordinal) ? repoPath[..^4] : repoPath;
        var rest = path[(at + Marker.Length)..];
        var user = UserOf(c.Request, store);
        if (user is null)
        {
            return Lfs(new { message = "Credentials needed" }, 401);
        }

        return (c.Request.Method, rest) switch
        {
            ("POST", "objects/batch") => Batch(c, store, repoPath, await ReadJsonAsync(c.Request)),
            ("PUT", _) when rest.StartsWith("objects/", StringComparison.Ordinal) => await UploadAsync(c, store, repoPath, rest[8..]),
            ("GET", _) when rest.StartsWith("objects/", StringComparison.Ordinal) => Download(store, repoPath, rest[8..]),
            ("GET", "locks") => ListLocks(c, store, repoPath),
            ("POST", "locks") => CreateLock(store, repoPath, user, await ReadJsonAsync(c.Request)),
            ("POST", "locks/verify") => VerifyLocks(store, repoPath, user),
            ("POST", _) when rest.StartsWith("locks/", StringComparison.Ordinal) && rest.EndsWith("/unlock", StringComparison.Ordinal) =>
                Unlock(store, repoPath, user, Decode(rest[6..^7]), await ReadJsonAsync(c.Request)),
            _ => Lfs(new { message = "Not found" }, 404),
        };
    });

    /// <summary>Basic credentials act as their user name, a bearer token as its user, none as "anonymous"; null is a refused token.</summary>
    private static string? UserOf(HttpRequest request, Store store)
    {
        var header = request.Headers.Authorization.ToString();
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            // Any password is taken, and the user name alone decides who the caller is. A real LFS
            // server checks the password.
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            var colon = pair.IndexOf(':');
            return colon > 0 ? pair[..colon] : pair;
        }

        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? store.UserOfToken(header[7..].Trim()) : "anonymous";
    }

    private static IResult Lfs(object body, int status = 200) => Results.Json(body, contentType: MediaType, statusCode: status);

    private static IResult Batch(HttpContext c, Store store, string repoPath, JsonElement body)
    {
        var operation = body.Str("operation");
        if (operation is not ("upload" or "download") || !body.TryGetProperty("objects", out var objects) || objects.ValueKind != JsonValueKind.Array)
        {
            return Lfs(new { message = "operation and objects are needed" }, 422);
        }

        // Only the basic transfer is offered, whatever the client asks for in its transfers list.
        var href = $"{BaseUrl(c.Request)}/{repoPath}.git{Marker}objects/";
        var answers = new List<object>();
        lock (store.Gate)
        {
            var repo = store.Repo(repoPath);
            foreach (var item in objects.EnumerateArray())
            {
                var oid = item.Str("oid") ?? "";
                var size = item.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) ? n : 0;
                var has = repo.Objects.ContainsKey(oid);
                answers.Add((operation, has) switch
                {
                    ("upload", true) => new { oid, size },
                    ("upload", false) => new { oid, size, authenticated = true, actions = new { upload = new { href = href + oid, expires_in = 3600 } } },
                    ("download", true) => new { oid, size, authenticated = true, actions = new { download = new { href = href + oid, expires_in = 3600 } } },
                    _ => (object)new { oid, size, error = new { code = 404, message = "Object does not exist" } },
                });
            }
        }

        return Lfs(new { transfer = "basic", objects = answers, hash_algo = "sha256" });
    }

    private static async Task<IResult> UploadAsync(HttpContext c, Store store, string repoPath, string oid)
    {
        using var buffer = new MemoryStream();
        await c.Request.Body.CopyToAsync(buffer);
        var bytes = buffer.ToArray();
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), oid, StringComparison.Ordinal))
        {
            return Lfs(new { message = "The content does not match its oid" }, 422);
        }

        lock (store.Gate)
        {
            store.Repo(repoPath).Objects[oid] = bytes;
        }

        return Results.Ok();
    }

    private static IResult Download(Store store, string repoPath, string oid)
    {
        lock (store.Gate)
        {
            return store.Repo(repoPath).Objects.TryGetValue(oid, out var bytes)
                ? Results.Bytes(bytes, "application/octet-stream")
                : Lfs(new { message = "Object does not exist" }, 404);
        }
    }

    /// <summary>
    /// All matching locks come back in one answer. The limit and cursor a real LFS server pages by
    /// are ignored here.
    /// </summary>
    private static IResult ListLocks(HttpContext c, Store store, string repoPath)
    {
        var (path, id) = (c.Request.Query["path"].ToString(), c.Request.Query["id"].ToString());
        lock (store.Gate)
        {
            return Lfs(new
            {
                locks = store.Repo(repoPath).Locks
                    .Where(l => (path.Length == 0 || l.Path == path) && (id.Length == 0 || l.Id == id))
                    .Select(LockJson).ToList(),
            });
        }
    }

    private static IResult CreateLock(Store store, string repoPath, string user, JsonElement body)
    {
        if (body.Str("path") is not { Length: > 0 } path)
        {
            return Lfs(new { message = "path is needed" }, 422);
        }

        lock (store.Gate)
        {
            var repo = store.Repo(repoPath);
            if (repo.Locks.FirstOrDefault(l => l.Path == path) is { } taken)
            {
                return Lfs(new { @lock = LockJson(taken), message = "already created lock" }, 409);
            }

            var created = new LfsLock(store.NextId().ToString(System.Globalization.CultureInfo.InvariantCulture), path, user, DateTimeOffset.UtcNow);
            repo.Locks.Add(created);
            return Lfs(new { @lock = LockJson(created) }, 201);
        }
    }

    private static IResult VerifyLocks(Store store, string repoPath, string user)
    {
        lock (store.Gate)
        {
            var locks = store.Repo(repoPath).Locks;
            return Lfs(new
            {
                ours = locks.Where(l => l.Owner == user).Select(LockJson).ToList(),
                theirs = locks.Where(l => l.Owner != user).Select(LockJson).ToList(),
            });
        }
    }

    private static IResult Unlock(Store store, string repoPath, string user, string id, JsonElement body)
    {
        var force = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("force", out var f) && f.ValueKind == JsonValueKind.True;
        lock (store.Gate)
        {
            var locks = store.Repo(repoPath).Locks;
            if (locks.FirstOrDefault(l => l.Id == id) is not { } held)
            {
                return Lfs(new { message = "Lock not found" }, 404);
            }

            if (held.Owner != user && !force)
            {
                return Lfs(new { message = "The lock is owned by " + held.Owner }, 403);
            }

            locks.Remove(held);
            return Lfs(new { @lock = LockJson(held) });
        }
    }

    private static object LockJson(LfsLock l) => new { id = l.Id, path = l.Path, locked_at = Iso(l.LockedAt), owner = new { name = l.Owner } };
}
