/*
 * Runs git-lfs commands in a repository through a GitProcessRunner: a version probe, a JSON file
 * listing, a filtered pull and a prune. Every call goes through the private RunAsync, which
 * rejects a blank repository path and builds the GitCommand. The two reads keep the default
 * IsBackgroundRead of true, while pull and prune pass false. The listing's raw output bytes are
 * parsed into LfsFileInfo records, and unexpected output surfaces as InvalidDataException.
 */
using System.ComponentModel;
using System.Text.Json;

namespace Graft.Core.Git;

/// <summary>git lfs ls-files and pull</summary>
public sealed class GitLfsMaintenance(GitProcessRunner runner)
{
    private readonly GitProcessRunner _runner = runner ?? throw new ArgumentNullException(nameof(runner));

    /// <summary>Gets the installed git-lfs version. Null when git-lfs is not installed.</summary>
    public async Task<string?> ReadVersionAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        try
        {
            var result = await RunAsync(repositoryPath, ["lfs", "version"], cancellationToken).ConfigureAwait(false);
            // Returns the trimmed output only when the command succeeded and the trimmed text is
            // non-empty, so a failed run and whitespace-only output both yield null.
            return result.Succeeded ? result.StandardOutputText.Trim() is { Length: > 0 } text ? text : null : null;
        }
        catch (Win32Exception)
        {
            // A Win32Exception from the run is reported as null, the same as an absent git-lfs,
            // instead of propagating.
            return null;
        }
    }

    /// <summary>Reads git-lfs-managed files.</summary>
    public async Task<IReadOnlyList<LfsFileInfo>> ListFilesAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        var result = await RunAsync(repositoryPath, ["lfs", "ls-files", "--json"], cancellationToken).ConfigureAwait(false);
        // A failed listing throws with the result attached, so Parse only sees output from a
        // successful run.
        if (!result.Succeeded)
            throw new GitCommandFailedException("git lfs ls-files failed.", result);

        return Parse(result.StandardOutput.Span);
    }

    /// <summary>Downloads file contents after a fetch succeeds.</summary>
    public Task<GitResult> PullAsync(string repositoryPath, IReadOnlyList<string> include, IReadOnlyList<string> exclude, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(include);
        ArgumentNullException.ThrowIfNull(exclude);

        List<string> arguments = ["lfs", "pull"];
        if (include.Count > 0)
            arguments.Add("--include=" + Patterns(include, nameof(include)));
        if (exclude.Count > 0)
            arguments.Add("--exclude=" + Patterns(exclude, nameof(exclude)));

        return RunAsync(repositoryPath, arguments, cancellationToken, background: false);
    }

    /// <summary>Deletes local copies of non-current LFS files.</summary>
    public Task<GitResult> PruneAsync(string repositoryPath, bool dryRun, CancellationToken cancellationToken)
        => RunAsync(repositoryPath, dryRun ? ["lfs", "prune", "--dry-run", "--verbose"] : ["lfs", "prune", "--verbose"], cancellationToken, background: false);

    internal static List<LfsFileInfo> Parse(ReadOnlySpan<byte> json)
    {
        try
        {
            var reader = new Utf8JsonReader(json);
            using var document = JsonDocument.ParseValue(ref reader);
            // A root object without a files array yields an empty list. A root that is not an
            // object makes TryGetProperty throw InvalidOperationException, which the catch below
            // turns into InvalidDataException.
            if (!document.RootElement.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
                return [];

            // Each entry needs a name and a size that fits in Int64, or parsing fails. Downloaded
            // counts only as the JSON literal true, and a missing oid becomes an empty string.
            return [.. files.EnumerateArray().Select(f => new LfsFileInfo(
                f.GetProperty("name").GetString() ?? string.Empty,
                f.GetProperty("size").GetInt64(),
                f.TryGetProperty("downloaded", out var d) && d.ValueKind == JsonValueKind.True,
                f.TryGetProperty("oid", out var o) ? o.GetString() ?? string.Empty : string.Empty))];
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("Unexpected git lfs ls-files output.", ex);
        }
    }

    private static string Patterns(IReadOnlyList<string> patterns, string name)
    {
        // Commas are rejected because the patterns are joined with commas into one argument, so a
        // comma inside a pattern would split it in two.
        if (patterns.Any(p => string.IsNullOrWhiteSpace(p) || p.Contains(',', StringComparison.Ordinal) || p.StartsWith('-')))
            throw new ArgumentException("Patterns must be non-empty, without commas and not start with '-'.", name);

        return string.Join(",", patterns);
    }

    private Task<GitResult> RunAsync(string repositoryPath, IReadOnlyList<string> arguments, CancellationToken cancellationToken, bool background = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        return _runner.RunAsync(new GitCommand { Arguments = arguments, WorkingDirectory = repositoryPath, IsBackgroundRead = background }, cancellationToken);
    }
}
