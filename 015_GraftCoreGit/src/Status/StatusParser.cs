using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace Graft.Core.Git.Status;

/// <summary>
/// Parses the NUL-separated porcelain v2 output of <c>git status --porcelain=v2 -z --branch</c>.
/// </summary>
public static class StatusParser
{
  // Expected fields of each record type, counted before the path so that paths with spaces
  // stay intact.
  private const int OrdinaryFieldCount = 8;
  private const int RenamedFieldCount = 9;
  private const int UnmergedFieldCount = 10;

  /// <summary>
  /// Parses porcelain v2 output into a status snapshot.
  /// </summary>
  /// <param name="output">
  /// The raw output, records terminated by NUL, decoded as UTF-8; invalid byte sequences
  /// are replaced.
  /// </param>
  /// <exception cref="FormatException">The input is malformed.</exception>
  public static StatusSnapshot Parse(ReadOnlySpan<byte> output)
  {
    StatusSnapshot snapshot = new();

    ImmutableArray<StatusEntry>.Builder entries = ImmutableArray.CreateBuilder<StatusEntry>();

    int position = 0;
    while (position < output.Length)
    {
      ReadOnlySpan<byte> recordBytes = NextToken(output, ref position);
      if (recordBytes.IsEmpty)
      {
        continue;
      }

      string record = Encoding.UTF8.GetString(recordBytes);
      // NextToken never returns an empty span here, so record holds at least one character and
      // index 0 is in range.
      switch (record[0])
      {
        case '#':
          snapshot = ApplyHeader(snapshot, record);
          break;

        case '1':
          entries.Add(ParseOrdinary(record));
          break;

        case '2':
        {
          // The rename source path follows as its own NUL-terminated record.
          string originalPath = Encoding.UTF8.GetString(NextToken(output, ref position));
          entries.Add(ParseRenamed(record, originalPath));
          break;
        }

        case 'u':
          entries.Add(ParseUnmerged(record));
          break;

        case '?':
          entries.Add(ParseSimple(record, StatusEntryKind.Untracked));
          break;

        case '!':
          entries.Add(ParseSimple(record, StatusEntryKind.Ignored));
          break;

        default:
          throw new FormatException($"Unknown status record: {Truncate(record)}");
      }
    }

    // Header values accumulate in snapshot while entries collect separately; they are joined once
    // so the builder is not copied per record.
    return snapshot with { Entries = entries.ToImmutable() };
  }

  // Finds the next NUL-delimited token without allocating. Returns an empty span at the end.
  private static ReadOnlySpan<byte> NextToken(ReadOnlySpan<byte> output, ref int position)
  {
    ReadOnlySpan<byte> remaining = output[position..];
    int end = remaining.IndexOf((byte)0);
    if (end < 0)
    {
      // Output without a trailing NUL still yields its last token instead of losing it.
      position = output.Length;
      return remaining;
    }

    position += end + 1;
    return remaining[..end];
  }

  private static StatusSnapshot ApplyHeader(StatusSnapshot snapshot, string line)
  {
    // Splitting into at most three parts keeps spaces in the value, so "# branch.ab +2 -1" gives
    // the value "+2 -1".
    string[] tokens = line.Split(' ', 3);
    if (tokens.Length < 3)
    {
      // Headers without a value are skipped rather than rejected.
      return snapshot;
    }

    string value = tokens[2];
    switch (tokens[1])
    {
      case "branch.oid":
        // "(initial)" marks an unborn branch.
        snapshot = snapshot with { Oid = value == "(initial)" ? null : value };
        break;

      case "branch.head":
        // "(detached)" replaces the branch name on a detached HEAD.
        snapshot = value == "(detached)"
          ? snapshot with { Branch = null, IsDetached = true }
          : snapshot with { Branch = value, IsDetached = false };
        break;

      case "branch.upstream":
        snapshot = snapshot with { Upstream = value };
        break;

      case "branch.ab":
      {
        string[] counts = value.Split(' ');
        if (counts.Length != 2
          || !int.TryParse(counts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int ahead)
          || !int.TryParse(counts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int behind))
        {
          // A present but malformed branch.ab aborts the whole parse rather than leaving the
          // counts null.
          throw new FormatException($"Malformed branch.ab header: {Truncate(line)}");
        }

        // Git writes ahead with "+" and behind with "-", so "+2 -1" stores Ahead 2 and Behind 1.
        // Ahead and Behind stay null when no branch.ab header appears.
        snapshot = snapshot with { Ahead = Math.Abs(ahead), Behind = Math.Abs(behind) };
        break;
      }

      // Unknown headers are ignored.
    }

    return snapshot;
  }

