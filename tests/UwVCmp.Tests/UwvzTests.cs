/*
 * .uwvz inputs as uvc takes them (UvcCli.Run behind the licence check): the block-skipping text
 * comparison, uvd's full path, archives with several files, and the refusals.
 */
using UwView.Pro.Core;

namespace UwVCmp.Tests;

/// <summary>
/// Each test packs plain text files into .uwvz archives and checks that comparing the archives
/// gives the same hunks and counts as comparing the plain files, apart from the reports about
/// skipped blocks.
/// </summary>
public sealed class UwvzTests
{
    /// <summary>Lines of about 30 bytes; 50,000 of them pass the MiB that the encoding is read from.</summary>
    static string[] Lines(int count) => Enumerable.Range(0, count).Select(i => $"line {i:D6} of a long text {i % 7}\n").ToArray();

    /// <summary>Writes name.txt and packs it into name.uwvz; returns the .uwvz.</summary>
    static string Pack(TempDir t, string name, IEnumerable<string> lines, int blockSize = 16384)
    {
        // The plain .txt is kept beside the archive so that the tests can compare the two.
        var text = t.Write(name + ".txt", string.Concat(lines));
        UwvzWriter.Write(t[name + ".uwvz"], [text], blockSize);
        return t[name + ".uwvz"];
    }

    /// <summary>The hunks of a unified diff, without the two lines that name the files.</summary>
    static string Hunks(string diff) => string.Join('\n', File.ReadAllLines(diff).Skip(2));

    /// <summary>
    /// The output must contain the "skipped without reading" phrase, even when the number is 0. The
    /// thousands commas are removed before the number is parsed.
    /// </summary>
    static long Skipped(string output)
        => long.Parse(System.Text.RegularExpressions.Regex.Match(output, @"読まずに飛ばした ([\d,]+)").Groups[1].Value.Replace(",", ""));

    static (string Old, string New) OneChanged(TempDir t)
    {
        // Every line has the same length. Only index 40000 (the 40,001st line) is edited.
        var lines = Lines(60000);
        var old = Pack(t, "a", lines);
        lines[40000] = lines[40000].Replace("long", "LONG");
        return (old, Pack(t, "b", lines));
    }

    [Fact]
    public void OneChangedLineSkipsBlocksAndWritesThePlainDiff()
    {
        using var t = new TempDir();
        var (a, b) = OneChanged(t);
        var env = Uvc.Licensed(t["data"]);
        var (code, output, _) = Uvc.Run(env, a, b, "-o", t["fast.diff"]);
        Assert.Equal(1, code);
        // Line counts in the report are grouped by thousands.
        Assert.Contains("旧 60,000 行（.uwvz の中身・UTF-8）／新 60,000 行（.uwvz の中身・UTF-8）", output);
        Assert.Contains("削除 1 行／追加 1 行／変更の箇所 1／同じ 59,999 行", output);
        Assert.True(Skipped(output) > 100, output);
        Assert.Equal(1, Uvc.Run(env, t["a.txt"], t["b.txt"], "-o", t["plain.diff"]).Code);
        Assert.Equal(Hunks(t["plain.diff"]), Hunks(t["fast.diff"]));
        // The 40,001st line with three lines of context each way starts at 39,998 and spans 7
        // lines.
        Assert.StartsWith("@@ -39998,7 +39998,7 @@", Hunks(t["fast.diff"]));
    }

    [Fact]
    public void NoSkipTakesTheFullPathWithTheSameDiff()
    {
        using var t = new TempDir();
        var (a, b) = OneChanged(t);
        var env = Uvc.Licensed(t["data"]);
        Uvc.Run(env, a, b, "-o", t["fast.diff"]);
        var (code, output, _) = Uvc.Run(env, a, b, "-noskip", "-o", t["full.diff"]);
        Assert.Equal(1, code);
        // -noskip gives no report about blocks, but the diff file is byte for byte the same.
        Assert.DoesNotContain("ブロック", output);
        Assert.Equal(File.ReadAllText(t["fast.diff"]), File.ReadAllText(t["full.diff"]));
    }

    [Fact]
    public void MinRunDecidesWhichRunsAreSkipped()
    {
        using var t = new TempDir();
        var (a, b) = OneChanged(t);
        var env = Uvc.Licensed(t["data"]);
        long byDefault = Skipped(Uvc.Run(env, a, b).Out);
        // 60,000 lines of 29 bytes are 107 blocks: 70 before the changed one, 36 after it.
        long longOnly = Skipped(Uvc.Run(env, a, b, "-minrun", "50").Out);
        // No unchanged run reaches 1000 blocks (at most 70), so nothing is skipped. With 50, only
        // the 70-block run qualifies, which is fewer than the default skips.
        Assert.Equal(0, Skipped(Uvc.Run(env, a, b, "-minrun", "1000").Out));
        Assert.True(0 < longOnly && longOnly < byDefault, $"{longOnly} {byDefault}");
        var notANumber = Uvc.Run(env, a, b, "-minrun", "x");
        // A -minrun value that is not a number is a usage error.
        Assert.Equal(2, notANumber.Code);
        Assert.Contains("uvc: -minrun は数です: x", notANumber.Err);
    }

