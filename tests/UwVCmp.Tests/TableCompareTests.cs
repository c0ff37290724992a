/*
 * uvc's table comparison by key (-key), order-independent comparison (-unordered) and uvc apply,
 * run as the uvc program runs them (UvcCli.Run); diff CSVs are read back with CompareReader.
 */
using System.Text;
using System.Text.Json.Nodes;
using UwDiff.Core;
using UwVCmp.Core;

namespace UwVCmp.Tests;

/// <summary>
/// Each test runs uvc in-process through Uvc.Run and reads its exit code as shown here: 0 when the
/// tables match, 1 when they differ or some rows could not be applied, 2 for a usage error.
/// </summary>
public sealed class TableCompareTests
{
    /// <summary>
    /// Splits the CSV path into the folder and the bare file name that the entry takes as
    /// resultFile, then reads the rows back as table changes.
    /// </summary>
    static List<TableChange> Rows(string csv)
        => new CompareReader(new CompareEntry("x", Path.GetDirectoryName(csv)!, new JsonObject { ["resultFile"] = Path.GetFileName(csv) }, false, false))
            .TableRows().ToList();

    /// <summary>
    /// Flattens a change so one string can be asserted: a two-column key A,1 shows as "A+1", and a
    /// deleted row, which has no column or values, as "deleted|3|||".
    /// </summary>
    static string Show(TableChange c) => $"{c.Kind}|{string.Join("+", c.Keys)}|{c.Column}|{c.Old}|{c.New}";

    // The old file has CRLF line ends, the new one LF: row 2 changes, 3 goes, 5 comes.
    static (string Old, string New) Prices(TempDir t)
        => (t.Write("old.csv", "id,name,price\r\n1,apple,100\r\n2,banana,200\r\n3,cherry,300\r\n4,\"date, dried\",400\r\n"),
            t.Write("new.csv", "id,name,price\n1,apple,100\n2,banana,250\n4,\"date, dried\",400\n5,elder,500\n"));

    [Fact]
    public void TablesByOneKeyGiveTheAddedDeletedAndChangedRows()
    {
        using var t = new TempDir();
        var (a, b) = Prices(t);
        // Both files have a header and four data rows. Old has ids 1–4 and new has 1, 2, 4 and 5,
        // even though their line ends differ.
        var (code, output, _) = Uvc.Run(a, b, "-key", "id", "-o", t["d.csv"], "-q");
        Assert.Equal(1, code);
        Assert.Contains("旧 4 行（UTF-8・区切り ,）／新 4 行（UTF-8・区切り ,）", output);
        // Traced by id: 1 and 4 are the same (2 rows), 2 changes only its price (1 row, 1 cell), 3
        // is deleted and 5 is added.
        Assert.Contains("追加 1 行／削除 1 行／変更 1 行（1 セル）／同じ 2 行", output);
        // The quoted "date, dried" reads as one field on both sides, which is why row 4 counts as
        // the same.
        Assert.Equal(["changed|2|price|200|250", "deleted|3|||", "added|5|||"], Rows(t["d.csv"]).Select(Show));

        // "#1" names the key column by its position, here id. The new columns are reordered and
        // its rows reversed, yet the result is 0, because rows pair up by key and cells by column
        // name.
        var same = Uvc.Run(a, t.Write("same.csv", "id,price,name\n4,400,\"date, dried\"\n3,300,cherry\n2,200,banana\n1,100,apple\n"), "-key", "#1", "-q");
        Assert.Equal(0, same.Code);
        Assert.Contains("同じ", same.Out);
    }

