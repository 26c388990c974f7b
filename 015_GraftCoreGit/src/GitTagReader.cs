using System.Globalization;

using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Reads the repository's tags.
/// <para>
/// The tags are read with a single <c>git for-each-ref</c>, newest first, with the
/// tagged commit's hash already peeled for annotated tags. A lightweight tag has no
/// message, tagger or tagging date; those read as <see langword="null"/>.
/// </para>
/// </summary>
public sealed partial class GitTagReader
{
    /// <summary>
    /// Fields are split on the unit separator (0x1f) and records end in NUL, since a tag message
    /// can hold newlines and tabs but the separators are assumed absent from it.
    /// </summary>
    private const string Format =
        "--format=%(refname:lstrip=2)%1f%(objecttype)%1f%(objectname)%1f%(*objectname)%1f"
        + "%(taggername)%1f%(taggerdate:iso-strict)%1f%(contents)%00";

    /// <summary>
    /// The split caps at this count, so a 0x1f inside the message stays in the last field instead
    /// of adding fields.
    /// </summary>
    private const int FieldCount = 7;

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitTagReader> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="GitTagReader"/> class.
    /// </summary>
    /// <param name="runner">Runs the child <c>git</c> processes.</param>
    /// <param name="logger">The logger to log through.</param>
    public GitTagReader(GitProcessRunner runner, ILogger<GitTagReader> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    /// <summary>
    /// Lists the tags newest first.
    /// </summary>
    public async Task<IReadOnlyList<GitTagInfo>> ListAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        // Sorting by name first, then by descending creator date, orders tags newest first with
        // ties broken by name, since the last sort key is the primary one.
        GitResult result = await GitRepositoryProbe.RunAsync(
            _runner, repositoryPath, ["for-each-ref", "--sort=refname", "--sort=-creatordate", Format, "refs/tags"],
            cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            LogFailed(result.ExitCode);
            throw new GitCommandFailedException(
                $"git for-each-ref failed (exit code {result.ExitCode}): {result.StandardError}", result);
        }

        // Each record after the first starts with the newline for-each-ref writes after the NUL,
        // so it is trimmed; a trailing empty record is dropped.
        List<GitTagInfo> tags = System.Text.Encoding.UTF8.GetString(result.StandardOutput.Span)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Select(record => record.TrimStart('\n'))
            .Where(record => record.Length > 0)
            .Select(ParseRecord)
            .ToList();

        LogListed(tags.Count);
        return tags;
    }

    internal static GitTagInfo ParseRecord(string record)
    {
        // The message is the last field, so it keeps any separators it contains.
        string[] fields = record.Split('\x1f', FieldCount);
        if (fields.Length != FieldCount)
        {
            throw new InvalidDataException($"A tag record has {fields.Length} fields instead of {FieldCount}.");
        }

        bool annotated = fields[1] == "tag";
        // For an annotated tag, %(*objectname) is the peeled commit; it is empty when the tag
        // points at something not peelable, so the tag object's own hash is used then. A
        // lightweight tag's objectname is already the commit.
        string commit = annotated && fields[3].Length > 0 ? fields[3] : fields[2];

        return new GitTagInfo(
            fields[0],
            annotated,
            commit,
            annotated ? fields[6].Trim() : null,
            annotated && fields[4].Length > 0 ? fields[4] : null,
            annotated && fields[5].Length > 0
                ? DateTimeOffset.Parse(fields[5], CultureInfo.InvariantCulture)
                : null);
    }

    [LoggerMessage(EventId = 1910, EventName = "Git.TagsListed", Level = LogLevel.Debug, Message = "Tags listed: {Count}")]
    private partial void LogListed(int count);

    [LoggerMessage(EventId = 1911, EventName = "Git.TagsListFailed", Level = LogLevel.Error, Message = "Listing tags failed (exit code {ExitCode})")]
    private partial void LogFailed(int exitCode);
}
