/*
 * One table read into memory as UTF-8 bytes: its header and the byte range of every data row
 * (RowRef). The delimiter (, tab ; |) is found from the header line unless it is given; with quotes
 * on, a field that starts with '"' runs to its closing quote, doubled quotes stand for one and line
 * breaks may sit inside; with quotes off, '"' is a plain character. Empty lines hold no row.
 * SetKeys picks the key columns, hashes each row's key and chains the rows whose keys are equal,
 * so a key is found, and repeated keys are counted, without making a string for every row.
 */
using System.Text;
using UwDiff.Core.Text;

namespace UwDiff.Core.Diff;

internal sealed class CsvTable
{
    static readonly UTF8Encoding Utf8 = new(false);

    readonly byte[] _data;
    readonly int _length;
    readonly List<RowRef> _rows = [];
    readonly Dictionary<ulong, int> _first = [];
    // Per row: the next row with the same key, the next key that shares the hash (set on a key's
    // first row), and the last row of the key (same).
    int[] _nextSame = [], _nextKey = [], _last = [];
    byte[] _scratch = new byte[256];

    CsvTable(byte[] data, int length, byte? delimiter, bool quotes)
    {
        _data = data;
        _length = length;
        Quotes = quotes;
        Delimiter = delimiter ?? Detect(data.AsSpan(0, length), quotes);
        int pos = 0;
        var fields = new List<(int Start, int Length)>();
        Header = [];
        bool header = false;
        while (pos < _length)
        {
            int start = pos;
            pos = Scan(start, fields, out int end);
            if (end == start) continue;
            if (!header)
            {
                header = true;
                Header = fields.Select(f => Value(f.Start, f.Length)).ToArray();
                QuotesAll = quotes && fields.All(f => f.Length > 0 && _data[f.Start] == '"');
                LineEnd = end < _length && _data[end] == '\r' ? "\r\n" : "\n";
            }
            else _rows.Add(new RowRef { Start = start, Length = end - start });
        }
    }

    public byte Delimiter { get; }
    public bool Quotes { get; }
    public string[] Header { get; }
    /// <summary>Every header field is quoted, so rows written into this table quote every field.</summary>
    public bool QuotesAll { get; }
    /// <summary>The header line's line end, used for rows written into this table.</summary>
    public string LineEnd { get; } = "\n";
    public int Count => _rows.Count;
    public int Length => _length;
    public RowRef this[int row] => _rows[row];
    public int[] KeyColumns { get; private set; } = [];
    /// <summary>Rows whose key repeats the key of an earlier row (after SetKeys).</summary>
    public int DuplicateRows { get; private set; }

    /// <summary>
    /// Reads the input's text as UTF-8; progress gets the bytes read so far. Throws
    /// InvalidDataException for a table past what one array holds.
    /// </summary>
    public static CsvTable Read(TextInput input, byte? delimiter, bool quotes, Action<long>? progress)
    {
        using var s = input.OpenCompared(input.Encoding != FileEncoding.Utf8);
        var buf = new byte[(int)Math.Clamp(input.Length + 1, 4096, Array.MaxLength)];
        int n = 0, r;
        while ((r = s.Read(buf, n, buf.Length - n)) > 0)
        {
            n += r;
            progress?.Invoke(n);
            if (n < buf.Length) continue;
            if (n == Array.MaxLength) throw new InvalidDataException($"表が大きすぎます（2 GB まで）: {input.Name}");
            Array.Resize(ref buf, (int)Math.Min(Array.MaxLength, n * 2L));
        }
        return new CsvTable(buf, n, delimiter, quotes);
    }