  private static StatusEntry ParseOrdinary(string line)
  {
    (string[] fields, string path) = SplitFields(line, OrdinaryFieldCount);
    string code = fields[1];
    return new StatusEntry
    {
      Kind = StatusEntryKind.Ordinary,
      Path = path,
      Code = code,
      Index = ToChange(code[0], line),
      Worktree = ToChange(code[1], line),
      IsSubmodule = fields[2][0] == 'S',
    };
  }

  private static StatusEntry ParseRenamed(string line, string originalPath)
  {
    (string[] fields, string path) = SplitFields(line, RenamedFieldCount);
    string code = fields[1];
    string score = fields[8];
    // The score is a letter followed by digits, for example "R87" gives Kind Renamed with Score 87
    // and "C100" gives Copied with Score 100; a bare letter or any sign or space in the digits is
    // rejected.
    if (score.Length < 2
      || !int.TryParse(score.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int similarity))
    {
      throw new FormatException($"Malformed rename score: {Truncate(line)}");
    }

    return new StatusEntry
    {
      Kind = score[0] == 'C' ? StatusEntryKind.Copied : StatusEntryKind.Renamed,
      Path = path,
      OriginalPath = originalPath,
      Code = code,
      Index = ToChange(code[0], line),
      Worktree = ToChange(code[1], line),
      Score = similarity,
      IsSubmodule = fields[2][0] == 'S',
    };
  }

  private static StatusEntry ParseUnmerged(string line)
  {
    (string[] fields, string path) = SplitFields(line, UnmergedFieldCount);
    // The raw code is kept, but both sides map to Unmerged without checking the letters, since
    // each conflict variant is reported only as a conflict.
    return new StatusEntry
    {
      Kind = StatusEntryKind.Unmerged,
      Path = path,
      Code = fields[1],
      Index = StatusChange.Unmerged,
      Worktree = StatusChange.Unmerged,
      IsSubmodule = fields[2][0] == 'S',
    };
  }

  private static StatusEntry ParseSimple(string line, StatusEntryKind kind) =>
    line.Length < 3 || line[1] != ' '
      ? throw new FormatException($"Malformed status record: {Truncate(line)}")
      : new StatusEntry
      {
        Kind = kind,
        Path = line[2..],
      };

  // Splits a record into its leading fields (count in total, including the type) and the
  // remainder of the line, which is the path.
  private static (string[] Fields, string Path) SplitFields(string line, int count)
  {
    // Splitting into count + 1 parts leaves everything after the last fixed field, spaces
    // included, as the path; for an ordinary record with 8 fields, tokens 0 to 7 are fields and
    // token 8 is the path.
    string[] tokens = line.Split(' ', count + 1);
    // The XY code must be exactly two characters so ToChange can index code[0] and code[1] safely.
    return tokens.Length != count + 1 || tokens[1].Length != 2 || tokens[2].Length == 0 || tokens[^1].Length == 0
      ? throw new FormatException($"Malformed status record: {Truncate(line)}")
      : (tokens[..count], tokens[count]);
  }

  private static StatusChange ToChange(char letter, string line) =>
    letter switch
    {
      '.' => StatusChange.Unmodified,
      'M' => StatusChange.Modified,
      'T' => StatusChange.TypeChanged,
      'A' => StatusChange.Added,
      'D' => StatusChange.Deleted,
      'R' => StatusChange.Renamed,
      'C' => StatusChange.Copied,
      'U' => StatusChange.Unmerged,
      _ => throw new FormatException($"Unknown status letter '{letter}': {Truncate(line)}"),
    };

  /// <summary>
  /// Only error messages are cut to 120 characters, which keeps very long paths from flooding
  /// exception text.
  /// </summary>
  private static string Truncate(string text) => text.Length <= 120 ? text : text[..120] + "...";
}
