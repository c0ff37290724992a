/*
 * Compares two tables row by row through their key columns. Rows are matched by key; where a key
 * repeats on a side, its rows are paired in the order they appear and the rest count as added or
 * deleted. Matched rows are compared in the columns both headers have (by name); columns on one
 * side only are listed, not compared. Changes yields the differences in the old table's order
 * (deleted rows, and one change per changed cell), then the added rows in the new table's order,
 * and counts them as it goes.
 */
namespace UwDiff.Core.Diff;

/// <summary>One line of a table diff: 追加/削除 with the row's keys, or 変更 of one cell.</summary>
internal readonly record struct TableDiffRow(string Kind, string[] Keys, string Column, string Old, string New);

internal sealed class TableDiff
{
    readonly CsvTable _old, _new;
    readonly (int Old, int New)[] _common;
    readonly int[] _match;
    readonly bool[] _matched;

    /// <summary>Throws ArgumentException naming a key column that either header lacks.</summary>
    public TableDiff(CsvTable old, CsvTable @new, IReadOnlyList<string> keys)
    {
        (_old, _new) = (old, @new);
        old.SetKeys(keys, "旧");
        @new.SetKeys(keys, "新");
        KeyNames = old.KeyColumns.Select(c => old.Header[c]).ToArray();
        _common = old.Header.Select((name, i) => (Old: i, New: Array.IndexOf(@new.Header, name)))
            .Where(p => p.New >= 0 && Array.IndexOf(old.Header, old.Header[p.Old]) == p.Old).ToArray();
        OldOnlyColumns = old.Header.Where(h => !@new.Header.Contains(h)).Distinct().ToArray();
        NewOnlyColumns = @new.Header.Where(h => !old.Header.Contains(h)).Distinct().ToArray();

        // The next row of each key still free on the old side, kept at the key's first row.
        var free = Enumerable.Range(0, old.Count).ToArray();
        _match = new int[old.Count];
        Array.Fill(_match, -1);
        _matched = new bool[@new.Count];
        for (int j = 0; j < @new.Count; j++)
        {
            int g = old.Find(@new, j);
            if (g < 0 || free[g] < 0) continue;
            int i = free[g];
            free[g] = old.NextSame(i);
            _match[i] = j;
            _matched[j] = true;
        }
    }

    /// <summary>The key columns by their names in the old header.</summary>
    public string[] KeyNames { get; }
    public string[] OldOnlyColumns { get; }
    public string[] NewOnlyColumns { get; }
    public long Added { get; private set; }
    public long Deleted { get; private set; }
    public long ChangedRows { get; private set; }
    public long ChangedCells { get; private set; }
    public long SameRows { get; private set; }
    /// <summary>No row or cell differs and both tables have the same columns (once Changes has run).</summary>
    public bool Same => Added + Deleted + ChangedCells == 0 && OldOnlyColumns.Length + NewOnlyColumns.Length == 0;

    public IEnumerable<TableDiffRow> Changes()
    {
        Added = Deleted = ChangedRows = ChangedCells = SameRows = 0;
        var fo = new List<(int Start, int Length)>();
        var fn = new List<(int Start, int Length)>();
        bool sameLayout = _old.Header.AsSpan().SequenceEqual(_new.Header) && _old.Delimiter == _new.Delimiter && _old.Quotes == _new.Quotes;
        for (int i = 0; i < _old.Count; i++)
        {
            int j = _match[i];
            if (j < 0)
            {
                Deleted++;
                yield return new TableDiffRow("削除", _old.Keys(i), "", "", "");
                continue;
            }
            var (ro, rn) = (_old[i], _new[j]);
            if (sameLayout && _old.Bytes(ro.Start, ro.Length).SequenceEqual(_new.Bytes(rn.Start, rn.Length)))
            {
                SameRows++;
                continue;
            }
            _old.Fields(i, fo);
            _new.Fields(j, fn);
            long cells = 0;
            foreach (var (co, cn) in _common)
            {
                var (so, lo) = co < fo.Count ? fo[co] : (0, 0);
                var (sn, ln) = cn < fn.Count ? fn[cn] : (0, 0);
                if (_old.Bytes(so, lo).SequenceEqual(_new.Bytes(sn, ln))) continue;
                string a = _old.Value(so, lo), b = _new.Value(sn, ln);
                if (a == b) continue;
                cells++;
                yield return new TableDiffRow("変更", _old.Keys(i), _old.Header[co], a, b);
            }
            ChangedCells += cells;
            if (cells > 0) ChangedRows++;
            else SameRows++;
        }
        for (int j = 0; j < _new.Count; j++)
        {
            if (_matched[j]) continue;
            Added++;
            yield return new TableDiffRow("追加", _new.Keys(j), "", "", "");
        }
    }
}
