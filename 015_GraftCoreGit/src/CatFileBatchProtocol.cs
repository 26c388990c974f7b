using System.Globalization;
using System.Text;

namespace Graft.Core.Git;

/// <summary>
/// The wire format of <c>git cat-file --batch</c>: one object name per request line; an answer is
/// <c>&lt;oid&gt; SP &lt;type&gt; SP &lt;size&gt; LF &lt;content&gt; LF</c>, or
/// <c>&lt;name&gt; SP missing LF</c> / <c>&lt;name&gt; SP ambiguous LF</c>. Reads answers off git's
/// standard output, one at a time, keeping the stream in step also when content is skipped.
/// </summary>
internal sealed class CatFileBatchProtocol
{
    private readonly Stream _output;
    private readonly byte[] _buffer = new byte[64 * 1024];
    private int _start;
    private int _end;

    public CatFileBatchProtocol(Stream output)
    {
        ArgumentNullException.ThrowIfNull(output);
        _output = output;
    }

    /// <summary>The request line for <paramref name="objectName"/>.</summary>
    /// <exception cref="ArgumentException">The name is empty or holds a line break or NUL, which the
    /// line-based request cannot carry.</exception>
    public static byte[] EncodeRequest(string objectName)
    {
        ArgumentException.ThrowIfNullOrEmpty(objectName);
        if (objectName.AsSpan().IndexOfAny('\n', '\r', '\0') >= 0)
        {
            throw new ArgumentException("An object name cannot hold a line break or NUL.", nameof(objectName));
        }

        return Encoding.UTF8.GetBytes(objectName + "\n");
    }

    /// <summary>
    /// Reads the answer to the request for <paramref name="objectName"/>. Content larger than
    /// <paramref name="maxBytes"/> is read past, not kept, and answered as
    /// <see cref="CatFileStatus.TooLarge"/>.
    /// </summary>
    /// <exception cref="IOException">git's output ended before the answer did.</exception>
    /// <exception cref="InvalidDataException">The answer does not follow the format.</exception>
    public async Task<CatFileResult> ReadAnswerAsync(string objectName, long maxBytes, CancellationToken cancellationToken)
    {
        var header = await ReadLineAsync(cancellationToken).ConfigureAwait(false);
        if (header.EndsWith(" missing", StringComparison.Ordinal))
        {
            return CatFileResult.NotFound(objectName, CatFileStatus.Missing);
        }

        if (header.EndsWith(" ambiguous", StringComparison.Ordinal))
        {
            return CatFileResult.NotFound(objectName, CatFileStatus.Ambiguous);
        }

        var fields = header.Split(' ');
        if (fields.Length != 3
            || !long.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var size))
        {
            throw new InvalidDataException($"Unexpected git cat-file answer: {header}");
        }

        var (objectId, objectType) = (fields[0], fields[1]);
        if (size > maxBytes || size > Array.MaxLength)
        {
            await SkipAsync(size, cancellationToken).ConfigureAwait(false);
            await ExpectLineFeedAsync(cancellationToken).ConfigureAwait(false);
            return new CatFileResult(objectName, CatFileStatus.TooLarge, objectType, objectId, size, ReadOnlyMemory<byte>.Empty);
        }

        var content = new byte[size];
        await ReadExactlyAsync(content, cancellationToken).ConfigureAwait(false);
        await ExpectLineFeedAsync(cancellationToken).ConfigureAwait(false);
        return new CatFileResult(objectName, CatFileStatus.Found, objectType, objectId, size, content);
    }

    private async Task<string> ReadLineAsync(CancellationToken cancellationToken)
    {
        var line = new MemoryStream();
        while (true)
        {
            await FillAsync(cancellationToken).ConfigureAwait(false);
            var available = _buffer.AsSpan(_start, _end - _start);
            var newline = available.IndexOf((byte)'\n');
            if (newline >= 0)
            {
                line.Write(available[..newline]);
                _start += newline + 1;
                return Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
            }

            line.Write(available);
            _start = _end;
        }
    }

    private async Task ReadExactlyAsync(Memory<byte> target, CancellationToken cancellationToken)
    {
        while (!target.IsEmpty)
        {
            await FillAsync(cancellationToken).ConfigureAwait(false);
            var count = Math.Min(target.Length, _end - _start);
            _buffer.AsMemory(_start, count).CopyTo(target);
            _start += count;
            target = target[count..];
        }
    }

    private async Task SkipAsync(long count, CancellationToken cancellationToken)
    {
        while (count > 0)
        {
            await FillAsync(cancellationToken).ConfigureAwait(false);
            var step = (int)Math.Min(count, _end - _start);
            _start += step;
            count -= step;
        }
    }

    private async Task ExpectLineFeedAsync(CancellationToken cancellationToken)
    {
        await FillAsync(cancellationToken).ConfigureAwait(false);
        if (_buffer[_start++] != (byte)'\n')
        {
            throw new InvalidDataException("A git cat-file answer does not end with a line feed.");
        }
    }

    /// <summary>Makes sure at least one unread byte is buffered.</summary>
    private async ValueTask FillAsync(CancellationToken cancellationToken)
    {
        if (_start < _end)
        {
            return;
        }

        _start = 0;
        _end = await _output.ReadAsync(_buffer, cancellationToken).ConfigureAwait(false);
        if (_end == 0)
        {
            throw new IOException("git cat-file --batch ended its output mid-answer.");
        }
    }
}
