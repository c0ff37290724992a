/*
 * Opens a stored comparison's result file and streams it as CSV change rows or as unified-diff
 * hunks, without loading the whole file. TableRows feeds a StreamReader through the Csv tokenizer
 * and treats the first row as a header that fixes how many key columns follow the kind column.
 * TextHunks splits raw bytes on newline with Lines and Trim, starts a hunk at each "@@" header
 * parsed by ParseHeader and ParseRange, and decodes each payload with the encoding LineEncoding picks
 * from the entry's counts. Number and ChangePercent are standalone helpers for numeric cells.
 */
namespace UwVCmp.Core;

// CompareReader reads a comparison's result file as streaming records: CSV table rows with their
// key columns, or unified-diff text hunks. The original line encoding is settled from
// meta.json counts.transcoded and counts.oldEncoding. No method writes to the filesystem.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using UwDiff.Core;

/// <summary>Reads the result file of one <see cref="CompareEntry"/> as table rows or text hunks.</summary>
public sealed class CompareReader
{
    public CompareReader(CompareEntry entry)
    {
        Entry = entry;
    }

    public CompareEntry Entry { get; }

    /// <summary>Header key columns for one table row. Populated by <see cref="TableRows"/>.</summary>
    public IReadOnlyList<string> KeyColumns { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Tokenizes CSV one character at a time: a quote opens a quoted field only as the field's
    /// first character, and a doubled quote inside quotes yields one literal quote. Carriage
    /// returns are dropped outside quotes but kept inside them.
    /// </summary>
    private static IEnumerable<List<string>> Csv(TextReader reader)
    {
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        // any marks that the current row has content, so a line holding only a comma or an empty
        // quoted field still yields a row, while a blank line yields nothing.
        bool any = false;
        int c;
        while ((c = reader.Read()) >= 0)
        {
            var ch = (char)c;
            if (quoted)
            {
                if (ch == '"')
                {
                    if (reader.Peek() == '"')
                    {
                        reader.Read();
                        field.Append('"');
                    }
                    else
                        quoted = false;
                }
                else
                    field.Append(ch);
                continue;
            }
            switch (ch)
            {
                case '\r':
                    continue;
                case '"' when field.Length == 0:
                    quoted = true;
                    any = true;
                    continue;
                case ',':
                    row.Add(field.ToString());
                    field.Clear();
                    any = true;
                    continue;
                case '\n':
                    if (any || field.Length > 0)
                    {
                        row.Add(field.ToString());
                        yield return row;
                    }
                    row = new List<string>();
                    field.Clear();
                    any = false;
                    continue;
            }
            field.Append(ch);
            any = true;
        }
        // Flushes a last row that has no trailing newline.
        if (any || field.Length > 0)
        {
            row.Add(field.ToString());
            yield return row;
        }
    }

    /// <summary>
    /// For "@@ -12,5 +12,7 @@" the parts give (12,5) and (12,7). With fewer than three parts it
    /// returns null, and TextHunks then drops lines until the next header.
    /// </summary>
    private static TextHunk? ParseHeader(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
            return null;
        var (oldStart, oldCount) = ParseRange(parts[1]);
        var (newStart, newCount) = ParseRange(parts[2]);
        return new TextHunk(oldStart, oldCount, newStart, newCount, new List<(char, string)>());
    }

    /// <summary>
    /// Splits on the newline byte rather than decoded text so each payload can be decoded later.
    /// This works because LineEncoding only picks ASCII-compatible encodings. Empty lines yield
    /// empty arrays.
    /// </summary>
    private static IEnumerable<byte[]> Lines(Stream stream)
    {
        var line = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int n;
        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < n; i++)
            {
                if (buffer[i] != (byte)'\n')
                    line.WriteByte(buffer[i]);
                else
                {
                    yield return Trim(line);
                    line.SetLength(0);
                }
            }
        }
        if (line.Length > 0)
            yield return Trim(line);
    }

    /// <summary>
    /// Reads the result file as CSV table rows; the first row is the header. Returns nothing when
    /// the entry has no result file or the file does not exist.
    /// </summary>
    public IEnumerable<TableChange> TableRows()
    {
        if (Entry.ResultFile is null || !File.Exists(Entry.ResultFile))
            yield break;
        using var reader = new StreamReader(Entry.ResultFile, new UTF8Encoding(false), true, 64 * 1024);
        bool first = true;
        int keyColumns = 0;
        foreach (var line in Csv(reader))
        {
            if (first)
            {
                first = false;
                // A 6-column header gives 2 key columns at indexes 1 and 2, and the cells at 3, 4
                // and 5 fill the rest of the TableChange.
                keyColumns = Math.Max(0, line.Count - 4);
                // Set only when enumeration reaches the header, so KeyColumns stays empty until
                // the caller starts iterating.
                KeyColumns = new ListView<string>(line.Skip(1).Take(keyColumns).ToList());
                continue;
            }
            // Rows too short for the header layout are skipped instead of failing on indexing.
            if (line.Count < keyColumns + 4) continue;
            // The three kind words in the file map to English names; any other value passes
            // through unchanged.
            var kind = line[0] switch { "追加" => "added", "削除" => "deleted", "変更" => "changed", var s => s };
            yield return new TableChange(kind, line.Skip(1).Take(keyColumns).ToArray(),
                line[keyColumns + 1], line[keyColumns + 2], line[keyColumns + 3]);
        }
    }

    /// <summary>
    /// Reads the result file as unified-diff hunks. Lines before the first "@@" header, and lines
    /// not starting with '+', '-' or ' ', are skipped.
    /// </summary>
    /// <remarks>Line payloads are decoded with the original file's encoding.</remarks>
    public IEnumerable<TextHunk> TextHunks()
    {
        if (Entry.ResultFile is null || !File.Exists(Entry.ResultFile))
            yield break;
        var encoding = LineEncoding();
        using var stream = new FileStream(Entry.ResultFile, FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, FileOptions.SequentialScan);
        TextHunk? current = null;
        foreach (var line in Lines(stream))
        {
            // Each header closes the hunk in progress. Headers are decoded as ASCII since they
            // hold only markers and numbers.
            if (line.Length >= 2 && line[0] == (byte)'@' && line[1] == (byte)'@')
            {
                if (current is not null) yield return current;
                current = ParseHeader(Encoding.ASCII.GetString(line));
                continue;
            }
            // Drops lines before any parsed hunk and lines with any other first byte.
            if (current is not null && line.Length > 0 && (line[0] == '+' || line[0] == '-' || line[0] == ' '))
            {
                var marker = (char)line[0];
                if (marker is '+' or '-' or ' ')
                    current.Lines.Add((marker, encoding.GetString(line, 1, line.Length - 1)));
            }
        }
        if (current is not null) yield return current;
    }

    private Encoding LineEncoding()
    {
        // Counts that are absent or hold the wrong JSON type mean not transcoded and no old
        // encoding, which falls back to UTF-8 without a BOM.
        var transcoded = Entry.Counts?["transcoded"] is JsonValue tv && tv.TryGetValue<bool>(out var ok) && ok;
        string? oldEncoding = Entry.Counts?["oldEncoding"] is JsonValue ov && ov.TryGetValue<string>(out var s) ? s : null;
        if (transcoded || oldEncoding is null)
            return new UTF8Encoding(false);
        try
        {
            // Normalizes the name, e.g. "UTF-16" becomes "utf16". A name Parse rejects, a null
            // result or a non-ASCII-compatible encoding also falls back to UTF-8.
            var name = oldEncoding.ToLowerInvariant().Replace("-", "").Replace("_", "");
            return TextEncodings.Parse(name) is { } read && TextEncodings.IsAsciiCompatible(read) ? TextEncodings.Get(read) : new UTF8Encoding(false);
        }
        catch (ArgumentException) { return new UTF8Encoding(false); }
    }

    /// <summary>Numeric value of a cell: whole string trimmed, commas stripped; null when not a finite number.</summary>
    public static double? Number(string text)
    {
        // Commas are stripped because NumberStyles.Float does not accept group separators, so
        // "1,234.5" gives 1234.5. "NaN" parses but is rejected as not finite.
        var s = text.Trim().Replace(",", "");
        return s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)
            ? d : null;
    }

    /// <summary>(new-old)/Abs(old)*100, null when either value is unreadable or old is 0.</summary>
    public static double? ChangePercent(string oldText, string newText)
        => Number(oldText) is { } old && Number(newText) is { } newer && old != 0
            ? (newer - old) / Math.Abs(old) * 100 : null;

    private static (long, long) ParseRange(string s)
    {
        // Drops the leading sign character. A range without a comma, as in "+3", means a count of
        // 1. A malformed number makes long.Parse throw FormatException.
        var p = s[1..].Split(',');
        return (long.Parse(p[0], CultureInfo.InvariantCulture), p.Length > 1 ? long.Parse(p[1], CultureInfo.InvariantCulture) : 1);
    }

    private static byte[] Trim(MemoryStream m)
    {
        // GetBuffer returns the underlying array without copying, and it can be longer than
        // Length. So only the first Length bytes are used, and one trailing carriage return is
        // removed for CRLF input. ToArray copies them out, so Lines can reset the stream for the
        // next line.
        var b = m.GetBuffer();
        int n = (int)m.Length;
        if (n > 0 && b[n - 1] == '\r')
            n--;
        return b.AsSpan(0, n).ToArray();
    }
}