    [Fact]
    public void TsvWithTwoKeysAndAQuotedFieldHoldingACommaAndALineBreak()
    {
        using var t = new TempDir();
        // The first note is quoted and holds a comma and a line break. The B row's doubled quotes
        // inside a quoted field read as say "hi", which equals the unquoted field in b, so only
        // qty differs there.
        var a = t.Write("a.tsv", "shop\tcode\tnote\tqty\nA\t1\t\"x, y\nz\"\t5\nA\t2\tplain\t6\nB\t1\t\"say \"\"hi\"\"\"\t7\n");
        var b = t.Write("b.tsv", "shop\tcode\tnote\tqty\nA\t1\t\"x, y\nw\"\t5\nA\t2\tplain\t6\nB\t1\tsay \"hi\"\t8\n");
        var (code, output, _) = Uvc.Run(a, b, "-key", "shop,code", "-o", t["d.csv"], "-q");
        Assert.Equal(1, code);
        Assert.Contains("区切り タブ", output);
        // A composite key is shown joined as A+1, and the line break inside the note is kept in
        // both the old and the new value.
        Assert.Equal(["changed|A+1|note|x, y\nz|x, y\nw", "changed|B+1|qty|7|8"], Rows(t["d.csv"]).Select(Show));
        // The same columns given one per -key, and the delimiter named.
        Assert.Equal(1, Uvc.Run(a, b, "-key", "shop", "-key", "code", "-d", "tab", "-q").Code);
    }

    [Fact]
    public void DuplicateKeysAndOneSideColumnsAreCountedInTheJson()
    {
        using var t = new TempDir();
        // Old has id 1 twice and new has it three times. The expected counts of 1 and 2 duplicates
        // are the repeats after a key's first row.
        var a = t.Write("a.csv", "id,v,old\n1,a,x\n1,b,x\n2,c,x\n");
        var b = t.Write("b.csv", "id,v,extra\n1,a,y\n1,b,y\n1,z,y\n2,c,y\n");
        // old and extra each exist on one side only and are not compared, so x against y changes
        // no cell. The result is 3 same, 1 added (1,z) and 0 changed.
        var (code, output, _) = Uvc.Run(a, b, "-key", "id", "-json", t["s.json"], "-q");
        Assert.Equal(1, code);
        Assert.Contains("新だけの列（比べていない）: extra", output);
        var s = JsonNode.Parse(File.ReadAllText(t["s.json"]))!;
        Assert.Equal("table", (string?)s["mode"]);
        // The names are read in the same order as the expected values.
        Assert.Equal([3L, 4L, 1L, 0L, 0L, 3L, 1L, 2L],
            new[] { "oldRows", "newRows", "added", "deleted", "changedCells", "same", "oldDupKeys", "newDupKeys" }.Select(k => (long)s[k]!));
        Assert.Equal("old", (string?)s["oldOnlyColumns"]![0]);
        Assert.Equal("extra", (string?)s["newOnlyColumns"]![0]);
    }

    [Fact]
    public void AKeyColumnMissingFromAHeaderIsAUsageError()
    {
        using var t = new TempDir();
        var (a, b) = Prices(t);
        // A missing key column is exit 2, and the message names the side whose header lacks it.
        var (code, _, err) = Uvc.Run(a, b, "-key", "nope");
        Assert.Equal(2, code);
        Assert.Contains("キー列「nope」が旧の見出しにありません", err);
        // id,name is in old's header, but the new file has no name column, so this time the new
        // side is named.
        Assert.Contains("キー列「name」が新の見出しにありません", Uvc.Run(a, t.Write("c.csv", "id,price\n1,2\n"), "-key", "id,name").Err);
        // The old file has three columns, so position 9 has no column to name.
        Assert.Equal(2, Uvc.Run(a, b, "-key", "#9").Code);
    }

