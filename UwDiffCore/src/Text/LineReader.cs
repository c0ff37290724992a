/*
 * Reads a stream line by line without decoding it: each line comes without its '\n', together
 * with whether it had one, and Position counts the bytes read so far.
 */
namespace UwDiff.Core.Text;

internal sealed class LineReader(Stream stream)
{
    byte[] _buf = new byte[1 << 16];
    int _start, _end;
    bool _eof;

    /// <summary>Bytes consumed so far, which is where the next line starts.</summary>
    public long Position { get; private set; }

    /// <summary>The next line; the span is only valid until the next call.</summary>
    public bool Read(out ReadOnlySpan<byte> line, out bool newline)
    {
        while (true)
        {
            int i = _buf.AsSpan(_start, _end - _start).IndexOf((byte)'\n');
            if (i >= 0)
            {
                line = _buf.AsSpan(_start, i);
                newline = true;
                _start += i + 1;
                Position += i + 1;
                return true;
            }
            if (_eof)
            {
                newline = false;
                line = _buf.AsSpan(_start, _end - _start);
                if (line.IsEmpty) return false;
                Position += line.Length;
                _start = _end;
                return true;
            }
            if (_start > 0)
            {
                Buffer.BlockCopy(_buf, _start, _buf, 0, _end - _start);
                _end -= _start;
                _start = 0;
            }
            if (_end == _buf.Length) Array.Resize(ref _buf, _buf.Length * 2);
            int n = stream.Read(_buf, _end, _buf.Length - _end);
            if (n == 0) _eof = true;
            else _end += n;
        }
    }
}