/// <summary>One stored comparison: its folder, metadata and the derived result file path.</summary>
public sealed record CompareEntry(string Id, string Folder, JsonObject Meta, bool Reused, bool Stale)
{
    /// <summary>
    /// Mode and Exit expect meta.json to hold these keys with a string and an integer value.
    /// </summary>
    public string Mode => Meta["mode"]!.GetValue<string>();
    public int Exit => Meta["exit"]!.GetValue<int>();

    /// <summary>Full path of the result file inside the entry folder, or null when the metadata records no result file.</summary>
    public string? ResultFile => Meta["resultFile"] is JsonValue v && v.TryGetValue<string>(out var name) ? Path.Combine(Folder, name) : null;

    /// <summary>
    /// Cast directly, so List expects a "conditions" object whose listed entries are all strings.
    /// </summary>
    public JsonObject Conditions => (JsonObject)Meta["conditions"]!;

    /// <summary>The parsed "counts" sub-object when it is present and is an object; null for absent values, scalars (wrong type), or other malformed shapes.</summary>
    public JsonObject? Counts => Meta["counts"] as JsonObject;

    /// <summary>Conditions list in recorded order (empty when absent).</summary>
    public IReadOnlyList<string> List(string name)
        => Conditions[name] is JsonArray array ? new ListView<string>(array.Select(x => x!.GetValue<string>()).ToList()) : Array.Empty<string>();
}
