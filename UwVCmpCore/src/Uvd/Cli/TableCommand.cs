/*
 * Compares two tables row by row through their key columns (-key). Run reads both inputs as
 * tables (CsvTable: delimiter from the header line unless -d, quoting unless -quote off), matches
 * the rows by key with TableDiff and writes the table diff CSV (header 種別,<keys…>,列,旧,新; 追加
 * and 削除 rows carry the keys, 変更 rows one changed cell each) to -o and to diff.csv of -result.
 * Then it prints the summary and can write the counts as JSON. "Duplicate keys" counts, per side,
 * the rows whose key repeats an earlier row's key. Exit 0 same, 1 different.
 */
using UwDiff.Core;
using UwDiff.Core.Diff;

namespace Uvd.Cli;

internal static class TableCommand
{
    public static int Run(CliArgs a)
    {
        var io = new Sides(a);
        var msg = io.Msg;
        var t1 = CsvTable.Read(io.OldText, a.Format.Delimiter, a.Format.Quotes, done => io.Progress(false, done));
        var t2 = CsvTable.Read(io.NewText, a.Format.Delimiter, a.Format.Quotes, done => io.Progress(true, done));
        var diff = new TableDiff(t1, t2, a.Keys);

        using (var csv = DiffCsv.Open(a, ["種別", .. diff.KeyNames, "列", "旧", "新"], out var resultFile))
        {
            foreach (var row in diff.Changes())
                csv?.Row([row.Kind, .. row.Keys, row.Column, row.Old, row.New]);
            csv?.Commit();
            if (resultFile is not null) io.Result(a, "table", resultFile);
        }
        io.EndProgress();

        static string Delimiter(CsvTable t) => t.Delimiter == '\t' ? "タブ" : ((char)t.Delimiter).ToString();
        msg.WriteLine($"旧 {t1.Count:N0} 行（{io.Label(false)}・区切り {Delimiter(t1)}）／新 {t2.Count:N0} 行（{io.Label(true)}・区切り {Delimiter(t2)}）");
        io.OfficeNote();
        msg.WriteLine($"キー: {string.Join(", ", diff.KeyNames)}");
        msg.WriteLine(diff.Same
            ? "同じ"
            : $"追加 {diff.Added:N0} 行／削除 {diff.Deleted:N0} 行／変更 {diff.ChangedRows:N0} 行（{diff.ChangedCells:N0} セル）／同じ {diff.SameRows:N0} 行");
        if (diff.OldOnlyColumns.Length > 0)
            msg.WriteLine($"  旧だけの列（比べていない）: {string.Join(", ", diff.OldOnlyColumns)}");
        if (diff.NewOnlyColumns.Length > 0)
            msg.WriteLine($"  新だけの列（比べていない）: {string.Join(", ", diff.NewOnlyColumns)}");
        if (t1.DuplicateRows + t2.DuplicateRows > 0)
            msg.WriteLine($"  キーが前の行と重なる行: 旧 {t1.DuplicateRows:N0} 行／新 {t2.DuplicateRows:N0} 行（同じキーの行は、現れた順に対にした）");
        msg.WriteLine($"時間: {io.Clock.Elapsed.TotalSeconds:F2} 秒");
        if (a.JsonPath != null)
        {
            static string List(IEnumerable<string> names) => "[" + string.Join(",", names.Select(Program.J)) + "]";
            OutputGuard.WriteAllText(a.JsonPath, "{" + io.JsonHead("table") + $"\"keys\":{List(diff.KeyNames)},"
                + $"\"oldRows\":{t1.Count},\"newRows\":{t2.Count},\"added\":{diff.Added},\"deleted\":{diff.Deleted},"
                + $"\"changedRows\":{diff.ChangedRows},\"changedCells\":{diff.ChangedCells},\"same\":{diff.SameRows},"
                + $"\"oldDupKeys\":{t1.DuplicateRows},\"newDupKeys\":{t2.DuplicateRows},"
                + $"\"oldOnlyColumns\":{List(diff.OldOnlyColumns)},\"newOnlyColumns\":{List(diff.NewOnlyColumns)},"
                + $"\"totalSec\":{Program.F(io.Clock.Elapsed.TotalSeconds)}"
                + "}\n");
        }
        return diff.Same ? 0 : 1;
    }
}
