/*
 * Compares two folder trees (uvd 旧フォルダ 新フォルダ). Run builds the filter from -include,
 * -exclude and --ignore-file, lets FolderComparer class every file, and prints the counts per
 * kind. The list goes to a CSV of six columns (kind, path, old and new size, old and new time)
 * with -o, and into the result folder with -result, where FolderDiffView shows it; -json writes
 * the counts. Exit 0 when every file is the same, 1 otherwise.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UwDiff.Core;
using UwDiff.Core.Diff;
using UwDiff.Core.Folders;

namespace Uvd.Cli;

internal static class FolderCommand
{
    /// <summary>The result file's name inside the -result folder.</summary>
    public const string ResultName = "folder.csv";

    const string Header = "区分,パス,旧の大きさ,新の大きさ,旧の更新日時,新の更新日時";

    /// <summary>The kinds as the CSV and FolderDiffView name them, in FolderEntryKind's order.</summary>
    static readonly string[] KindNames = ["旧だけ", "新だけ", "同じ", "違う", "比べられない"];

    public static int Run(CliArgs a)
    {
        string[] ignore = [];
        if (a.IgnoreFile is not null)
            ignore = File.Exists(a.IgnoreFile) ? File.ReadAllLines(a.IgnoreFile)
                : throw new FileNotFoundException($"除くパターンのファイル（--ignore-file）がありません: {a.IgnoreFile}");
        var filter = FolderFilter.Parse(a.Include, a.Exclude, ignore);
        var sw = Stopwatch.StartNew();
        // The whole list is made before any output is written, so an output inside a compared
        // folder is not compared.
        var entries = FolderComparer.Compare(a.Positional[0], a.Positional[1], filter);
        var n = new int[KindNames.Length];
        foreach (var e in entries) n[(int)e.Kind]++;
        int differ = entries.Count - n[(int)FolderEntryKind.Same];

        if (a.OutPath is not null) WriteCsv(a.OutPath, entries);
        if (a.ResultDir is not null)
        {
            string file = Path.Combine(a.ResultDir, ResultName);
            WriteCsv(file, entries);
            a.NewResult("folder", file);
        }
        // 一覧を標準出力へ流すときは、要約が混ざらないよう標準エラーへ出す
        var msg = a.OutPath == "-" ? Console.Error : Console.Out;
        string counts = $"旧だけ {n[0]:N0}・新だけ {n[1]:N0}・違う {n[3]:N0}・同じ {n[2]:N0}";
        msg.WriteLine(n[4] > 0 ? $"{counts}・比べられない {n[4]:N0}" : counts);
        if (entries.Count == 0)
            msg.WriteLine("  比べるファイルがない（-include・-exclude を確かめる）");
        msg.WriteLine($"時間: {sw.Elapsed.TotalSeconds:F2} 秒");
        if (a.JsonPath is not null)
            OutputGuard.WriteAllText(a.JsonPath, "{"
                + $"\"old\":{Program.J(a.Positional[0])},\"new\":{Program.J(a.Positional[1])},\"mode\":\"folder\","
                + $"\"onlyOld\":{n[0]},\"onlyNew\":{n[1]},\"different\":{n[3]},\"same\":{n[2]},\"notComparable\":{n[4]},"
                + $"\"totalSec\":{Program.F(sw.Elapsed.TotalSeconds)}"
                + "}\n");
        return differ == 0 ? 0 : 1;
    }

    /// <summary>Writes the list as UTF-8 CSV ("-" = standard output); a file appears only when complete.</summary>
    static void WriteCsv(string path, List<FolderEntry> entries)
    {
        using var stream = path == "-" ? Console.OpenStandardOutput() : OutputGuard.SafeFile.Create(path, 1 << 16);
        using (var w = new StreamWriter(stream, new UTF8Encoding(false), 1 << 16, leaveOpen: true) { NewLine = "\n" })
        {
            w.WriteLine(Header);
            foreach (var e in entries)
                w.WriteLine(string.Join(',', KindNames[(int)e.Kind], CsvTable.Field(e.Path, ',', false), Size(e.OldSize), Size(e.NewSize), Time(e.OldTime), Time(e.NewTime)));
        }
        if (stream is OutputGuard.SafeFile sf) sf.Commit();
    }

    static string Size(long? size) => size?.ToString(CultureInfo.InvariantCulture) ?? "";

    static string Time(DateTime? t) => t?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "";
}
