/*
 * uvc's folder comparison, run as the uvc program runs it (UvcCli.Run), and the rules of its
 * -include and -exclude patterns.
 */
using UwDiff.App.Views;
using UwDiff.Core;
using UwDiff.Core.Folders;

namespace UwVCmp.Tests;

/// <summary>
/// Each test builds two trees with Tree and reads the result CSV through Rows. In that CSV the
/// first column is the kind and the second is the relative path, with '/' between folders.
/// </summary>
public sealed class FolderCompareTests
{
    /// <summary>Writes the files (path → text) under t/root and returns the folder.</summary>
    static string Tree(TempDir t, string root, params (string Path, string Text)[] files)
    {
        // The root is created first, so a call with no files still returns an existing folder.
        Directory.CreateDirectory(t[root]);
        foreach (var (path, text) in files) t.Write(root + "/" + path, text);
        return t[root];
    }

    /// <summary>The rows of a result CSV after its header, as "kind path".</summary>
    static string[] Rows(string csv) => File.ReadAllLines(csv).Skip(1).Select(l => string.Join(' ', l.Split(',').Take(2))).ToArray();

    [Fact]
    public void FourKindsInSummaryAndCsvAndIdenticalTreesExitZero()
    {
        using var t = new TempDir();
        // Between a and b there is one identical file, one changed file inside sub, one file only
        // in a, and one file only in b.
        var a = Tree(t, "a", ("same.txt", "same\n"), ("sub/diff.txt", "old\n"), ("gone.txt", "x\n"));
        var b = Tree(t, "b", ("same.txt", "same\n"), ("sub/diff.txt", "new\n"), ("added.txt", "y\n"));
        var (code, output, _) = Uvc.Run(a, b, "-o", t["d.csv"]);
        Assert.Equal(1, code);
        Assert.Contains("旧だけ 1・新だけ 1・違う 1・同じ 1", output);
        Assert.Equal("区分,パス,旧の大きさ,新の大きさ,旧の更新日時,新の更新日時", File.ReadLines(t["d.csv"]).First());
        // The rows run in path order (added, gone, same, sub/diff) whatever their kind.
        Assert.Equal(["新だけ added.txt", "旧だけ gone.txt", "同じ same.txt", "違う sub/diff.txt"], Rows(t["d.csv"]));
        // "old\n" and "new\n" are each 4 bytes, so both size columns read 4. The old modification
        // time follows and is checked only by its first character.
        Assert.StartsWith("違う,sub/diff.txt,4,4,2", File.ReadLines(t["d.csv"]).Last());

        // c repeats a's files and texts, so a against c gives exit 0 and all three files count as
        // the same.
        var c = Tree(t, "c", ("same.txt", "same\n"), ("sub/diff.txt", "old\n"), ("gone.txt", "x\n"));
        (code, output, _) = Uvc.Run(a, c);
        Assert.Equal(0, code);
        Assert.Contains("旧だけ 0・新だけ 0・違う 0・同じ 3", output);
    }

    [Fact]
    public void IncludeAndExcludeChangeWhatIsCompared()
    {
        using var t = new TempDir();
        var a = Tree(t, "a", ("top.csv", "1"), ("sub/deep.csv", "1"), ("note.txt", "1"));
        var b = Tree(t, "b", ("top.csv", "2"), ("sub/deep.csv", "2"), ("note.txt", "2"));
        // Every file differs ("1" against "2"), so each run is expected to exit 1. The helper
        // returns the compared paths in CSV order.
        string[] Compared(params string[] options)
        {
            Assert.Equal(1, Uvc.Run([a, b, "-o", t["d.csv"], .. options]).Code);
            return Rows(t["d.csv"]).Select(r => r.Split(' ')[1]).ToArray();
        }
        Assert.Equal(["sub/deep.csv", "top.csv"], Compared("-include", "**/*.csv"));
        Assert.Equal(["top.csv"], Compared("-include", "*.csv"));
        // "sub/" matches the folder sub, so nothing under it is compared.
        Assert.Equal(["note.txt", "top.csv"], Compared("-exclude", "sub/"));
        // An excluded folder is skipped whole: ! can't take back a file inside it.
        Assert.Equal(["note.txt", "top.csv"], Compared("-exclude", "sub/,!sub/deep.csv"));
        // In the ignore file the comment line and the blank line are skipped, and "*.csv" excludes
        // both CSV files at any depth.
        t.Write("ignore", "# comment\n\n*.csv\n");
        Assert.Equal(["note.txt"], Compared("--ignore-file", t["ignore"]));
        // A missing ignore file is refused with exit 2, and the error names the option.
        var (code, _, err) = Uvc.Run(a, b, "--ignore-file", t["missing"]);
        Assert.Equal(2, code);
        Assert.Contains("--ignore-file", err);
    }

