/*
 * Tests the parse cache and formats defined by plugins. ModelCache is checked to run a key's parse
 * once and share the result across priorities, and to forget a parse that threw so that a retry
 * parses again. PluginLoader.LoadOne is checked on a per-test temp folder holding a manifest and a
 * shell script. A valid plugin loads, and its program's JSON output becomes an AssetPackage. A
 * command outside the folder, a missing folder or a protocol 2 manifest yields a problem or no
 * format. Dispose deletes the folder.
 */
using Graft.Core.Cache;
using Graft.Core.Formats;
using Graft.Core.Formats.Plugins;
using Graft.Core.Model;
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Core.Tests;

public sealed class FormatsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("graft-plugin-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task ModelCacheParsesAKeyOnce()
    {
        var cache = new ModelCache(1 << 20, NullLogger<ModelCache>.Instance, 2);
        int parses = 0;
        Task<FormatParseResult> Parse(CancellationToken _)
        {
            // Interlocked keeps the count exact if the cache calls the parser off the test thread.
            Interlocked.Increment(ref parses);
            return Task.FromResult(FormatParseResult.Parsed(new AssetPackage()));
        }

        var first = await cache.GetOrParseAsync(new("fmt", "abc"), 10, ParsePriority.Current, Parse, default);
        var second = await cache.GetOrParseAsync(new("fmt", "abc"), 10, ParsePriority.Background, Parse, default);
        await cache.GetOrParseAsync(new("fmt", "other"), 10, ParsePriority.Current, Parse, default);

        // The same key twice and then another key: the second call returns the first call's result
        // without parsing, so only two parses run.
        Assert.Same(first, second);
        Assert.Equal(2, parses);
    }

    [Fact]
    public async Task ModelCacheDropsAFailedParse()
    {
        var cache = new ModelCache(1 << 20, NullLogger<ModelCache>.Instance, 1);
        await Assert.ThrowsAsync<IOException>(() => cache.GetOrParseAsync(new("fmt", "x"), 1, ParsePriority.Current,
            _ => Task.FromException<FormatParseResult>(new IOException()), default));
        // The short delay gives the cache time to drop the faulted entry before the retry.
        await Task.Delay(50);

        var again = await cache.GetOrParseAsync(new("fmt", "x"), 1, ParsePriority.Current,
            _ => Task.FromResult(FormatParseResult.Failed("no")), default);
        // The retry runs the new parser, so its Failed result comes back rather than the earlier
        // exception.
        Assert.Equal(FormatParseStatus.Failed, again.Status);
    }

    [Fact]
    public async Task PluginFolderLoadsAndItsProgramParses()
    {
        // The script ignores its input and prints one export with an integer and a string
        // property.
        File.WriteAllText(Path.Combine(_folder, "parse.sh"),
            "#!/bin/sh\necho '{\"exports\":[{\"name\":\"Root\",\"class\":\"Thing\",\"properties\":{\"Size\":3,\"Tag\":\"x\"}}]}'\n");
        // Owner read, write and execute, so the loader can start the script directly.
        File.SetUnixFileMode(Path.Combine(_folder, "parse.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(_folder, PluginManifest.FileName),
            """{ "protocol": 1, "id": "demo", "command": "parse.sh", "extensions": ["demo"], "arguments": ["{file}"] }""");

        var (format, problem) = PluginLoader.LoadOne(_folder, ParserOrigin.Custom, NullLoggerFactory.Instance);

        Assert.Null(problem);
        // The manifest lists "demo" without a dot; the loaded format reports ".demo".
        Assert.Equal([".demo"], format!.Extensions);
        var parsed = await format.ParseAsync(new byte[] { 1 }, "a.demo", default);
        var export = Assert.Single(parsed.Package!.Exports);
        // The JSON integer becomes an Int64 value and the JSON string a String value, in the order
        // the script printed them.
        Assert.Equal([new AssetProperty("Size", ScalarValue.Int64(3)), new AssetProperty("Tag", ScalarValue.String("x"))], export.Properties);
    }

    [Fact]
    public void PluginFolderWithoutItsProgramOrManifestIsRefused()
    {
        // The command "../outside.sh" points outside the plugin folder and is expected to be
        // refused with a problem.
        File.WriteAllText(Path.Combine(_folder, PluginManifest.FileName),
            """{ "protocol": 1, "id": "demo", "command": "../outside.sh", "extensions": [".demo"] }""");

        Assert.NotNull(PluginLoader.LoadOne(_folder, ParserOrigin.Custom, NullLoggerFactory.Instance).Problem);
        Assert.NotNull(PluginLoader.LoadOne(Path.Combine(_folder, "missing"), ParserOrigin.Custom, NullLoggerFactory.Instance).Problem);
        File.WriteAllText(Path.Combine(_folder, PluginManifest.FileName), """{ "protocol": 2 }""");
        Assert.Null(PluginLoader.LoadOne(_folder, ParserOrigin.Custom, NullLoggerFactory.Instance).Format);
    }
}