    /// <summary>
    /// Skipped runs at both ends, a last line without a newline and context lines read from next to
    /// the runs: the hunks, their line numbers and the counts are those of the plain files.
    /// </summary>
    [Fact]
    public void SkippedEndsKeepLineNumbersContextAndCounts()
    {
        using var t = new TempDir();
        var lines = Lines(60000);
        lines[^1] = "last line without a newline";
        // Smaller 4096-byte blocks put both changes, 200 lines apart, in separate blocks.
        var a = Pack(t, "a", lines, 4096);
        lines[45000] = lines[45000].Replace("line", "LINE");
        lines[45200] = lines[45200].Replace("text", "TEXT");
        var b = Pack(t, "b", lines, 4096);
        var env = Uvc.Licensed(t["data"]);
        // Each context width must read the same context lines next to the skipped runs as the
        // plain comparison does.
        foreach (var context in new[] { "0", "1", "5" })
        {
            var fast = Uvc.Run(env, a, b, "-U", context, "-o", t["fast.diff"]);
            var plain = Uvc.Run(env, t["a.txt"], t["b.txt"], "-U", context, "-o", t["plain.diff"]);
            Assert.Equal(Hunks(t["plain.diff"]), Hunks(t["fast.diff"]));
            Assert.Contains("旧 60,000 行（.uwvz の中身・UTF-8）", fast.Out);
            Assert.Contains("削除 2 行／追加 2 行／変更の箇所 2／同じ 59,998 行", fast.Out);
            Assert.Contains("削除 2 行／追加 2 行／変更の箇所 2／同じ 59,998 行", plain.Out);
            Assert.True(Skipped(fast.Out) > 2 * 150, fast.Out);
        }
    }

    [Fact]
    public void SeveralFilesNeedTheirNameAndEachSideCanChooseItsOwn()
    {
        using var t = new TempDir();
        var env = Uvc.Licensed(t["data"]);
        // Each archive holds two files. The error lists old's files as x.txt and y.txt.
        UwvzWriter.Write(t["old.uwvz"], [t.Write("x.txt", "alpha\nbeta\n"), t.Write("y.txt", "one\ntwo\n")]);
        UwvzWriter.Write(t["new.uwvz"], [t.Write("v2/x.txt", "alpha\nbeta\n"), t.Write("v2/y.txt", "one\nTWO\n")]);

        var (code, _, err) = Uvc.Run(env, t["old.uwvz"], t["new.uwvz"]);
        Assert.Equal(2, code);
        Assert.Contains("2 本入っています。--file <収録ファイル名> で 1 本を選んでください（x.txt・y.txt）", err);

        // --file picks the same name on both sides.
        Assert.Equal(1, Uvc.Run(env, t["old.uwvz"], t["new.uwvz"], "--file", "y.txt", "-o", t["y.diff"]).Code);
        Assert.EndsWith(" one\n-two\n+TWO\n", File.ReadAllText(t["y.diff"]));
        // --old-file and --new-file pick separately, so x against x is the same (0) and x against
        // y differs (1).
        Assert.Equal(0, Uvc.Run(env, t["old.uwvz"], t["new.uwvz"], "--old-file", "x.txt", "--new-file", "x.txt").Code);
        Assert.Equal(1, Uvc.Run(env, t["old.uwvz"], t["new.uwvz"], "--old-file", "x.txt", "--new-file", "y.txt").Code);
    }

    [Fact]
    public void PlainFileAgainstUwvzGoesThroughTheResolver()
    {
        using var t = new TempDir();
        var (_, b) = OneChanged(t);
        var env = Uvc.Licensed(t["data"]);
        // A plain file against an archive goes through the resolver without block skipping, and it
        // still gives the plain comparison's hunks.
        var (code, output, _) = Uvc.Run(env, t["a.txt"], b, "-o", t["mixed.diff"]);
        Assert.Equal(1, code);
        Assert.DoesNotContain("ブロック", output);
        Uvc.Run(env, t["a.txt"], t["b.txt"], "-o", t["plain.diff"]);
        Assert.Equal(Hunks(t["plain.diff"]), Hunks(t["mixed.diff"]));
    }

    [Fact]
    public void WithoutLicenceUwvzIsRefused()
    {
        using var t = new TempDir();
        var a = Pack(t, "a", ["one\n"]);
        // Licensing is turned off in the environment given, and revalidation does nothing.
        var (code, _, err) = Uvc.Run(new UwVCmp.Core.UvcEnvironment { Licensed = () => false, RevalidateLicense = () => { } }, a, a);
        Assert.Equal(2, code);
        Assert.Contains(UwVCmp.Core.UvcLicense.Needed(".uwvz を比べる", "Comparing .uwvz files"), err);
    }

    [Fact]
    public void BlockWhoseChecksumDoesNotMatchIsRefused()
    {
        using var t = new TempDir();
        var (a, b) = OneChanged(t);
        // The changed line's block is compared, so it is read; spoil a byte of its compressed data.
        var layout = UwvzLayout.Read(b)!;
        // Each line is 29 bytes, so line index 40000 starts at byte 1,160,000. Divided by the
        // 16,384-byte block size, that is block 70.
        int block = (int)(40000L * Lines(1)[0].Length / layout.BlockSize);
        var bytes = File.ReadAllBytes(b);
        // One byte five bytes into that block's stored data has every bit flipped.
        bytes[layout.Offsets[block] + 5] ^= 0xFF;
        File.WriteAllBytes(b, bytes);
        // The skipping path and the full path must both read the damaged block and refuse it with
        // exit 2.
        foreach (var path in new string[][] { ["-minrun", "2"], ["-noskip"] })
        {
            var (code, _, err) = Uvc.Run(Uvc.Licensed(t["data"]), [a, b, .. path]);
            Assert.Equal(2, code);
            Assert.Contains($".uwvz のブロック {block} が壊れています（checksum 不一致）", err);
        }
    }
}