    [Fact]
    public void UnorderedComparesLinesAsMultisets()
    {
        using var t = new TempDir();
        // b occurs twice, so a line is counted each time it appears, not once.
        var a = t.Write("a.txt", "a\nb\nc\nb\n");
        var same = Uvc.Run(a, t.Write("b.txt", "b\nc\na\nb\n"), "-unordered", "-q");
        Assert.Equal(0, same.Code);
        Assert.Contains("同じ", same.Out);

        // New has one more b. That gives 0 deleted, 1 added and the 4 others the same.
        var (code, output, _) = Uvc.Run(a, t.Write("c.txt", "b\nc\na\nb\nb\n"), "-unordered", "-result", t["r"], "-json", t["s.json"], "-q");
        Assert.Equal(1, code);
        Assert.Contains("削除 0 行／追加 1 行／同じ 4 行", output);
        // The added row's key is its line number in the new file (5), and the line's text is in
        // the New field.
        Assert.Equal(["added|5|||b"], Rows(t["r/diff.csv"]).Select(Show));
        Assert.Equal("unordered", ResultPackage.Load(t["r"]).Mode);
        Assert.Equal(1L, (long)JsonNode.Parse(File.ReadAllText(t["s.json"]))!["added"]!);

        // -w and -i judge lines as the text comparison does.
        Assert.Equal(0, Uvc.Run(a, t.Write("d.txt", "B \nA\n c\nb\n"), "-unordered", "-w", "-i", "-q").Code);
    }

    [Fact]
    public void ApplyReproducesTheNewRowsInTheOldFilesFormat()
    {
        using var t = new TempDir();
        var (a, b) = Prices(t);
        // apply needs the diff CSV that this key comparison writes.
        Uvc.Run(a, b, "-key", "id", "-o", t["d.csv"], "-q");
        var (code, output, _) = Uvc.Run("apply", a, b, t["d.csv"], "-o", t["out.csv"]);
        Assert.Equal(0, code);
        Assert.Contains("反映した: 削除 1 行／変更 1 セル／追加 1 行", output);
        // The output keeps the old file's CRLF line ends and its quoting of "date, dried". Row 5
        // follows row 4, as in the new table.
        Assert.Equal("id,name,price\r\n1,apple,100\r\n2,banana,250\r\n4,\"date, dried\",400\r\n5,elder,500\r\n", File.ReadAllText(t["out.csv"]));
    }

    [Fact]
    public void ApplyReportsRowsItCannotApplyAndAppliesTheRest()
    {
        using var t = new TempDir();
        // The old file is CP932 and every field in it is quoted.
        var a = t.Write("a.csv", "\"id\",\"n\"\n\"1\",\"一\"\n\"2\",\"二\"\n", TextEncodings.Get(FileEncoding.Cp932));
        var b = t.Write("b.csv", "id,n\n1,一\n3,\"三, 3\"\n");
        // The header and kinds are in Japanese (kind, id, column, old, new; delete, change, add).
        // Key 9 is not in old, and the change for id 1 expects 十 where old holds 一, so both are
        // refused, while the change for 2 and the addition of 3 are applied.
        var d = t.Write("d.csv", "種別,id,列,旧,新\n削除,9,,,\n変更,1,n,十,1\n変更,2,n,二,ニ\n追加,3,,,\n");
        var (code, output, _) = Uvc.Run("apply", a, b, d, "-o", t["out.csv"]);
        Assert.Equal(1, code);
        Assert.Contains("反映しなかった: 削除 id=9（キーが旧にありません）", output);
        Assert.Contains("反映しなかった: 変更 id=1・列 n（旧の値が「十」ではなく「一」です）", output);
        // 3 follows 1, as in the new table; every field is quoted, as in the old file.
        Assert.Equal("\"id\",\"n\"\n\"1\",\"一\"\n\"3\",\"三, 3\"\n\"2\",\"ニ\"\n", File.ReadAllText(t["out.csv"], TextEncodings.Get(FileEncoding.Cp932)));

        // An output path equal to the old file is refused with 2.
        Assert.Equal(2, Uvc.Run("apply", a, b, d, "-o", a).Code);
        // A diff CSV whose key column is x, not the tables' id, is a usage error.
        Assert.Equal(2, Uvc.Run("apply", a, b, t.Write("e.csv", "種別,x,列,旧,新\n"), "-o", t["o2.csv"]).Code);
    }
}