    /// <summary>The candidate delimiter seen most often in the first line outside quotes (',' when none).</summary>
    static byte Detect(ReadOnlySpan<byte> data, bool quotes)
    {
        Span<int> seen = stackalloc int[4];
        ReadOnlySpan<byte> candidates = [(byte)',', (byte)'\t', (byte)';', (byte)'|'];
        bool quoted = false;
        foreach (byte b in data)
        {
            if (quotes && b == '"') quoted = !quoted;
            else if (quoted) continue;
            else if (b == '\n') break;
            else if (candidates.IndexOf(b) is var i and >= 0) seen[i]++;
        }
        int best = 0;
        for (int i = 1; i < 4; i++)
            if (seen[i] > seen[best]) best = i;
        return candidates[best];
    }

    /// <summary>
    /// Scans the row that starts at pos: fields gets the raw range of each field, end the end of the
    /// row before its line end. Returns where the next row starts.
    /// </summary>
    int Scan(int pos, List<(int Start, int Length)> fields, out int end)
    {
        fields.Clear();
        int i = pos, fieldStart = pos;
        bool quoted = false;
        for (; i < _length; i++)
        {
            byte b = _data[i];
            if (quoted)
            {
                if (b == '"')
                {
                    if (i + 1 < _length && _data[i + 1] == '"') i++;
                    else quoted = false;
                }
            }
            else if (b == '"' && Quotes && i == fieldStart) quoted = true;
            else if (b == Delimiter)
            {
                fields.Add((fieldStart, i - fieldStart));
                fieldStart = i + 1;
            }
            else if (b == '\n') break;
        }
        end = !quoted && i > fieldStart && _data[i - 1] == '\r' ? i - 1 : i;
        fields.Add((fieldStart, end - fieldStart));
        return Math.Min(i + 1, _length);
    }

    /// <summary>The raw ranges of a row's fields (quotes and all); into is reused.</summary>
    public List<(int Start, int Length)> Fields(int row, List<(int Start, int Length)> into)
    {
        Scan(_rows[row].Start, into, out _);
        return into;
    }

    public ReadOnlySpan<byte> Bytes(int start, int length) => _data.AsSpan(start, length);

    /// <summary>A field's text: without its quotes and with doubled quotes made single.</summary>
    public string Value(int start, int length)
    {
        if (_scratch.Length < length) _scratch = new byte[length * 2];
        return Utf8.GetString(_scratch, 0, Unquote(_data.AsSpan(start, length), _scratch));
    }

    int Unquote(ReadOnlySpan<byte> raw, Span<byte> into)
    {
        if (!Quotes || raw.IsEmpty || raw[0] != '"')
        {
            raw.CopyTo(into);
            return raw.Length;
        }
        int n = 0;
        for (int i = 1; i < raw.Length; i++)
        {
            if (raw[i] == '"')
            {
                if (i + 1 < raw.Length && raw[i + 1] == '"') i++;
                else continue;
            }
            into[n++] = raw[i];
        }
        return n;
    }

    /// <summary>The text of a row's column ("" where the row is short).</summary>
    public string Cell(int row, int column, List<(int Start, int Length)> fields)
    {
        Fields(row, fields);
        return column < fields.Count ? Value(fields[column].Start, fields[column].Length) : "";
    }

    public string[] Keys(int row)
    {
        var fields = Fields(row, []);
        return KeyColumns.Select(c => c < fields.Count ? Value(fields[c].Start, fields[c].Length) : "").ToArray();
    }

    /// <summary>The column of a key given by header name or as #N (1-based); -1 when there is none.</summary>
    public int Column(string spec)
    {
        if (spec is ['#', .. var number] && int.TryParse(number, out int n) && n >= 1)
            return n <= Header.Length ? n - 1 : -1;
        return Array.IndexOf(Header, spec);
    }

