using System.Globalization;
using System.Text;

namespace Graft.Core.Git;

/// <summary>
/// Reads git's unified diff output (<c>git diff</c>, <c>diff-tree -p</c>) of one file into hunks
/// with line numbers. Works on the raw bytes, so a carriage return before a newline is kept as a
/// flag rather than lost or left in the text.
/// </summary>
public static class GitDiffParser
{
    /// <summary>More than this many leading bytes are not looked at for a NUL when telling binary content.</summary>
    private const int BinaryProbeBytes = 8000;

    /// <summary>Parses the patch text of one file; a binary patch gives <see cref="GitFileDiff.Binary"/>.</summary>
    /// <exception cref="InvalidDataException">A hunk header or hunk body does not follow the format.</exception>
    public static GitFileDiff Parse(ReadOnlySpan<byte> output)
    {
        var hunks = new List<GitDiffHunk>();
        List<GitDiffLine>? lines = null;
        int oldStart = 0, oldCount = 0, newStart = 0, newCount = 0;
        var section = string.Empty;
        int oldLeft = 0, newLeft = 0, oldNumber = 0, newNumber = 0;

        void Close()
        {
            if (lines is null)
            {
                return;
            }

            if (oldLeft > 0 || newLeft > 0)
            {
                throw new InvalidDataException("A diff hunk ends before its line counts are reached.");
            }

            hunks.Add(new GitDiffHunk(oldStart, oldCount, newStart, newCount, section, lines));
            lines = null;
        }

        while (!output.IsEmpty)
        {
            var end = output.IndexOf((byte)'\n');
            var line = end < 0 ? output : output[..end];
            output = end < 0 ? ReadOnlySpan<byte>.Empty : output[(end + 1)..];
            var carriageReturn = line.Length > 0 && line[^1] == (byte)'\r';
            if (carriageReturn)
            {
                line = line[..^1];
            }

            // The marker belongs to the line before it, whether or not the hunk's counts are used up.
            if (lines is { Count: > 0 } && line.Length > 0 && line[0] == (byte)'\\')
            {
                lines[^1] = lines[^1] with { NoNewlineAtEndOfFile = true };
                continue;
            }

            if (lines is not null && (oldLeft > 0 || newLeft > 0))
            {
                var prefix = line.Length == 0 ? (byte)' ' : line[0];
                var text = line.Length == 0 ? string.Empty : Encoding.UTF8.GetString(line[1..]);
                GitDiffLine parsed;
                switch (prefix)
                {
                    case (byte)' ':
                        parsed = new GitDiffLine(GitDiffLineKind.Context, text, oldNumber++, newNumber++);
                        oldLeft--;
                        newLeft--;
                        break;
                    case (byte)'-':
                        parsed = new GitDiffLine(GitDiffLineKind.Removed, text, oldNumber++, null);
                        oldLeft--;
                        break;
                    case (byte)'+':
                        parsed = new GitDiffLine(GitDiffLineKind.Added, text, null, newNumber++);
                        newLeft--;
                        break;
                    default:
                        throw new InvalidDataException("A diff hunk line has no '+', '-' or ' ' prefix.");
                }

                if (oldLeft < 0 || newLeft < 0)
                {
                    throw new InvalidDataException("A diff hunk holds more lines than its header counts.");
                }

                lines.Add(parsed with { HasCarriageReturn = carriageReturn });
                continue;
            }

            if (line.StartsWith("@@ "u8))
            {
                Close();
                (oldStart, oldCount, newStart, newCount, section) = ParseHeader(Encoding.UTF8.GetString(line));
                oldLeft = oldCount;
                newLeft = newCount;
                oldNumber = oldStart;
                newNumber = newStart;
                lines = [];
                continue;
            }

            if (line.StartsWith("Binary files "u8) || line.SequenceEqual("GIT binary patch"u8))
            {
                return GitFileDiff.Binary;
            }

            // Any other line (file headers, index and mode lines, the next file's header) ends the
            // current hunk.
            Close();
        }

        Close();
        return new GitFileDiff(GitFileDiffKind.Text, hunks);
    }

    /// <summary>
    /// The diff of a file that exists only on the new side: one hunk adding every line, or
    /// <see cref="GitFileDiff.Binary"/> for content with a NUL byte.
    /// </summary>
    public static GitFileDiff CreateAddedFile(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (content.AsSpan(0, Math.Min(content.Length, BinaryProbeBytes)).Contains((byte)0))
        {
            return GitFileDiff.Binary;
        }

        if (content.Length == 0)
        {
            return GitFileDiff.Unchanged;
        }

        var lines = new List<GitDiffLine>();
        ReadOnlySpan<byte> rest = content;
        while (!rest.IsEmpty)
        {
            var end = rest.IndexOf((byte)'\n');
            var line = end < 0 ? rest : rest[..end];
            rest = end < 0 ? ReadOnlySpan<byte>.Empty : rest[(end + 1)..];
            var carriageReturn = line.Length > 0 && line[^1] == (byte)'\r';
            if (carriageReturn)
            {
                line = line[..^1];
            }

            lines.Add(new GitDiffLine(GitDiffLineKind.Added, Encoding.UTF8.GetString(line), null, lines.Count + 1)
            {
                HasCarriageReturn = carriageReturn,
                NoNewlineAtEndOfFile = end < 0,
            });
        }

        return new GitFileDiff(GitFileDiffKind.Text, [new GitDiffHunk(0, 0, 1, lines.Count, string.Empty, lines)]);
    }

    /// <summary>Reads <c>@@ -a[,b] +c[,d] @@ section</c>; an omitted count is one.</summary>
    private static (int OldStart, int OldCount, int NewStart, int NewCount, string Section) ParseHeader(string header)
    {
        var close = header.IndexOf(" @@", 2, StringComparison.Ordinal);
        var ranges = close < 0 ? null : header[3..close].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (ranges is not { Length: 2 } || ranges[0][0] != '-' || ranges[1][0] != '+')
        {
            throw new InvalidDataException($"Malformed diff hunk header: {header}");
        }

        var (oldStart, oldCount) = ParseRange(ranges[0][1..], header);
        var (newStart, newCount) = ParseRange(ranges[1][1..], header);
        var section = header[(close + 3)..];
        return (oldStart, oldCount, newStart, newCount, section.StartsWith(' ') ? section[1..] : section);
    }

    private static (int Start, int Count) ParseRange(string range, string header)
    {
        var comma = range.IndexOf(',');
        var startText = comma < 0 ? range : range[..comma];
        var countText = comma < 0 ? "1" : range[(comma + 1)..];
        return int.TryParse(startText, NumberStyles.None, CultureInfo.InvariantCulture, out var start)
            && int.TryParse(countText, NumberStyles.None, CultureInfo.InvariantCulture, out var count)
            ? (start, count)
            : throw new InvalidDataException($"Malformed diff hunk header: {header}");
    }
}
