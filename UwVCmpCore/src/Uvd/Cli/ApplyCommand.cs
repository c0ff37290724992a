/*
 * Applies a table diff to the old table: uvd apply 旧 新 差分.csv -o 結果. The key columns are the
 * diff header's columns between 種別 and 列. 削除 removes the first remaining old row with the key;
 * 変更 sets the cell of the first remaining old row with the key whose cell still holds 旧; 追加
 * takes the next new row with the key (its columns matched to the old header by name) and puts it
 * after the old row that comes before it in the new table. Rows that cannot be applied are
 * reported on one line each and the rest is applied. The output keeps the old file's bytes where
 * nothing changed, and its encoding, byte order mark, delimiter, quoting and line ends where rows
 * are written. Exit 0 all applied, 1 some not applied, 2 could not apply.
 */
using System.Text;
using UwDiff.Core;
using UwDiff.Core.Diff;

namespace Uvd.Cli;

internal static class ApplyCommand
{
    public static int Run(string[] args)
    {
        var a = CliArgs.Parse(args);
        if (a.Positional.Count != 3 || a.OutPath is null)
            throw new ArgumentException("使い方: uvd apply 旧.csv 新.csv 差分.csv -o 結果.csv");
        OutputGuard.Check(a.OutPath, "結果（-o）", a.Positional);
        var oldFile = InputFile.Probe(a.Positional[0]);
        if (oldFile.IsOffice)
            throw new ArgumentException("Word・Excel・PDF には反映できません（CSV などの表のファイルに反映してください）: " + oldFile.Path);
        var ts1 = oldFile.AsText(a.Format.OldEncoding, a.Raw);
        var old = CsvTable.Read(ts1, a.Format.Delimiter, a.Format.Quotes, null);
        var neu = CsvTable.Read(InputFile.Probe(a.Positional[1]).AsText(a.Format.NewEncoding, a.Raw), a.Format.Delimiter, a.Format.Quotes, null);
        var diff = CsvTable.Read(InputFile.Probe(a.Positional[2]).AsText(null, false), (byte)',', true, null);
        if (diff.Header.Length < 5)
            throw new InvalidDataException("表の差分（種別,キー…,列,旧,新 の CSV）ではありません: " + a.Positional[2]);
        int keyCount = diff.Header.Length - 4;
        var keyNames = diff.Header[1..(keyCount + 1)];
        old.SetKeys(keyNames, "旧");
        neu.SetKeys(keyNames, "新");

        var msg = a.OutPath == "-" ? Console.Error : Console.Out;
        var f = new List<(int Start, int Length)>();
        var deleted = new bool[old.Count];
        var edits = new Dictionary<int, Dictionary<int, string>>();
        var added = new List<(int After, int Row)>();
        var taken = new bool[neu.Count];
        int[]? anchors = null;
        long rowsDeleted = 0, cells = 0, failed = 0;
        // Deletions and changes first, so a key deleted and added again in one diff is applied.
        foreach (bool adding in new[] { false, true })
            for (int d = 0; d < diff.Count; d++)
            {
                string kind = diff.Cell(d, 0, f);
                if ((kind == "追加") != adding) continue;
                var keys = Enumerable.Range(1, keyCount).Select(k => diff.Cell(d, k, f)).ToArray();
                string column = diff.Cell(d, keyCount + 1, f), from = diff.Cell(d, keyCount + 2, f), to = diff.Cell(d, keyCount + 3, f);
                string? why = kind switch
                {
                    "削除" => Delete(),
                    "変更" => Change(),
                    "追加" => Add(),
                    _ => $"種別「{kind}」は反映できません",
                };
                if (why is null) continue;
                failed++;
                string where = string.Join(", ", keyNames.Select((n, k) => $"{n}={keys[k]}"));
                msg.WriteLine($"反映しなかった: {kind} {where}{(kind == "変更" ? $"・列 {column}" : "")}（{why}）");

                // The old rows with the key that are still there.
                IEnumerable<int> Remaining()
                {
                    for (int r = old.Find(keys); r >= 0; r = old.NextSame(r))
                        if (!deleted[r]) yield return r;
                }
                string? Delete()
                {
                    foreach (int r in Remaining())
                    {
                        deleted[r] = true;
                        rowsDeleted++;
                        return null;
                    }
                    return "キーが旧にありません";
                }
                string? Change()
                {
                    int c = Array.IndexOf(old.Header, column);
                    if (c < 0) return $"列「{column}」が旧にありません";
                    string? now = null;
                    foreach (int r in Remaining())
                    {
                        var cellEdits = edits.TryGetValue(r, out var e) ? e : null;
                        now = cellEdits?.GetValueOrDefault(c) ?? old.Cell(r, c, f);
                        if (now != from) continue;
                        (cellEdits ?? (edits[r] = []))[c] = to;
                        cells++;
                        return null;
                    }
                    return now is null ? "キーが旧にありません" : $"旧の値が「{from}」ではなく「{now}」です";
                }
                string? Add()
                {
                    // The first new rows with the key stand for the old rows that still have it.
                    int n = neu.Find(keys), skip = Remaining().Count();
                    for (; n >= 0 && (skip > 0 || taken[n]); n = neu.NextSame(n)) skip--;
                    if (n < 0) return neu.Find(keys) < 0 ? "キーが新にありません" : "キーがもう旧にあります";
                    taken[n] = true;
                    anchors ??= Anchors(old, neu);
                    added.Add((anchors[n], n));
                    return null;
                }
            }

        var output = Write(old, neu, deleted, edits, added);
        byte[] bytes = ts1.Encoding == FileEncoding.Utf8 ? output : TextEncodings.Get(ts1.Encoding).GetBytes(Encoding.UTF8.GetString(output));
        byte[] bom = ts1.BomLength > 0 ? TextEncodings.Bom(ts1.Encoding, 1) ?? [] : [];
        using (var to = a.OutPath == "-" ? Console.OpenStandardOutput() : OutputGuard.SafeFile.Create(a.OutPath, 1 << 20))
        {
            to.Write(bom);
            to.Write(bytes);
            if (to is OutputGuard.SafeFile sf) sf.Commit();
        }
        msg.WriteLine($"反映した: 削除 {rowsDeleted:N0} 行／変更 {cells:N0} セル／追加 {added.Count:N0} 行"
            + (failed > 0 ? $"（反映しなかったもの {failed:N0} 件）" : "") + $" → {a.OutPath}");
        return failed > 0 ? 1 : 0;
    }