    /// <summary>
    /// Sets the key columns and indexes the rows by key. Throws ArgumentException naming a key
    /// column that the header lacks; side names the table in that message.
    /// </summary>
    public void SetKeys(IReadOnlyList<string> specs, string side)
    {
        KeyColumns = specs.Select(spec => Column(spec) is var c and >= 0 ? c
            : throw new ArgumentException($"キー列「{spec}」が{side}の見出しにありません（見出し: {(Header.Length > 0 ? string.Join(", ", Header) : "なし")}）")).ToArray();
        int count = _rows.Count;
        _nextSame = new int[count];
        _nextKey = new int[count];
        _last = new int[count];
        Array.Fill(_nextSame, -1);
        Array.Fill(_nextKey, -1);
        var fields = new List<(int Start, int Length)>();
        for (int r = 0; r < count; r++)
        {
            var row = _rows[r];
            Scan(row.Start, fields, out _);
            ulong h = Seed;
            for (int k = 0; k < KeyColumns.Length; k++)
            {
                var (start, length) = KeyColumns[k] < fields.Count ? fields[KeyColumns[k]] : (row.Start + row.Length, 0);
                if (k == 0)
                {
                    row.KeyStart = start;
                    row.KeyLength = length;
                    row.KeyQuoted = Quotes && length > 0 && _data[start] == '"';
                }
                if (_scratch.Length < length) _scratch = new byte[length * 2];
                h = Mix(k == 0 ? h : Mix(h, [0x1F]), _scratch.AsSpan(0, Unquote(_data.AsSpan(start, length), _scratch)));
            }
            row.KeyHash = h;
            _rows[r] = row;
            Chain(r, h);
        }
    }

    void Chain(int r, ulong hash)
    {
        _last[r] = r;
        if (!_first.TryGetValue(hash, out int g))
        {
            _first[hash] = r;
            return;
        }
        while (true)
        {
            if (SameKey(g, this, r))
            {
                _nextSame[_last[g]] = r;
                _last[g] = r;
                DuplicateRows++;
                return;
            }
            if (_nextKey[g] < 0)
            {
                _nextKey[g] = r;
                return;
            }
            g = _nextKey[g];
        }
    }

    const ulong Seed = 14695981039346656037;

    static ulong Mix(ulong h, ReadOnlySpan<byte> bytes)
    {
        foreach (byte b in bytes) h = (h ^ b) * 1099511628211;
        return h;
    }

    /// <summary>The hash a row with these key values gets.</summary>
    public static ulong Hash(IReadOnlyList<string> keys)
    {
        ulong h = Seed;
        for (int k = 0; k < keys.Count; k++)
            h = Mix(k == 0 ? h : Mix(h, [0x1F]), Utf8.GetBytes(keys[k]));
        return h;
    }

    /// <summary>The first row whose key has the hash and passes same, or -1; NextSame gives the others in order.</summary>
    public int Find(ulong hash, Func<int, bool> same)
    {
        for (int g = _first.TryGetValue(hash, out int f) ? f : -1; g >= 0; g = _nextKey[g])
            if (same(g)) return g;
        return -1;
    }

    /// <summary>The first row with these key values, or -1.</summary>
    public int Find(IReadOnlyList<string> keys) => Find(Hash(keys), g => Keys(g).AsSpan().SequenceEqual(keys.ToArray()));

    /// <summary>The first row with the key of other's row, or -1.</summary>
    public int Find(CsvTable other, int row) => Find(other._rows[row].KeyHash, g => SameKey(g, other, row));

    /// <summary>Whether a row's key equals the key of other's row (an unquoted single key by its bytes).</summary>
    bool SameKey(int row, CsvTable other, int otherRow)
    {
        RowRef a = _rows[row], b = other._rows[otherRow];
        if (KeyColumns.Length == 1 && !a.KeyQuoted && !b.KeyQuoted)
            return Bytes(a.KeyStart, a.KeyLength).SequenceEqual(other.Bytes(b.KeyStart, b.KeyLength));
        return Keys(row).AsSpan().SequenceEqual(other.Keys(otherRow));
    }

    /// <summary>The next row after row whose key is the same, or -1.</summary>
    public int NextSame(int row) => _nextSame[row];

    /// <summary>A field as written into a table: quoted when forced or when its text needs it.</summary>
    public static string Field(string value, char delimiter, bool quote)
        => quote || value.AsSpan().IndexOfAny([delimiter, '"', '\r', '\n']) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
}
