/*
 * uvc's plain-text comparison, run as the uvc program runs it (UvcCli.Run), and the rules it rests
 * on: encodings, line comparison options, prefix skipping, hunks and the result folder.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using UwDiff.Core;
using UwDiff.Core.Text;
using UwVCmp.Core;

namespace UwVCmp.Tests;

/// <summary>
/// Text comparisons run in-process through Uvc.Run, apart from one test that starts uvc.dll as a
/// separate process. Exit codes are 0 for the same, 1 for different and 2 for errors.
/// </summary>
public sealed class TextCompareTests
{
    /// <summary>
    /// Reads a unified diff back into hunks through the same reader that the table tests use.
    /// </summary>
    static List<TextHunk> Hunks(string folder, string file)
        => new CompareReader(new CompareEntry("x", folder, new JsonObject { ["resultFile"] = file }, false, false)).TextHunks().ToList();

    [Fact]
    public void HelpVersionAndNoArguments()
    {
        foreach (var flag in new[] { "-h", "--help" })
        {
            var (code, output, _) = Uvc.Run(flag);
            Assert.Equal(0, code);
            Assert.Contains("uvc 旧 新", output);
        }
        // With no arguments, uvc exits 2 and prints the usage to standard output, not to standard
        // error.
        var bare = Uvc.Run();
        Assert.Equal(2, bare.Code);
        Assert.Contains("使い方", bare.Out);
        var version = Uvc.Run("--version");
        Assert.Equal((0, UvcCli.VersionLine), (version.Code, version.Out.Trim()));
    }

    [Fact]
    public void DifferentFilesPrintTheSummaryAndExitOne()
    {
        using var t = new TempDir();
        var a = t.Write("a.txt", "one\ntwo\nthree\n");
        // Traced: "two" is deleted, and "2" and "four" are added, which makes 2 places of change.
        // "one" and "three" are the same.
        var b = t.Write("b.txt", "one\n2\nthree\nfour\n");
        var (code, output, _) = Uvc.Run(a, b);
        Assert.Equal(1, code);
        Assert.Contains("旧 3 行（UTF-8）／新 4 行（UTF-8）", output);
        Assert.Contains("削除 1 行／追加 2 行／変更の箇所 2／同じ 2 行", output);

        var same = Uvc.Run(a, t.Write("c.txt", "one\ntwo\nthree\n"));
        Assert.Equal(0, same.Code);
        Assert.Contains("同じ", same.Out);
    }

    [Fact]
    public void DiffFileReadsBackAsTheSameChanges()
    {
        using var t = new TempDir();
        var lines = Enumerable.Range(1, 40).Select(i => $"line {i}").ToArray();
        var a = t.Write("a.txt", string.Join("\n", lines) + "\n");
        lines[4] = "five";
        lines[8] = "nine";          // close to the first change: one hunk
        lines[30] = "thirty-one";   // far away: a second hunk
        var b = t.Write("b.txt", string.Join("\n", lines) + "\n");
        Assert.Equal(1, Uvc.Run(a, b, "-o", t["d.diff"]).Code);
        var hunks = Hunks(t.Path, "d.diff");
        Assert.Equal(2, hunks.Count);
        Assert.Equal((2L, 11L, 2L, 11L), (hunks[0].OldStart, hunks[0].OldCount, hunks[0].NewStart, hunks[0].NewCount));
        Assert.Equal(["line 5", "line 9"], hunks[0].Lines.Where(l => l.Kind == '-').Select(l => l.Text));
        Assert.Equal(["five", "nine"], hunks[0].Lines.Where(l => l.Kind == '+').Select(l => l.Text));
        Assert.Equal((28L, 7L), (hunks[1].OldStart, hunks[1].OldCount));
        Assert.Equal(('+', "thirty-one"), hunks[1].Lines.Single(l => l.Kind == '+'));
    }

    [Fact]
    public void DiffToStandardOutputSendsTheSummaryToStandardError()
    {
        using var t = new TempDir();
        var a = t.Write("a.txt", "x\ny\n");
        var b = t.Write("b.txt", "x\nz\n");
        // "-o -" writes the diff to standard output, so uvc.dll runs as a child process, letting
        // the two streams be captured apart.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "uvc.dll"), a, b, "-o", "-" }) psi.ArgumentList.Add(arg);
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd(), error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(1, p.ExitCode);
        // The file lines carry the paths as passed, and the hunk covers both lines of each file.
        Assert.Equal($"--- {a}\n+++ {b}\n@@ -1,2 +1,2 @@\n x\n-y\n+z\n", output);
        Assert.Contains("削除 1 行／追加 1 行", error);
    }

    [Fact]
    public void JsonSummaryHoldsTheCounts()
    {
        using var t = new TempDir();
        var a = t.Write("a.txt", "a\nb\nc\n");
        // b against B gives 1 deleted and 1 inserted, and d adds a second insertion at the end.
        // That is 2 changes, with a and c equal.
        var b = t.Write("b.txt", "a\nB\nc\nd\n");
        Uvc.Run(a, b, "-json", t["s.json"]);
        var s = JsonNode.Parse(File.ReadAllText(t["s.json"]))!;
        Assert.Equal("text", (string)s["mode"]!);
        Assert.Equal((3, 4, 2, 1, 2, 2), ((int)s["oldLines"]!, (int)s["newLines"]!, (int)s["equal"]!, (int)s["deleted"]!, (int)s["inserted"]!, (int)s["changes"]!));
        Assert.False((bool)s["transcoded"]!);
    }

    [Fact]
    public void LineOptionsMakeTheirDifferencesEqual()
    {
        using var t = new TempDir();
        var a = t.Write("a.txt", "alpha beta\nGamma\n");
        // -b treats runs of spaces and leading or trailing spaces as equal, but not spaces removed
        // completely. That case needs -w.
        Assert.Equal(0, Uvc.Run(a, t.Write("b.txt", "  alpha   beta \nGamma\n"), "-b").Code);
        Assert.Equal(1, Uvc.Run(a, t.Write("b2.txt", "alphabeta\nGamma\n"), "-b").Code);
        Assert.Equal(0, Uvc.Run(a, t["b2.txt"], "-w").Code);
        Assert.Equal(0, Uvc.Run(a, t.Write("c.txt", "ALPHA BETA\ngamma\n"), "-i").Code);
        var crlf = t.Write("d.txt", "alpha beta\r\nGamma\r\n");
        // CRLF and LF lines are equal unless -strict-eol is given.
        Assert.Equal(0, Uvc.Run(a, crlf).Code);
        Assert.Equal(1, Uvc.Run(a, crlf, "-strict-eol").Code);
        // Without -strict-eol a missing last newline is no difference either.
        Assert.Equal(0, Uvc.Run(a, t.Write("e.txt", "alpha beta\nGamma")).Code);
    }

    [Fact]
    public void OtherEncodingsEqualTheirUtf8Twin()
    {
        using var t = new TempDir();
        // CP932 and EUC-JP (code pages 932 and 51932) need the code-pages provider to be
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        const string text = "日本語のテキスト\nｶﾀｶﾅ と かな\n表示\n";
        var utf8 = t.Write("u8.txt", text);
        // The UTF-16LE file is written with a BOM and the UTF-16BE file without one. Each must
        // still be detected and match the UTF-8 text.
        foreach (var (name, encoding) in new[] { ("CP932", Encoding.GetEncoding(932)), ("EUC-JP", Encoding.GetEncoding(51932)), ("UTF-16LE", new UnicodeEncoding(false, true)), ("UTF-16BE", new UnicodeEncoding(true, false)) })
        {
            var (code, output, _) = Uvc.Run(utf8, t.Write(name + ".txt", text, encoding));
            Assert.Equal(0, code);
            Assert.Contains($"新 3 行（{name}）", output);
            Assert.Contains("UTF-8 にそろえて比べた", output);
        }
        // -enc overrides detection.
        var wrong = Uvc.Run(utf8, t["CP932.txt"], "-enc-new", "eucjp");
        Assert.Equal(1, wrong.Code);
        // An encoding name uvc does not know is a usage error.
        Assert.Equal(2, Uvc.Run(utf8, t["CP932.txt"], "-enc", "latin9").Code);
    }

    [Fact]
    public void ResultFolderReadsBack()
    {
        using var t = new TempDir();
        var a = t.Write("a.txt", "\uFEFFone\ntwo\nthree\n");
        var b = t.Write("b.txt", "\uFEFFone\nTWO\nthree\n");
        var dir = t["R"];
        // -b ignores no case change, so "two" against "TWO" is still one changed line, recorded as
        // Hunk(2, 1, 2, 1).
        Assert.Equal(1, Uvc.Run(a, b, "-result", dir, "-b").Code);
        var pkg = ResultPackage.Load(dir);
        Assert.Equal(("text", a, b, true), (pkg.Mode, pkg.Old, pkg.New, pkg.IgnoreSpaceChange));
        Assert.Contains(pkg.Summary, l => l.Contains("削除 1 行／追加 1 行"));
        Assert.Equal([new Hunk(2, 1, 2, 1)], HunkRecorder.Load(pkg.ResultFile!));
        Assert.Equal(FileEncoding.Utf8, TextEncodings.Parse(pkg.OldEncoding!));
        var index = LineIndex.Load(pkg.OldIndex!, a)!;
        // StartOffset 3 is the length of the UTF-8 BOM that starts the old file.
        Assert.Equal((3L, 3L), (index.Lines, index.StartOffset));
        // A saved index no longer fits once its file changes.
        File.AppendAllText(a, "four\n");
        Assert.Null(LineIndex.Load(pkg.OldIndex!, a));
        // A folder that holds no result package cannot be loaded.
        Assert.Throws<FileNotFoundException>(() => ResultPackage.Load(t.Path));
    }

    [Fact]
    public void ErrorsExitTwoWithTheirMessage()
    {
        using var t = new TempDir();
        var a = t.Write("a.txt", "a\n");
        var missing = Uvc.Run(a, t["nope.txt"]);
        Assert.Equal(2, missing.Code);
        Assert.StartsWith("uvc: ファイルが見つかりません", missing.Err);
        // Writing the diff over the old input is refused before anything is written, so a keeps
        // its text.
        var overwrite = Uvc.Run(a, t.Write("b.txt", "b\n"), "-o", a);
        Assert.Equal(2, overwrite.Code);
        Assert.Equal("a\n", File.ReadAllText(a));
        Assert.Contains("uvc index", Uvc.Run("index").Err);
        var mode = Uvc.Run(a, t["b.txt"], "-mode", "chunks");
        Assert.Equal(2, mode.Code);
        Assert.Contains("-mode は auto だけです", mode.Err);
        Assert.Contains("知らないオプション", Uvc.Run(a, t["b.txt"], "-zz").Err);
    }

    [Fact]
    public void LongSharedPrefixIsSkippedWithLineNumbersKept()
    {
        using var t = new TempDir();
        var sb = new StringBuilder();
        // The two files share 30,000 lines and differ only in their last line.
        for (int i = 1; i <= 30000; i++) sb.Append("row ").Append(i).Append('\n');
        var a = t.Write("a.txt", sb + "end\n");
        var b = t.Write("b.txt", sb + "END\n");
        var (_, output, _) = Uvc.Run(a, b, "-o", t["d.diff"]);
        Assert.Contains("先頭から同じ", output);
        var hunk = Assert.Single(Hunks(t.Path, "d.diff"));
        Assert.Equal((29998L, 4L), (hunk.OldStart, hunk.OldCount));
        Assert.Equal([' ', ' ', ' ', '-', '+'], hunk.Lines.Select(l => l.Kind));
    }

    [Fact]
    public void EngineFindsMovedBlocksThroughUniqueAnchors()
    {
        // Lines that repeat everywhere give no anchor; unique ones split the work so a large
        // edit still yields small exact changes.
        var a = Enumerable.Range(0, 20000).Select(i => i % 50 == 0 ? $"unique {i}" : "same").ToList();
        var b = a.ToList();
        // Index 10001 is not a multiple of 50, so a repeated "same" line is edited.
        b[10001] = "edited";
        var r = Compare(a, b);
        Assert.Equal((1L, 1L, 1L, 0L), (r.DeletedLines, r.InsertedLines, r.Changes, r.Fallbacks));
        // Both sequences use only the digits 0–3, so no line is unique. The engine finds no anchor
        // and falls back once.
        var noAnchor = Compare(Enumerable.Range(0, 6000).Select(i => (i * 7 % 3).ToString()).ToList(), Enumerable.Range(0, 6000).Select(i => (i * 5 % 4).ToString()).ToList());
        Assert.Equal(1, noAnchor.Fallbacks);
    }

    static TextDiffResult Compare(List<string> a, List<string> b)
    {
        TextInput Input(List<string> lines) => new("x", () => new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n")), FileEncoding.Utf8, 0, false, 0);
        // With prefix skipping turned off, the engine itself has to do all the work.
        return new TextDiffEngine(new TextDiffOptions { SkipCommonPrefix = false }).Run(Input(a), Input(b), new HunkRecorder());
    }
}
