/*
 * An index of the rows of a result CSV (UTF-8, quoted fields may hold commas and line breaks): the
 * cells of the header, and the byte offset and the first cell (the kind) of every row after it.
 * Row parses one row again from its offset, so a large result opens without holding all its cells.
 */
using System.Text;

namespace UwDiff.App.Views;

public sealed class CsvRowIndex
{
    readonly string _path;
    readonly List<long> _offsets = [];
    readonly List<string> _kinds = [];

    CsvRowIndex(string path) => _path = path;

    public int Count => _offsets.Count;

    /// <summary>The first cell of every row, in order.</summary>
    public IReadOnlyList<string> Kinds => _kinds;

    /// <summary>The cells of the header row.</summary>
    public string[] Header { get; private set; } = [];

    public static CsvRowIndex Build(string csvPath)
    {
        var index = new CsvRowIndex(csvPath);
        var intern = new Dictionary<string, string>();
        using var fs = new FileStream(csvPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16, FileOptions.SequentialScan);
        SkipBom(fs);
        bool header = true;
        while (true)
        {
            long at = fs.Position;
            var row = ReadRow(fs);
            if (row is null) break;
            if (header) { header = false; index.Header = row.ToArray(); continue; }
            if (row.Count == 1 && row[0].Length == 0) continue;
            string kind = intern.TryGetValue(row[0], out var k) ? k : intern[row[0]] = row[0];
            index._offsets.Add(at);
            index._kinds.Add(kind);
        }
        return index;
    }

    /// <summary>The cells of row i (0 = the first row after the header).</summary>
    public string[] Row(int i) => Rows([i]).First();

    /// <summary>The cells of the given rows, in the order given, read through one open file.</summary>
    public IEnumerable<string[]> Rows(IEnumerable<int> rows)
    {
        using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        foreach (int i in rows)
        {
            fs.Position = _offsets[i];
            yield return ReadRow(fs)?.ToArray() ?? [];
        }
    }

    static void SkipBom(Stream s)
    {
        Span<byte> bom = stackalloc byte[3];
        if (s.ReadAtLeast(bom, 3, false) < 3 || !bom.SequenceEqual("\uFEFF"u8)) s.Position = 0;
    }

    /// <summary>One CSV record from the stream's position, or null at the end.</summary>
    static List<string>? ReadRow(Stream s)
    {
        var cells = new List<string>();
        var cell = new MemoryStream();
        bool quoted = false, any = false;
        int b;
        while ((b = s.ReadByte()) >= 0)
        {
            any = true;
            if (quoted)
            {
                if (b != '"') { cell.WriteByte((byte)b); continue; }
                int next = s.ReadByte();
                if (next == '"') { cell.WriteByte((byte)'"'); continue; }
                quoted = false;
                if (next < 0) break;
                b = next;
            }
            if (b == '"' && cell.Length == 0) { quoted = true; continue; }
            if (b == ',') { cells.Add(Text(cell)); continue; }
            if (b == '\r') continue;
            if (b == '\n') { cells.Add(Text(cell)); return cells; }
            cell.WriteByte((byte)b);
        }
        if (!any) return null;
        cells.Add(Text(cell));
        return cells;
    }

    static string Text(MemoryStream cell)
    {
        string text = Encoding.UTF8.GetString(cell.GetBuffer(), 0, (int)cell.Length);
        cell.SetLength(0);
        return text;
    }
}
