/*
 * Compares two inputs as multisets of lines, regardless of order (-unordered). Lines are judged
 * equal as the text comparison judges them (LineCompare: line ends, -b, -w, -i), so a line that is
 * twice on one side and once on the other is one added or deleted line. The first pass counts each
 * line's hash per side; with -o or -result a second pass lists the lines left over: diff.csv with
 * the header 種別,行,列,旧,新, one row per line, its line number as the key, 列 empty and the
 * line's text in 旧 (削除) or 新 (追加); deleted lines in the old file's order, then added lines
 * in the new file's order. Exit 0 same, 1 different.
 */
using System.Runtime.InteropServices;
using System.Text;
using UwDiff.Core;
using UwDiff.Core.Text;

namespace Uvd.Cli;

internal static class UnorderedCommand
{
    public static int Run(CliArgs a)
    {
        var io = new Sides(a);
        var (ts1, ts2, msg) = (io.OldText, io.NewText, io.Msg);
        bool transcode = TextInput.NeedsTranscode(ts1, ts2);
        bool cp932 = !transcode && ts1.Encoding == FileEncoding.Cp932;
        var compare = TextCommand.Options(a, null).Compare;
        var encoding = transcode ? new UTF8Encoding(false) : TextEncodings.Get(ts1.Encoding);

        // Lines of each side per hash: [old, new].
        var counts = new Dictionary<ulong, long[]>();
        // Reads one side's lines, handing each with its number and hash to seen.
        void Lines(TextInput input, bool newSide, Action<long, ReadOnlySpan<byte>, ulong> seen)
        {
            using var s = input.OpenCompared(transcode);
            var reader = new LineReader(s);
            for (long no = 1; reader.Read(out var line, out bool newline); no++)
            {
                seen(no, line, compare.Hash(line, newline, cp932));
                if (no % 65536 == 0) io.Progress(newSide, reader.Position);
            }
        }
        long oldLines = 0, newLines = 0;
        Lines(ts1, false, (no, line, h) => { (CollectionsMarshal.GetValueRefOrAddDefault(counts, h, out _) ??= new long[2])[0]++; oldLines = no; });
        Lines(ts2, true, (no, line, h) => { (CollectionsMarshal.GetValueRefOrAddDefault(counts, h, out _) ??= new long[2])[1]++; newLines = no; });
        long deleted = counts.Values.Sum(c => Math.Max(0, c[0] - c[1]));
        long added = counts.Values.Sum(c => Math.Max(0, c[1] - c[0]));

        using (var csv = DiffCsv.Open(a, ["種別", "行", "列", "旧", "新"], out var resultFile))
        {
            if (csv is not null)
            {
                // The occurrences past the other side's count are the ones listed.
                foreach (var (side, input) in new[] { (0, ts1), (1, ts2) })
                {
                    var seen = new Dictionary<ulong, long>();
                    Lines(input, side == 1, (no, line, h) =>
                    {
                        if (++CollectionsMarshal.GetValueRefOrAddDefault(seen, h, out _) <= counts[h][1 - side]) return;
                        string t = encoding.GetString(line.Length > 0 && line[^1] == '\r' ? line[..^1] : line);
                        csv.Row(side == 0 ? ["削除", no.ToString(), "", t, ""] : ["追加", no.ToString(), "", "", t]);
                    });
                }
                csv.Commit();
            }
            if (resultFile is not null) io.Result(a, "unordered", resultFile);
        }
        io.EndProgress();

        bool same = deleted + added == 0;
        msg.WriteLine($"旧 {oldLines:N0} 行（{io.Label(false)}）／新 {newLines:N0} 行（{io.Label(true)}）");
        if (transcode)
            msg.WriteLine("  文字コードが違う（または UTF-16 の）ため、UTF-8 にそろえて比べた（差分の行も UTF-8）");
        io.OfficeNote();
        msg.WriteLine("  行の順番は問わずに比べた（同じ行がいくつあるかは見る）");
        msg.WriteLine(same ? "同じ" : $"削除 {deleted:N0} 行／追加 {added:N0} 行／同じ {oldLines - deleted:N0} 行");
        msg.WriteLine($"時間: {io.Clock.Elapsed.TotalSeconds:F2} 秒");
        if (a.JsonPath != null)
            OutputGuard.WriteAllText(a.JsonPath, "{" + io.JsonHead("unordered")
                + $"\"oldRows\":{oldLines},\"newRows\":{newLines},\"added\":{added},\"deleted\":{deleted},\"same\":{oldLines - deleted},"
                + $"\"totalSec\":{Program.F(io.Clock.Elapsed.TotalSeconds)}"
                + "}\n");
        return same ? 0 : 1;
    }
}
