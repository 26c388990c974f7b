/*
 * Parses `git blame --porcelain` output into one GitBlameLine per tab-prefixed content line. Each
 * record begins with a header of hash, original line and final line. Key/value lines that follow
 * fill a CommitDetails entry, which is cached per hash. The tab line then emits the row and clears
 * the hash, so the next line is read as a new header.
 */
using System.Text;

namespace Graft.Core.Git;

/// <summary>Parses <c>git blame --porcelain</c> output into blame lines.</summary>
internal static class GitBlameParser
{
    internal static List<GitBlameLine> Parse(ReadOnlySpan<byte> output)
    {
        List<GitBlameLine> result = new();
        // Entries are keyed by hash because porcelain prints a commit's author fields only on its
        // first appearance, and later headers for that hash reuse the stored details.
        Dictionary<string, CommitDetails> details = new(StringComparer.Ordinal);
        string text = Encoding.UTF8.GetString(output);
        // Anything after the last newline is dropped as an incomplete line, such as the tail of
        // cut-off output. Output with no newline at all yields an empty list.
        int end = text.LastIndexOf('\n');
        if (end < 0)
        {
            return result;
        }

        string? hash = null;
        int originalLine = 0;
        int finalLine = 0;
        CommitDetails? current = null;
        foreach (string line in text[..end].Split('\n'))
        {
            if (line.StartsWith('\t'))
            {
                if (hash is null || current is null)
                {
                    throw new InvalidDataException("A blame line has no header.");
                }

                // The date is computed here, when the row is emitted, so it does not matter
                // whether author-time or author-tz arrived first.
                current.Complete();
                result.Add(new GitBlameLine(finalLine, hash, originalLine, current.Path,
                    current.AuthorName, current.AuthorEmail, current.AuthorDate, current.Summary,
                    line[1..]));
                hash = null;
                continue;
            }

            if (hash is null)
            {
                string[] header = line.Split(' ');
                // NumberStyles.None rejects signs and whitespace. Any fields after the third, such
                // as a group count, are ignored.
                if (header.Length < 3
                    || !int.TryParse(header[1], global::System.Globalization.NumberStyles.None,
                        global::System.Globalization.CultureInfo.InvariantCulture, out originalLine)
                    || !int.TryParse(header[2], global::System.Globalization.NumberStyles.None,
                        global::System.Globalization.CultureInfo.InvariantCulture, out finalLine))
                {
                    throw new InvalidDataException("A blame header is malformed.");
                }

                hash = header[0];
                if (!details.TryGetValue(hash, out current))
                {
                    current = new CommitDetails();
                    details[hash] = current;
                }
                continue;
            }

            // The key ends at the first space, and a line with no space gets an empty value.
            int space = line.IndexOf(' ', StringComparison.Ordinal);
            string key = space < 0 ? line : line[..space];
            string value = space < 0 ? string.Empty : line[(space + 1)..];
            // Keys not listed here, such as committer fields, are skipped.
            switch (key)
            {
                case "author":
                    current!.AuthorName = value;
                    break;
                case "author-mail":
                    // "<jane@example.com>" — the angle brackets are presentation.
                    current!.AuthorEmail = value.Trim('<', '>');
                    break;
                case "author-time":
                    current!.SetTime(value);
                    break;
                case "author-tz":
                    current!.SetZone(value);
                    break;
                case "summary":
                    current!.Summary = value;
                    break;
                case "filename":
                    current!.Path = value;
                    break;
            }
        }
        return result;
    }

    private sealed class CommitDetails
    {
        public string AuthorName = string.Empty;
        public string AuthorEmail = string.Empty;
        public DateTimeOffset AuthorDate;
        public string Summary = string.Empty;
        public string Path = string.Empty;
        private long _seconds;
        private TimeSpan _offset;

        public void SetTime(string value) => _seconds = long.Parse(value,
            global::System.Globalization.CultureInfo.InvariantCulture);

        public void SetZone(string value)
        {
            // "+0530" — committed under an offset, so it must be read as one.
            int sign = value[0] == '-' ? -1 : 1;
            // This expects git's five-character form: "-0130" gives -1 × 1h30m, which is -01:30.
            int hours = int.Parse(value.AsSpan(1, 2), global::System.Globalization.CultureInfo.InvariantCulture);
            int minutes = int.Parse(value.AsSpan(3, 2), global::System.Globalization.CultureInfo.InvariantCulture);
            _offset = sign * new TimeSpan(hours, minutes, 0);
        }

        /// <summary>
        /// For example, _seconds 0 with an offset of +05:30 gives 1970-01-01 05:30 +05:30.
        /// </summary>
        public void Complete() => AuthorDate =
            DateTimeOffset.FromUnixTimeSeconds(_seconds).ToOffset(_offset);
    }
}