    /// <summary>
    /// For each new row, the last old row before it in the new table's order that has the key of
    /// a new row (-1: none, so the row goes first).
    /// </summary>
    static int[] Anchors(CsvTable old, CsvTable neu)
    {
        var anchors = new int[neu.Count];
        int last = -1;
        for (int n = 0; n < neu.Count; n++)
        {
            anchors[n] = last;
            if (old.Find(neu, n) is var r and >= 0) last = r;
        }
        return anchors;
    }

    /// <summary>The old table with the rows deleted, the cells changed and the rows added, as UTF-8.</summary>
    static byte[] Write(CsvTable old, CsvTable neu, bool[] deleted, Dictionary<int, Dictionary<int, string>> edits, List<(int After, int Row)> added)
    {
        var o = new MemoryStream();
        var f = new List<(int Start, int Length)>();
        char delimiter = (char)old.Delimiter;
        string Field(string value, bool quoted) => old.Quotes ? CsvTable.Field(value, delimiter, quoted || old.QuotesAll) : value;
        void Put(ReadOnlySpan<byte> bytes) => o.Write(bytes);
        void Text(string s) => Put(Encoding.UTF8.GetBytes(s));
        var columns = old.Header.Select(h => Array.IndexOf(neu.Header, h)).ToArray();
        var adds = added.OrderBy(x => x.Row).ToLookup(x => x.After, x => x.Row);
        void Adds(int after)
        {
            foreach (int n in adds[after])
            {
                if (o.Length > 0 && o.GetBuffer()[o.Length - 1] != '\n') Text(old.LineEnd);
                neu.Fields(n, f);
                Text(string.Join(delimiter, columns.Select(c => Field(c >= 0 && c < f.Count ? neu.Value(f[c].Start, f[c].Length) : "", false))) + old.LineEnd);
            }
        }

        Put(old.Bytes(0, old.Count > 0 ? old[0].Start : old.Length));
        Adds(-1);
        for (int r = 0; r < old.Count; r++)
        {
            var row = old[r];
            int next = r + 1 < old.Count ? old[r + 1].Start : old.Length;
            if (!deleted[r] && edits.TryGetValue(r, out var cells))
            {
                old.Fields(r, f);
                int width = Math.Max(f.Count, cells.Keys.Max() + 1);
                Text(string.Join(delimiter, Enumerable.Range(0, width).Select(c =>
                    cells.TryGetValue(c, out var v) ? Field(v, c < f.Count && f[c].Length > 0 && old.Bytes(f[c].Start, 1)[0] == '"')
                    : c < f.Count ? Encoding.UTF8.GetString(old.Bytes(f[c].Start, f[c].Length)) : "")));
                Put(old.Bytes(row.Start + row.Length, next - row.Start - row.Length));
            }
            else if (!deleted[r]) Put(old.Bytes(row.Start, next - row.Start));
            Adds(r);
        }
        return o.ToArray();
    }
}
