/*
 * Reads lines of a prepared display file on demand. A line is found through the file's line index:
 * the block of up to 1024 lines that holds it is read and decoded at once, and the most recently
 * used blocks are kept, so scrolling reads each block once. Very long lines are cut for display.
 */
using System.Text;
using UwDiff.Core;
using UwDiff.Core.Text;

namespace UwDiff.App.Views;

public sealed class LineCache
{
    const int Blocks = 64;
    const int MaxChars = 10000;
    readonly DisplayFile _file;
    readonly Encoding _encoding;
    readonly Dictionary<long, string[]> _blocks = [];
    readonly Queue<long> _order = new();

    public LineCache(DisplayFile f)
    {
        _file = f;
        _encoding = TextEncodings.Get(f.Encoding);
    }

    public long Lines => _file.Index.Lines;

    /// <summary>The text of the 1-based line lineNo, without its line end ("" past the end).</summary>
    public string Get(long lineNo)
    {
        if (lineNo < 1 || lineNo > Lines) return "";
        long offset = _file.Index.Seek(lineNo, out long first);
        if (!_blocks.TryGetValue(first, out var block))
        {
            block = Read(offset, (int)Math.Min(LineIndex.Stride, Lines - first + 1));
            if (_order.Count >= Blocks) _blocks.Remove(_order.Dequeue());
            _blocks[first] = block;
            _order.Enqueue(first);
        }
        long at = lineNo - first;
        return at < block.Length ? block[at] : "";
    }

    string[] Read(long offset, int count)
    {
        var lines = new List<string>(count);
        using var fs = new FileStream(_file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        fs.Position = offset;
        var reader = new StreamReader(fs, _encoding, detectEncodingFromByteOrderMarks: false);
        var sb = new StringBuilder();
        int c;
        while (lines.Count < count && (c = reader.Read()) >= 0)
        {
            if (c == '\n')
            {
                lines.Add(Cut(sb));
                sb.Clear();
            }
            else if (sb.Length <= MaxChars) sb.Append((char)c);
        }
        if (lines.Count < count && sb.Length > 0) lines.Add(Cut(sb));
        return lines.ToArray();
    }

    static string Cut(StringBuilder sb)
    {
        if (sb.Length > 0 && sb[^1] == '\r') sb.Length--;
        return sb.Length > MaxChars ? sb.ToString(0, MaxChars) + Loc.T("LongLine") : sb.ToString();
    }
}
