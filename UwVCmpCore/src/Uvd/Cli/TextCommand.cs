/*
 * Compares two inputs as text and reports how they differ. Run opens both inputs, builds a
 * TextDiffEngine and picks a sink: a discard sink, a unified-diff writer, a hunk recorder, or both
 * writer and recorder together. After the engine finishes, it saves the hunks and line indexes
 * when a result directory is set, then prints the summary and can also write JSON. DiffQuiet does
 * the same comparison without the summary and always writes a unified diff to a guarded file.
 */
using System.Buffers;
using System.Diagnostics;
using UwDiff.Core;
using UwDiff.Core.Text;

namespace Uvd.Cli;

/// <summary>本文差分モード。uwv_vdiff の後継</summary>
internal static class TextCommand
{
  /// <summary>
  /// Positional[0] is the old input and Positional[1] the new one, so two positional arguments must
  /// be present.
  /// </summary>
  public static int Run(CliArgs a)
  {
    var oldFile = InputFile.Probe(a.Positional[0]);
    var newFile = InputFile.Probe(a.Positional[1]);
    var ts1 = oldFile.AsText(a.Format.OldEncoding, a.Raw);
    var ts2 = newFile.AsText(a.Format.NewEncoding, a.Raw);
    bool toStdout = a.OutPath == "-";
    // 明細を標準出力へ流すときは、要約が混ざらないよう標準エラーへ出す
    var msg = toStdout ? Console.Error : Console.Out;
    var sw = Stopwatch.StartNew();
    // lastShown is captured by the progress callback and throttles it to one update per 1000 ms of
    // elapsed time.
    long lastShown = 0;
    var engine = new TextDiffEngine(Options(a, a.ResultDir != null,
      a.Quiet ? null : (done, total) =>
      {
        long ms = sw.ElapsedMilliseconds;
        if (ms - lastShown < 1000) return;
        lastShown = ms;
        // The leading "\r" redraws the same console line, and Math.Max(1, total) avoids dividing
        // by zero. For example, done 50 of total 200 prints 25.0%.
        Console.Error.Write($"\r  読み込み {done * 100.0 / Math.Max(1, total),5:F1}%  {sw.Elapsed.TotalSeconds,6:F1} 秒");
      }));

    static string Kind(InputFile f) => (f.IsOffice || f.IsCompressed) ? f.KindName + "・" : "";

    TextDiffResult r;
    long hunks = 0;
    // The recorder exists only with a result directory, which is also when the engine is told to
    // record line starts for SaveIndex.
    var rec = a.ResultDir != null ? new HunkRecorder() : null;
    // Even with no diff output the engine must still run, because the summary counts come from its
    // result.
    if (a.OutPath == null)
      r = engine.Run(ts1, ts2, (ITextDiffSink?)rec ?? new CountingSink());
    else
    {
      // An OutPath of "-" streams the diff to standard output, and any other path goes through a
      // SafeFile.
      using var stream = toStdout
        ? Console.OpenStandardOutput()
        : OutputGuard.SafeFile.Create(a.OutPath, 1048576);
      using var unified = new UnifiedDiffWriter(stream, ts1, ts2, a.Context, TempPath(a));
      // When a recorder is also needed, TeeSink feeds the same calls to the writer first and then
      // to the recorder.
      ITextDiffSink sink = rec != null ? new TeeSink(unified, rec) : unified;
      r = engine.Run(ts1, ts2, sink);
      // The hunk count is only known when a unified diff is written, so otherwise it stays 0 in
      // the JSON.
      hunks = unified.Hunks;
      // Only a SafeFile has Commit, so standard output is left as it is.
      if (stream is OutputGuard.SafeFile sf) sf.Commit();
    }

    if (rec != null)
    {
      string file = Path.Combine(a.ResultDir!, "hunks.bin");
      HunkRecorder.Save(file, rec.Hunks);
      var savedResult = a.NewResult("text", file); savedResult.OldEncoding = r.OldEncoding; savedResult.NewEncoding = r.NewEncoding;
      // SaveIndex returns null when no index is stored, and that null is kept in the saved result.
      savedResult.OldIndex = SaveIndex(oldFile, r.OldRaw, r.OldLineStarts, r.OldLines, Path.Combine(a.ResultDir!, "old.idx"));
      savedResult.NewIndex = SaveIndex(newFile, r.NewRaw, r.NewLineStarts, r.NewLines, Path.Combine(a.ResultDir!, "new.idx"));
    }
    // Ends the progress line that the callback kept redrawing.
    if (!a.Quiet) Console.Error.WriteLine();
    msg.WriteLine($"旧 {r.OldLines:N0} 行（{Kind(oldFile)}{r.OldEncoding}）／新 {r.NewLines:N0} 行（{Kind(newFile)}{r.NewEncoding}）");
    if (r.Transcoded)
      msg.WriteLine("  文字コードが違う（または UTF-16 の）ため、UTF-8 にそろえて比べた（差分の行も UTF-8）");
    if (oldFile.IsOffice || newFile.IsOffice)
      msg.WriteLine("  Word・Excel・PDF は、取り出した文字を比べた（書式・図・数式は比べない）");
    msg.WriteLine(r.Same
      ? "同じ"
      : $"削除 {r.DeletedLines:N0} 行／追加 {r.InsertedLines:N0} 行／変更の箇所 {r.Changes:N0}／同じ {r.EqualLines:N0} 行");
    if (r.SkippedLines > 0)
      msg.WriteLine($"  先頭から同じ {r.SkippedLines:N0} 行（{r.SkippedBytes / 1048576.0:N1} MB）は、行に切らずにバイト列のまま比べて飛ばした");
    if (r.Fallbacks > 0)
      msg.WriteLine($"  目印が見つからず範囲ごと置き換えとして出した所: {r.Fallbacks:N0}（大きく入れ替わった所）");
    msg.WriteLine($"時間: {r.Total.TotalSeconds:F2} 秒／目印を探した範囲の最大 {r.PeakWindowLines:N0} 行");
    // The JSON is built by hand. Strings pass through Program.J, totalSec through Program.F, and
    // counts are written as plain numbers.
    if (a.JsonPath != null)
      OutputGuard.WriteAllText(a.JsonPath, "{"
        + $"\"old\":{Program.J(oldFile.Path)},\"new\":{Program.J(newFile.Path)},\"mode\":\"text\",\"oldKind\":{Program.J(oldFile.KindName)},\"newKind\":{Program.J(newFile.KindName)},"
        + $"\"oldEncoding\":{Program.J(r.OldEncoding)},\"newEncoding\":{Program.J(r.NewEncoding)},\"transcoded\":{(r.Transcoded ? "true" : "false")},"
        + $"\"oldLines\":{r.OldLines},\"newLines\":{r.NewLines},\"equal\":{r.EqualLines},\"deleted\":{r.DeletedLines},\"inserted\":{r.InsertedLines},"
        + $"\"changes\":{r.Changes},\"hunks\":{hunks},\"fallbacks\":{r.Fallbacks},\"peakWindowLines\":{r.PeakWindowLines},\"skippedLines\":{r.SkippedLines},\"totalSec\":{Program.F(r.Total.TotalSeconds)}"
        + "}\n");
    // 終了コードは既存の diff に合わせる: 同じ 0 ／違う 1 ／困る 2
    return r.Same ? 0 : 1;
  }

