/*
 * Saved comparisons as uvc runs them (UvcCli.Run behind the licence check): --keep saves and
 * reuses a comparison by the fingerprint of its inputs and options, -o copies the saved result,
 * uvc cache lists and clears, and old or oversized entries are trimmed after each save.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using UwVCmp.Core;

namespace UwVCmp.Tests;

public sealed class SavedCompareTests
{
    /// <summary>
    /// IdOf returns the twelve lowercase hex digits between the comparison ID label and the
    /// full-width opening parenthesis, or an empty string when the output has no such line.
    /// </summary>
    static string IdOf(string output) => Regex.Match(output, @"比較 ID: ([0-9a-f]{12})（").Groups[1].Value;

    [Fact]
    public void KeepSavesThenReusesAndANewInputGetsANewId()
    {
        using var t = new TempDir();
        var env = Uvc.Licensed(t["data"]);
        var a = t.Write("a.txt", "one\ntwo\n");
        var b = t.Write("b.txt", "one\n2\n");

        var first = Uvc.Run(env, a, b, "--keep");
        // Here exit code 1 comes with a run that found differences (one line removed, one added),
        // and it stays 1 when the saved result is reused.
        Assert.Equal(1, first.Code);
        Assert.Contains("削除 1 行／追加 1 行／変更の箇所 1／同じ 1 行", first.Out);
        var id = IdOf(first.Out);
        // The saved folder is data/compares/<id>, so the ID doubles as the folder name that later
        // tests read from and trim.
        Assert.Contains($"比較 ID: {id}（保存しました・{Path.Combine(t["data"], "compares", id)}）", first.Out);

        var again = Uvc.Run(env, a, b, "--keep");
        Assert.Equal(1, again.Code);
        Assert.Contains("削除 1 行／追加 1 行", again.Out);
        Assert.Contains($"比較 ID: {id}（保存済みの結果を使いました・", again.Out);

        // Only the option list differs from the first run, so a different ID shows that options
        // are part of the fingerprint.
        var option = Uvc.Run(env, a, b, "--keep", "-i");
        Assert.NotEqual(id, IdOf(option.Out));
        // The path stays the same and only the contents grow, so the new ID shows the fingerprint
        // depends on more than the file paths.
        File.AppendAllText(b, "three\n");
        var changed = Uvc.Run(env, a, b, "--keep");
        Assert.Contains("（保存しました・", changed.Out);
        Assert.NotEqual(id, IdOf(changed.Out));
    }

    [Fact]
    public void KeepCopiesTheSavedResultAndRefusesFoldersAndNoLicence()
    {
        using var t = new TempDir();
        var env = Uvc.Licensed(t["data"]);
        var a = t.Write("a.txt", "one\ntwo\n");
        var b = t.Write("b.txt", "one\nthree\n");
        var copy = t["out.diff"];
        // With -o the diff is copied out of the saved entry, so the copy must match the saved
        // diff.diff text exactly.
        var run = Uvc.Run(env, a, b, "--keep", "-o", copy);
        Assert.Equal(1, run.Code);
        var saved = Path.Combine(t["data"], "compares", IdOf(run.Out), "diff.diff");
        Assert.Equal(File.ReadAllText(saved), File.ReadAllText(copy));
        Assert.Contains("-two\n+three\n", File.ReadAllText(copy));

        Directory.CreateDirectory(t["d1"]);
        Directory.CreateDirectory(t["d2"]);
        // Two folders with --keep fail with exit code 2 and a message on stderr, not on stdout.
        var folders = Uvc.Run(env, t["d1"], t["d2"], "--keep");
        Assert.Equal(2, folders.Code);
        Assert.Contains("フォルダどうしの比較は保存できません", folders.Err);

        // The unlicensed environment is built by hand with Licensed returning false; the refusal
        // must come before anything touches the data folder, which the last assertion checks.
        var unlicensed = Uvc.Run(new UvcEnvironment { Licensed = () => false, RevalidateLicense = () => { }, DataFolder = t["data2"], NoDisplay = true },
            a, b, "--keep");
        Assert.Equal(2, unlicensed.Code);
        Assert.Contains("比較結果を保存する（--keep）には", unlicensed.Err);
        Assert.False(Directory.Exists(t["data2"]));
    }

    [Fact]
    public void CacheListsClearsAndRefusesUnknownSubcommands()
    {
        using var t = new TempDir();
        var env = Uvc.Licensed(t["data"]);
        var a = t.Write("a.txt", "x\n");
        // Each run pairs a.txt with a different second file, so the two saves get two distinct IDs
        // in the order b.txt, c.txt.
        var ids = new[] { "b.txt", "c.txt" }.Select(n => IdOf(Uvc.Run(env, a, t.Write(n, n + "\n"), "--keep").Out)).ToList();

        var list = Uvc.Run(env, "cache", "list");
        Assert.Equal(0, list.Code);
        Assert.Contains("保存した比較: 2 件", list.Out);
        foreach (var (id, name) in ids.Zip(new[] { "b.txt", "c.txt" }))
            Assert.Matches($@"{id}\t.*\ttext\t.*{Regex.Escape(a)} → {Regex.Escape(t[name])}", list.Out);

        // An unknown subcommand is a usage error: exit code 2 and the usage line on stderr.
        var usage = Uvc.Run(env, "cache", "nope");
        Assert.Equal(2, usage.Code);
        Assert.Contains("使い方: uvc cache [list|clear]", usage.Err);

        var clear = Uvc.Run(env, "cache", "clear");
        Assert.Equal((0, "保存した比較を 2 件消しました"), (clear.Code, clear.Out.Trim()));
        // A bare "cache" with no subcommand lists, as "cache list" does; after the clear it shows
        // zero entries, and the compares folder itself remains but is empty.
        Assert.Contains("保存した比較: 0 件", Uvc.Run(env, "cache").Out);
        Assert.Empty(Directory.GetDirectories(Path.Combine(t["data"], "compares")));
    }

    [Fact]
    public void SavingTrimsOldAndOversizedEntriesButKeepsTheNewOne()
    {
        using var t = new TempDir();
        var env = Uvc.Licensed(t["data"]);
        var a = t.Write("a.txt", "x\n");
        // Keep writes a new second file for each name, so every call makes a new entry and returns
        // its ID.
        string Keep(string name) => IdOf(Uvc.Run(env, a, t.Write(name, name + "\n"), "--keep").Out);
        string Folder(string id) => Path.Combine(t["data"], "compares", id);

        var old = Keep("b.txt");
        var fresh = Keep("c.txt");
        var meta = Path.Combine(Folder(old), "meta.json");
        var node = JsonNode.Parse(File.ReadAllText(meta))!;
        // createdAt is moved back MaxAgeDays + 1 days in round-trip ("O") format, so the entry is
        // one day past the age limit whatever that limit is.
        node["createdAt"] = DateTime.UtcNow.AddDays(-CompareStore.MaxAgeDays - 1).ToString("O");
        File.WriteAllText(meta, node.ToJsonString());
        // Trimming runs after a save, so it is the third save that removes the backdated entry
        // while the recent one survives.
        var third = Keep("d.txt");
        Assert.False(Directory.Exists(Folder(old)));
        Assert.True(Directory.Exists(Folder(fresh)));

        // A limit of a few bytes leaves only the entry just saved.
        File.WriteAllText(Path.Combine(t["data"], "settings.json"), "{\"CompareCacheLimitGiB\": 0.000000001}");
        // With a limit far smaller than any entry, trimming after this save leaves only the entry
        // just written; the previous one is removed even though it is not old.
        var last = Keep("e.txt");
        Assert.Equal([last], Directory.GetDirectories(Path.Combine(t["data"], "compares")).Select(d => Path.GetFileName(d)));
        Assert.NotEqual(third, last);
    }
}