    [Fact]
    public void FileFacingFolderAndUnreadableFilesAreNotComparable()
    {
        using var t = new TempDir();
        // "name" is a file in a but a folder in b. linked.txt in b is a link to real.txt, which
        // has the same text as a's linked.txt.
        var a = Tree(t, "a", ("name", "file"), ("linked.txt", "same"));
        var b = Tree(t, "b", ("name/inner.txt", "x"), ("real.txt", "same"));
        File.CreateSymbolicLink(t["b/linked.txt"], t["b/real.txt"]);
        // Both broken links point at a path that does not exist.
        File.CreateSymbolicLink(t["a/broken"], t["nowhere"]);
        File.CreateSymbolicLink(t["b/broken"], t["nowhere"]);
        var (code, output, _) = Uvc.Run(a, b, "-o", t["d.csv"]);
        Assert.Equal(1, code);
        // The two entries that cannot be compared are broken and name. inner.txt under b's name
        // folder still counts as new only.
        Assert.Contains("比べられない 2", output);
        // A link to a file is compared by what it leads to.
        Assert.Equal(["比べられない broken", "同じ linked.txt", "比べられない name", "新だけ name/inner.txt", "新だけ real.txt"], Rows(t["d.csv"]));
    }

    [Fact]
    public void ResultFolderHoldsAFolderResultTheViewCanRead()
    {
        using var t = new TempDir();
        var a = Tree(t, "a", ("x.txt", "1"), ("y.txt", "y"));
        var b = Tree(t, "b", ("x.txt", "2"), ("y.txt", "y"));
        // -result writes a result folder. ResultPackage.Load reads it back with its mode, old path
        // and summary.
        Assert.Equal(1, Uvc.Run(a, b, "-result", t["r"]).Code);
        var pkg = ResultPackage.Load(t["r"]);
        Assert.Equal("folder", pkg.Mode);
        Assert.Equal(a, pkg.Old);
        Assert.Contains("旧だけ 0・新だけ 0・違う 1・同じ 1", pkg.Summary);
        // CsvRowIndex reads the result file. Kinds lists the kinds found in it, and Row(0)[1] is
        // the path of the first row.
        var index = CsvRowIndex.Build(pkg.ResultFile!);
        Assert.Equal(["違う", "同じ"], index.Kinds);
        Assert.Equal("x.txt", index.Row(0)[1]);
    }

    /// <summary>
    /// Each case holds an include string, an exclude string, a relative path, whether that path is
    /// a folder, and whether Takes must accept it.
    /// </summary>
    [Fact]
    public void PatternRules()
    {
        (string Include, string Exclude, string Path, bool Folder, bool Taken)[] cases =
        [
            ("", "", "any/file", false, true),
            ("*.csv", "", "a.csv", false, true),
            ("*.csv", "", "s/a.csv", false, false),
            ("*.csv", "", "s", true, true),
            ("**/*.csv", "", "a.csv", false, true),
            ("**/*.csv", "", "s/t/a.csv", false, true),
            ("s?a.csv", "", "s/a.csv", false, false),
            ("s/**", "", "s/t/a.csv", false, true),
            ("*.{csv,txt} *.log", "", "a.txt", false, true),
            ("*.{csv,txt} *.log", "", "a.log", false, true),
            ("*.{csv,txt} *.log", "", "a.md", false, false),
            ("*.csv, *.log", "", "a.log", false, true),
            ("", "*.tmp", "a/b/c.tmp", false, false),
            ("", "sub/", "x/sub", true, false),
            ("", "sub/", "x/sub", false, true),
            ("", "/top.txt", "top.txt", false, false),
            ("", "/top.txt", "s/top.txt", false, true),
            ("", "a/b", "a/b", false, false),
            ("", "a/b", "x/a/b", false, true),
            ("", "**/build", "x/y/build", true, false),
            ("", "doc/**", "doc", true, true),
            ("", "doc/**", "doc/x/y", false, false),
            ("", "*.tmp,!keep.tmp", "keep.tmp", false, true),
            ("", "*.tmp,!keep.tmp", "x.tmp", false, false),
            ("", "!keep.tmp,*.tmp", "keep.tmp", false, false),
            ("", "*.py[cod]", "a.pyc", false, false),
            ("", "*.py[cod]", "a.py", false, true),
            ("", "[!a]*", "a1", false, true),
            ("", "[!a]*", "b1", false, false),
            ("", "\\!x", "!x", false, false),
        ];
        foreach (var c in cases)
        {
            // Parse takes the include patterns, the exclude patterns and ignore-file lines, each
            // as a list. Here one string of each is given, and no ignore-file lines.
            var f = FolderFilter.Parse([c.Include], [c.Exclude], []);
            Assert.True(f.Takes(c.Path, c.Folder) == c.Taken, $"-include '{c.Include}' -exclude '{c.Exclude}' {c.Path}: {!c.Taken}");
        }
        // The third list is read like an ignore file. "# *.log" and "#keep" are comments, the
        // blank line is skipped, and "*.log  " loses its trailing blanks, so a.log is excluded
        // while a file named "#keep" is still taken.
        var lines = FolderFilter.Parse([], [], ["# *.log", "", "*.log  ", "#keep"]);
        Assert.False(lines.Takes("a.log", false));
        Assert.True(lines.Takes("#keep", false));
    }
}