  /// <summary>raw でないときは表示上の行と物理上の行が違うので、索引は保存しない</summary>
  static string? SaveIndex(InputFile f, bool raw, long[]? starts, long lines, string file)
  {
    // starts is null whenever the engine did not record line starts.
    if (!raw || starts == null || f.IsOffice || f.IsCompressed) return null;
    byte[] head = new byte[4];
    int n;
    // FileShare.ReadWrite lets the file be read while another process holds it open for writing.
    using (var hs = new FileStream(f.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      n = hs.ReadAtLeast(head, 4, false);
    // A leading UTF-8 byte order mark (EF BB BF) gives 3, and anything else, including files under
    // three bytes, gives 0. The value is passed to FromStarts.
    int bomLength = (n >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) ? 3 : 0;
    LineIndex.FromStarts(f.Path, starts, lines, bomLength).Save(file);
    return file;
  }

  /// <summary>行の索引を記録しない比較の設定</summary>
  internal static TextDiffOptions Options(CliArgs a, Action<long, long>? progress)
    => Options(a, false, progress);

  /// <summary>
  /// Prefix skipping is turned off only when UVD_NO_PREFIX_SKIP is exactly "1". Line-ending
  /// differences are ignored unless StrictEol is set, and the context width doubles as
  /// PrefixKeepLines.
  /// </summary>
  internal static TextDiffOptions Options(CliArgs a, bool recordIndex, Action<long, long>? progress)
    => new()
    {
      RecordLineIndex = recordIndex,
      PrefixKeepLines = a.Context,
      SkipCommonPrefix = Environment.GetEnvironmentVariable("UVD_NO_PREFIX_SKIP") != "1",
      Compare = new LineCompare
      {
        IgnoreEol = !a.StrictEol,
        IgnoreSpaceChange = a.IgnoreSpaceChange,
        IgnoreAllSpace = a.IgnoreAllSpace,
        IgnoreCase = a.IgnoreCase,
      },
      Progress = progress,
    };

  /// <summary>
  /// Returns a factory, so each call makes a fresh name from the process id and a new GUID, under
  /// TempDir or the system temp folder.
  /// </summary>
  internal static Func<string> TempPath(CliArgs a)
    => () => Path.Combine(a.TempDir ?? Path.GetTempPath(),
      $"uvd-hunk-{Environment.ProcessId}-{Guid.NewGuid():N}.tmp");

  /// <summary>要約を出さずに比べ、明細をファイルへ書く</summary>
  /// <returns>異なっていれば true（明細を <paramref name="outPath"/> へ書く）</returns>
  internal static bool DiffQuiet(CliArgs a, InputFile oldFile, InputFile newFile, string outPath)
  {
    var ts1 = oldFile.AsText(a.Format.OldEncoding, a.Raw);
    var ts2 = newFile.AsText(a.Format.NewEncoding, a.Raw);
    // The output path is checked against both input paths before the output file is created.
    OutputGuard.Check(outPath, "明細", new[] { oldFile.Path, newFile.Path });
    using var stream = OutputGuard.SafeFile.Create(outPath, 1048576);
    using var unified = new UnifiedDiffWriter(stream, ts1, ts2, a.Context, TempPath(a));
    var eng = new TextDiffEngine(Options(a, null));
    bool diff = !eng.Run(ts1, ts2, unified).Same;
    // The output is committed only after the engine has run to completion.
    stream.Commit();
    return diff;
  }

  /// <summary>明細を書かず保存もしない場合の捨て口</summary>
  sealed class CountingSink : ITextDiffSink
  {
    /// <summary>
    /// All three notifications are ignored, and the counts come from the engine's result.
    /// </summary>
    public void Equal(TextDiffCursor oldPos, TextDiffCursor newPos, int count) { }
    public void Change(TextDiffCursor oldPos, int deleted, TextDiffCursor newPos, int inserted) { }
    public void End(TextDiffCursor oldPos, TextDiffCursor newPos) { }
  }

  /// <summary>二つの受け手へ同じ通知を順に渡す</summary>
  sealed class TeeSink(ITextDiffSink first, ITextDiffSink second) : ITextDiffSink
  {
    /// <summary>
    /// Every call goes to first and then to second, with the same arguments.
    /// </summary>
    public void Equal(TextDiffCursor oldPos, TextDiffCursor newPos, int count)
    { first.Equal(oldPos, newPos, count); second.Equal(oldPos, newPos, count); }
    public void Change(TextDiffCursor oldPos, int deleted, TextDiffCursor newPos, int inserted)
    { first.Change(oldPos, deleted, newPos, inserted); second.Change(oldPos, deleted, newPos, inserted); }
    public void End(TextDiffCursor oldPos, TextDiffCursor newPos)
    { first.End(oldPos, newPos); second.End(oldPos, newPos); }
  }

  /// <summary>
  /// Adds the kind name and a "・" separator for office or compressed inputs, and nothing for plain
  /// files. It matches the local Kind in Run.
  /// </summary>
  internal static string KindLabel(InputFile f) => (f.IsOffice || f.IsCompressed) ? f.KindName + "・" : "";
}
