/*
 * Turns git log output into GitCommitInfo objects; records in the output are separated by zero
 * bytes, and fields within a record are separated by 0x1F bytes as laid out by Format.
 * GitLogRecordReader reads the stream in chunks, cuts it at each zero byte, carries an unfinished
 * record into the next chunk and hands each complete record to ParseRecord. ParseAsync drains the
 * reader into a list, and ParseRefs with AddRef maps each record's decoration to labels.
 */
using System.Buffers;
using System.Text;
using Graft.Core.Text;

namespace Graft.Core.Git;

internal static class GitLogParser
{
    internal const string Format = "%H%x1f%P%x1f%an%x1f%ae%x1f%aI%x1f%cn%x1f%ce%x1f%cI%x1f%s%x1f%D%x1f%B";
    private const int FieldCount = 11;

    internal static async Task<List<GitCommitInfo>> ParseAsync(Stream input, CancellationToken cancellationToken)
    {
        GitLogRecordReader reader = new(input);
        List<GitCommitInfo> commits = [];
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false) is { } commit)
            commits.Add(commit);

        return commits;
    }

    internal static GitCommitInfo ParseRecord(ReadOnlySpan<byte> bytes)
    {
        // Splitting with a limit of FieldCount keeps any 0x1F bytes inside the trailing body in
        // the last field, and fewer than eleven pieces throws. Decoding runs on a whole record, so
        // a multi-byte character cut across two chunks is already rejoined.
        string[] fields = Encoding.UTF8.GetString(bytes).Split('\x1f', FieldCount);
        if (fields.Length != FieldCount)
            throw new InvalidDataException($"A git log record has {fields.Length} fields instead of {FieldCount}.");

        // Field order follows Format. The hash is trimmed, parents are space-separated and empty
        // for a root commit, and the body loses trailing line breaks. A date that does not parse
        // throws FormatException, which is not wrapped.
        return new GitCommitInfo(fields[0].Trim(), fields[1].Split(' ', StringSplitOptions.RemoveEmptyEntries),
            fields[2], fields[3],
            DateTimeOffset.Parse(fields[4], System.Globalization.CultureInfo.InvariantCulture),
            fields[8], fields[10].TrimEnd('\n', '\r'), ParseRefs(fields[9]))
        {
            CommitterName = fields[5],
            CommitterEmail = fields[6],
            CommitDate = DateTimeOffset.Parse(fields[7], System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    internal static IReadOnlyList<GitRefLabel> ParseRefs(string? decoration)
    {
        if (string.IsNullOrWhiteSpace(decoration)) return [];
        List<GitRefLabel> labels = [];
        // For example, "HEAD -> refs/heads/main, tag: refs/tags/v1, refs/remotes/origin/HEAD"
        // yields HEAD, branch main and tag v1, while AddRef drops the remote HEAD.
        foreach (string raw in decoration.Split(", ", StringSplitOptions.RemoveEmptyEntries))
        {
            string value = raw.Trim();
            if (value == "HEAD") labels.Add(new("HEAD", GitRefKind.Head));
            else if (value.StartsWith("HEAD -> ", StringComparison.Ordinal))
            {
                labels.Add(new("HEAD", GitRefKind.Head));
                AddRef(labels, value["HEAD -> ".Length..]);
            }
            else if (value.StartsWith("tag: ", StringComparison.Ordinal)) AddRef(labels, value["tag: ".Length..]);
            else AddRef(labels, value);
        }
        return labels;
    }

    private static void AddRef(List<GitRefLabel> labels, string fullName)
    {
        const string branch = "refs/heads/", remote = "refs/remotes/", tag = "refs/tags/";
        // A name without one of these three prefixes, such as a short name or another ref
        // namespace, adds no label.
        if (fullName.StartsWith(branch, StringComparison.Ordinal)) labels.Add(new(fullName[branch.Length..], GitRefKind.Branch));
        else if (fullName.StartsWith(remote, StringComparison.Ordinal) && !fullName.EndsWith("/HEAD", StringComparison.Ordinal))
            labels.Add(new(fullName[remote.Length..], GitRefKind.RemoteBranch));
        else if (fullName.StartsWith(tag, StringComparison.Ordinal)) labels.Add(new(fullName[tag.Length..], GitRefKind.Tag));
    }
}

internal sealed class GitLogRecordReader(Stream input)
{
    private const int ChunkSize = 16 * 1024;
    private readonly Stream _input = input ?? throw new ArgumentNullException(nameof(input));
    private readonly byte[] _chunk = new byte[ChunkSize];
    private readonly ArrayBufferWriter<byte> _partialRecord = new();
    private readonly Queue<GitCommitInfo> _ready = [];
    private bool _finished;

    internal async ValueTask<GitCommitInfo?> ReadAsync(CancellationToken cancellationToken)
    {
        // Reads chunks until at least one record is queued or the stream ends. One chunk can queue
        // several records, which later calls return without reading.
        while (_ready.Count == 0 && !_finished)
        {
            int count = await _input.ReadAsync(_chunk, cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                _finished = true;
                break;
            }
            Split(_chunk.AsSpan(0, count));
        }

        if (_ready.Count > 0)
            return _ready.Dequeue();
        // At end of stream, the bytes after the last zero byte form a final record. Once that
        // record is returned, every further call returns null.
        if (_partialRecord.WrittenCount == 0)
            return null;

        GitCommitInfo commit = GitLogParser.ParseRecord(_partialRecord.WrittenSpan);
        _partialRecord.Clear();
        return commit;
    }

    private void Split(ReadOnlySpan<byte> data)
    {
        while (true)
        {
            int separator = data.IndexOf((byte)0);
            if (separator < 0)
            {
                _partialRecord.Write(data);
                return;
            }
            _partialRecord.Write(data[..separator]);
            // Consecutive zero bytes leave an empty segment, which is skipped instead of parsed.
            if (_partialRecord.WrittenCount > 0)
            {
                _ready.Enqueue(GitLogParser.ParseRecord(_partialRecord.WrittenSpan));
                _partialRecord.Clear();
            }
            data = data[(separator + 1)..];
        }
    }
}
