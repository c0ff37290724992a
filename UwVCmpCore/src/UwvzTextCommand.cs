/*
 * Compares the text of two .uwvz entries using SegmentedDiff with the context-line count and
 * MinRun, writing the diff nowhere, to standard output, or to a file that is committed only after
 * the run succeeds. It then reports line counts, block-skip statistics and timing, and can write
 * the same figures as a JSON summary. The exit code is 0 when the sides are the same and 1 when
 * they differ.
 */
using System.Diagnostics;
using System.Globalization;

using Uvd.Cli;

using UwDiff.Core;
using UwDiff.Core.Text;

namespace UwVCmp.Core;

/// <summary>
/// .uwvz どうしのテキストの比較。続いた同じブロックは読まずに飛ばす（差分は全部を読んだときと同じ）。
/// 使うのは UvcCli.FastText が通したときだけ。
/// </summary>
internal static class UwvzTextCommand
{
    /// <param name="cli">uvd に渡す引数（-key や順序を問わない比較は渡らない）。</param>
    /// <param name="oldEntry">旧側（.uwvz のブロックの列）。</param>
    /// <param name="newEntry">新側。</param>
    public static int Run(Uvd.Cli.CliArgs cli, UwvzEntry oldEntry, UwvzEntry newEntry, UvcCli.Own own)
    {
        // 差分を標準出力へ流すときは、要約を標準エラーへ出す（混ざらないように）
        bool toStdout = cli.OutPath == "-";
        // The report goes to standard error only when the diff itself is written to standard
        // output.
        TextWriter report = toStdout ? Console.Error : Console.Out;

        var stopwatch = Stopwatch.StartNew();
        using var old = Side.Open(oldEntry.Path);
        using var cur = Side.Open(newEntry.Path);
        var stats = new Stats();
        // SegmentedDiff fills stats during Run, and the report reads them afterwards.
        var diff = new SegmentedDiff(old, cur, cli.Context, false, own.MinRun, stats);
        TextDiffResult result;
        if (cli.OutPath is null)
        {
            // With no -o, no diff text is written and only the counts are reported.
            result = diff.Run(null);
        }
        else if (toStdout)
        {
            using var stdout = Console.OpenStandardOutput();
            result = diff.Run(stdout);
        }
        else
        {
            using var file = OutputGuard.SafeFile.Create(cli.OutPath, 1024 * 1024);
            result = diff.Run(file); // 書き終えてから確定する（失敗したら出力を残さない）
            file.Commit();
        }

        stopwatch.Stop();

        const string Kind = ".uwvz の中身";
        const string Mode = "text";
        report.WriteLine($"旧 {result.OldLines:N0} 行（{Kind}・{result.OldEncoding}）／新 {result.NewLines:N0} 行（{Kind}・{result.NewEncoding}）");
        report.WriteLine(result.Same
            ? "同じ"
            : $"削除 {result.DeletedLines:N0} 行／追加 {result.InsertedLines:N0} 行／変更の箇所 {result.Changes:N0}／同じ {result.EqualLines:N0} 行");
        if (result.Fallbacks > 0)
        {
            report.WriteLine(
                $"  目印が見つからず範囲ごと置き換えとして出した所: {result.Fallbacks:N0}（大きく入れ替わった所）");
        }

        // SkipRatio is a fraction. Example: 0.25 prints as "25.0%".
        report.WriteLine(
            $"ブロック: 全 {stats.BlocksTotal:N0}／読まずに飛ばした {stats.BlocksSkipped:N0}（{stats.SkipRatio * 100:F1}%）／展開 {stats.BlocksDecompressed:N0}");
        report.WriteLine(
            $"時間: {stopwatch.Elapsed.TotalSeconds:F2} 秒（計画 {stats.PlanSec:F2}・比べる {stats.DiffSec:F2}・飛ばした所の文脈と行数 {stats.SkipSec:F2}）");

        if (cli.JsonPath is not null)
        {
            // The JSON is built by hand. Strings go through J, doubles through D, and the closing
            // "}}}" in the last interpolation writes the value followed by one literal "}".
            OutputGuard.WriteAllText(cli.JsonPath, "{" +
                $"\"old\":{Uvd.Cli.Program.J(UwvzInputs.Display(cli.Positional[0]))},\"new\":{Uvd.Cli.Program.J(UwvzInputs.Display(cli.Positional[1]))},\"mode\":\"{Mode}\"," +
                $"\"oldKind\":{Uvd.Cli.Program.J(Kind)},\"newKind\":{Uvd.Cli.Program.J(Kind)}," +
                $"\"oldEncoding\":{Uvd.Cli.Program.J(result.OldEncoding)},\"newEncoding\":{Uvd.Cli.Program.J(result.NewEncoding)},\"transcoded\":{(result.Transcoded ? "true" : "false")}," +
                $"\"oldLines\":{result.OldLines},\"newLines\":{result.NewLines},\"equal\":{result.EqualLines},\"deleted\":{result.DeletedLines},\"inserted\":{result.InsertedLines}," +
                $"\"changes\":{result.Changes},\"fallbacks\":{result.Fallbacks},\"peakWindowLines\":{result.PeakWindowLines}," +
                $"\"blocks\":{stats.BlocksTotal},\"blocksSkipped\":{stats.BlocksSkipped},\"skipRatio\":{D(stats.SkipRatio)},\"blocksDecompressed\":{stats.BlocksDecompressed}," +
                $"\"segments\":{stats.Segments},\"planSec\":{D(stats.PlanSec)},\"diffSec\":{D(stats.DiffSec)},\"skipSec\":{D(stats.SkipSec)}," +
                $"\"totalSec\":{D(stopwatch.Elapsed.TotalSeconds)}}}\n");
        }

        // Same as uvd's codes: 0 same, 1 different.
        return result.Same ? 0 : 1;
    }

    /// <summary>
    /// Three decimals with the invariant culture, so the separator is always '.'. Example: 1.23456
    /// gives "1.235".
    /// </summary>
    internal static string D(double d) => d.ToString("F3", CultureInfo.InvariantCulture);
}
