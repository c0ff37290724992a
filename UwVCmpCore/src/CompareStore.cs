/*
 * Saves each file-to-file comparison in its own folder, named by an ID hashed from the mode, a
 * fingerprint of both inputs (location, size, modification time, and for .uwvz containers the
 * entry name and a header hash) and the comparison conditions. Run strips the host's own
 * arguments, fingerprints the inputs and reuses a saved entry when the stored inputs still match.
 * Otherwise it pins the inputs, runs the comparison into the folder and re-checks the
 * fingerprints. It writes meta.json last, then trims old or oversized entries. Load adds a
 * staleness check, and Command lists or clears entries.
 */
using UwView.Core;
using UwView.Pro.Core.Mcp;

namespace UwVCmp.Core;

/// <summary>
/// 保存した比較（compares フォルダ）。比較の入力と条件を指紋に込めて、その指紋で引く。
/// </summary>
public static class CompareStore
{
    public const string FolderName = "compares";
    public const int MaxAgeDays = 30;
    /// <summary>
    /// 5 GiB, used when settings.json gives no positive CompareCacheLimitGiB.
    /// </summary>
    public const long DefaultLimitBytes = 5L * 1024 * 1024 * 1024;

    public static string Root(string dataFolder) => Path.Combine(dataFolder, FolderName);

    /// <summary>
    /// Accepts exactly 12 lowercase hex characters, the shape IdOf produces, so stray folders and
    /// path-like input never reach the file system.
    /// </summary>
    public static bool IsId(string? id) => id is { Length: 12 } && id.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    // ---------------------------------------------------------------- 指紋と ID

    internal static readonly AsyncLocal<Action?> AfterFingerprint = new();

    /// <summary>終了コード 0/1 の比較を走らせて結果と指紋を畳む。変化と取り消しは宿が見る</summary>
    internal static CompareEntry Run(
        string[] uvdArgs,
        UvcCli.Own own,
        UvcEnvironment env,
        IReadOnlyList<string>? ignoreColumns = null,
        IReadOnlyList<string>? numericColumns = null)
    {
        // 宿の都合の引数は指紋に入れない（保存の操作と比べの条件は別）
        var rest = Strip(uvdArgs, "-o", "-json", "-result", "-tmp");
        // These two flags carry no value, so they are removed here rather than by Strip, which
        // would also swallow the following argument.
        rest = rest.Where(x => x is not ("-q" or "-open")).ToArray();
        var cli = Uvd.Cli.CliArgs.Parse(rest);
        if (cli.Positional.Count != 2)
            throw new ArgumentException("旧と新の 2 つを指定してください");
        // Either side being a directory is refused, because the fingerprint and pinning below
        // handle single files only.
        if (Directory.Exists(cli.Positional[0]) || Directory.Exists(cli.Positional[1]))
            throw new ArgumentException("フォルダどうしの比較は保存できません（ファイルどうしの比較で使ってください）");

        // Key columns win over the unordered flag: with keys the mode is "table" even if unordered
        // is also set. With neither, it is "text".
        var mode = cli.Keys.Count > 0 ? "table" : cli.Unordered ? "unordered" : "text";
        // Properties are added in a fixed order, so the same settings always serialise to the same
        // JSON and hash to the same ID. The delimiter is stored as "tab", the character itself, or
        // "auto" when none is given.
        var conditions = new System.Text.Json.Nodes.JsonObject
        {
            ["keys"] = Strings(cli.Keys),
            ["ignoreColumns"] = Strings(ignoreColumns ?? Array.Empty<string>()),
            ["numericColumns"] = Strings(numericColumns ?? Array.Empty<string>()),
            ["ignoreSpaceChange"] = cli.IgnoreSpaceChange,
            ["ignoreAllSpace"] = cli.IgnoreAllSpace,
            ["ignoreCase"] = cli.IgnoreCase,
            ["strictEol"] = cli.StrictEol,
            ["context"] = cli.Context,
            ["delimiter"] = cli.Format.Delimiter is { } d ? d == '\t' ? "tab" : ((char)d).ToString() : "auto",
            ["quotes"] = cli.Format.Quotes,
            ["oldEncoding"] = cli.Format.OldEncoding?.ToString() ?? "auto",
            ["newEncoding"] = cli.Format.NewEncoding?.ToString() ?? "auto",
            ["raw"] = cli.Raw,
        };
        var inputs = new System.Text.Json.Nodes.JsonObject
        {
            ["old"] = Fingerprint(cli.Positional[0]),
            ["new"] = Fingerprint(cli.Positional[1]),
        };

        // Any change to the inputs' size or time, to a condition, or to the tool version yields a
        // different ID and therefore a different folder.
        var id = IdOf(mode, inputs, conditions);
        var folder = Path.Combine(Root(env.DataFolder), id);
        var metaPath = Path.Combine(folder, "meta.json");

        var existing = TryLoad(folder, id);
        // The ID already depends on the inputs, but comparing the stored inputs too means a
        // truncated-hash match with different inputs is never reused. A reused entry keeps Stale
        // false as TryLoad set it.
        if (existing is not null && System.Text.Json.Nodes.JsonNode.DeepEquals(existing.Meta["inputs"], inputs))
            return existing with { Reused = true };

        // 直前の保存で置き換える（meta が最後なので、壊れた残骸でも meta なし＝未保存として見える）
        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
        // Deleting first means result files from an earlier, interrupted attempt cannot mix with
        // the new ones.
        Directory.CreateDirectory(folder);
        var resultName = mode == "text" ? "diff.diff" : "diff.csv";

        // 入力の中身を押さえて渡す（指紋と比べ手が同じ中身を通るように）
        var pins = new List<IDisposable>();
        // Chooses Pin or PinFile by whether the fingerprint has a uwvzHeader, keeps the returned
        // handle in pins and returns the member path to compare. The handles stay open until the
        // comparison finishes.
        string Verified(string side)
        {
            var ident = (System.Text.Json.Nodes.JsonObject)inputs[side]!;
            var real = ident["realPath"]!.GetValue<string>();
            string member;
            if (ident.ContainsKey("uwvzHeader"))
                pins.Add(UwvzInputs.Pin(real, ident["entry"]?.GetValue<string>(), out member));
            else
                pins.Add(UwvzInputs.PinFile(real, ident["path"]!.GetValue<string>(), out member));
            return member;
        }
        // Arguments evaluate left to right, so the old side is pinned before the new one. If the
        // new side cannot be pinned, the old side's pin is released before the error goes on.
        try { rest = UvcCli.ReplacePositionals(rest, Verified("old"), Verified("new")); }
        catch { foreach (var p in pins) p.Dispose(); throw; }
        AfterFingerprint.Value?.Invoke(); // テストから割り込むための接点（本番では走らない）

        // The result and summary paths are appended here. The caller's -o and -json were stripped
        // earlier, so only these targets reach the comparison.
        var args = rest.Concat(["-o", Path.Combine(folder, resultName), "-json", Path.Combine(folder, "summary.json"), "-q"]).ToArray();
        var stdout = Console.Out;
        var capture = new StringWriter();
        // The comparison's console output is captured so it can be stored as summaryLines. The
        // finally block restores the real writer and releases the pins even if Compare throws.
        Console.SetOut(capture);
        int exit;
        try { exit = UvcCli.Compare(args, own, env); }
        finally { Console.SetOut(stdout); foreach (var p in pins) p.Dispose(); }

        // Exit code 2 means the comparison could not be made. The half-built folder is removed,
        // and a failing delete is ignored so the original error still surfaces.
        if (exit == 2)
        {
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
            throw new InvalidOperationException("比べられませんでした（理由は上の行）");
        }

        // 比べている間に入力が変わっていたら、結果は保存しない（この器は入力の指紋で引くので、
        // 食違った結果に保存済みの印を付けてはだめ）。
        if (!Unchanged((System.Text.Json.Nodes.JsonObject)inputs["old"]!) || !Unchanged((System.Text.Json.Nodes.JsonObject)inputs["new"]!))
        {
            // Removing the folder keeps a result produced from changed content from ever being
            // found under the fingerprint taken beforehand.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
            throw new System.IO.IOException("比べている間に入力が変わりました（結果は保存していません）。もう一度比べてください");
        }

        System.Text.Json.Nodes.JsonObject? counts = null;
        var summaryPath = Path.Combine(folder, "summary.json");
        try
        {
            // A summary that cannot be read leaves counts null, and a JSON parse error is
            // swallowed below, so the entry is still saved without counts.
            if (SmallFile.CanRead(summaryPath, 16777216))
                counts = System.Text.Json.Nodes.JsonNode.Parse(SmallFile.ReadText(summaryPath, 16777216)) as System.Text.Json.Nodes.JsonObject;
            // 要約の old/new が値だけなら、入力の spec に置き換えて書き直す
            if (counts is not null)
            {
                var redone = false;
                foreach (var side in new[] { "old", "new" })
                {
                    // Only a bare value is replaced with the input's spec string, for example a
                    // plain name becomes the full path or container spec. Sides that are already
                    // objects are left alone.
                    if (counts[side] is not System.Text.Json.Nodes.JsonValue) continue;
                    var spec = inputs[side]?["spec"];
                    if (spec is null) continue;
                    counts[side] = spec.DeepClone();
                    redone = true;
                }
                // The summary is rewritten only when at least one side changed.
                if (redone) SmallFile.WriteText(summaryPath, counts.ToJsonString() + "\n", 16777216);
            }
        }
        catch (System.Text.Json.JsonException) { }

        // resultFile is null when the comparison wrote no result file. summaryLines splits the
        // captured text on '\n', drops empty lines and trims a trailing '\r', so CRLF output
        // yields the same lines.
        var meta = new System.Text.Json.Nodes.JsonObject
        {
            ["uvc"] = "1",
            ["compareId"] = id,
            ["createdAt"] = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["uvcVersion"] = UvcCli.Version,
            ["mode"] = mode,
            ["exit"] = exit,
            ["inputs"] = inputs,
            ["conditions"] = conditions,
            ["resultFile"] = File.Exists(Path.Combine(folder, resultName)) ? resultName : null,
            ["counts"] = counts,
            ["summaryLines"] = Strings(capture.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r'))),
        };
        // meta.json is written after every other file. TryLoad treats a folder without it as not
        // saved, so a crash before this point never produces a usable entry.
        File.WriteAllText(metaPath, meta.ToJsonString(Indented), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        // keep protects the entry just written, even when it alone pushes the total over the
        // limit.
        Cleanup(env.DataFolder, keep: id);
        return new CompareEntry(id, folder, meta, Reused: false, Stale: false);
    }

    /// <summary>
    /// 記録の入力の指紋があるファイルが、今もその指紋か。どちらとも言えないときは変わったとする方に倒す
    /// </summary>
    private static bool Unchanged(System.Text.Json.Nodes.JsonObject saved)
    {
        // Any doubt counts as changed: an unresolvable path, a missing file or an unreadable
        // container all return false.
        try
        {
            var real = saved["realPath"]!.GetValue<string>();
            // If the stored real path no longer resolves to itself, for example because a link now
            // stands there, the input counts as changed.
            if (!string.Equals(UvgSandbox.RealPath(real), real, StringComparison.Ordinal)) return false;
            // The fingerprint is retaken from the real path, so spec and path may differ from the
            // saved ones. That is why only the four content-related fields are compared; a missing
            // uwvzHeader on both sides compares equal.
            var now = Fingerprint(real, saved["entry"]?.GetValue<string>(), saved.ContainsKey("uwvzHeader"));
            return new[] { "realPath", "bytes", "modifiedUtc", "uwvzHeader" }
                .All(name => System.Text.Json.Nodes.JsonNode.DeepEquals(now[name], saved[name]));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // ---------------------------------------------------------------- 読み出し

    public static CompareEntry? Load(string dataFolder, string id)
    {
        var e = LoadSaved(dataFolder, id);
        // Unlike LoadSaved and the reuse path in Run, this touches the input files to set Stale.
        return e is null ? null : e with { Stale = IsStale(e) };
    }

    /// <summary>保存した比較を ID で読む（入力が変わったかは見ない）</summary>
    public static CompareEntry? LoadSaved(string dataFolder, string id)
    {
        // Rejecting non-ID strings keeps values like "../x" from being joined into a path.
        if (!IsId(id)) return null;
        var folder = Path.Combine(Root(dataFolder), id);
        return TryLoad(folder, id);
    }

    /// <summary>保存した比較の入力の実体のパス</summary>
    public static IReadOnlyList<string> RealInputPaths(CompareEntry entry)
    {
        var list = new List<string>();
        foreach (var side in new[] { "old", "new" })
        {
            // Sides whose realPath is missing, not a string or empty are skipped, so the list can
            // hold zero, one or two paths.
            if ((entry.Meta["inputs"]?[side]?["realPath"] as System.Text.Json.Nodes.JsonValue)?.TryGetValue<string>(out var p) == true && p.Length > 0)
                list.Add(p);
        }
        return list;
    }

    /// <summary>保存したときの入力と、今のファイルが食違うか</summary>
    public static bool IsStale(CompareEntry entry)
    {
        // Metadata without an inputs object is reported as stale.
        if (entry.Meta["inputs"] is not System.Text.Json.Nodes.JsonObject inputs) return true;
        var changed = false;
        foreach (var side in new[] { "old", "new" })
        {
            var saved = inputs[side] as System.Text.Json.Nodes.JsonObject;
            // 指さし先も比べる: リンクが指す物が変わってもサイズと改時が同じことがある
            System.Text.Json.Nodes.JsonObject? now = null;
            try
            {
                // A new fingerprint is taken from the originally given path only while that path
                // still resolves to the saved real path. Otherwise now stays null and the side
                // counts as changed.
                if (saved?["path"] is System.Text.Json.Nodes.JsonValue pv && pv.TryGetValue<string>(out var pathGiven)
                    && saved["realPath"] is System.Text.Json.Nodes.JsonValue rv && rv.TryGetValue<string>(out var savedReal)
                    && string.Equals(UvgSandbox.RealPath(Path.GetFullPath(pathGiven)), savedReal, StringComparison.Ordinal))
                    now = Fingerprint(pathGiven, saved["entry"] is System.Text.Json.Nodes.JsonValue ev && ev.TryGetValue<string>(out var e) ? e : null);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException)
            {
                // なくなった・たどれなくなった: 食違いとして表す
            }
            // The whole fingerprint is compared here, spec and path included, which is stricter
            // than Unchanged. The |= makes both sides always be checked.
            changed |= now is null || !System.Text.Json.Nodes.JsonNode.DeepEquals(now, saved);
        }
        return changed;
    }

    /// <summary>
    /// Returns null for a missing, unreadable or malformed meta.json, or one lacking inputs or
    /// conditions objects, so callers treat the folder as not saved.
    /// </summary>
    private static CompareEntry? TryLoad(string folder, string id)
    {
        try
        {
            var metaPath = Path.Combine(folder, "meta.json");
            if (!SmallFile.CanRead(metaPath, 16777216)) return null;
            if (System.Text.Json.Nodes.JsonNode.Parse(SmallFile.ReadText(metaPath, 16777216)) is not System.Text.Json.Nodes.JsonObject meta) return null;
            if (meta["inputs"] is not System.Text.Json.Nodes.JsonObject || meta["conditions"] is not System.Text.Json.Nodes.JsonObject) return null;
            return new CompareEntry(id, folder, meta, Reused: false, Stale: false);
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// 入力の指紋（場所・大きさ・更新時刻。.uwvz の入れ物なら中の名前と先頭のハッシュも）
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Fingerprint(string spec)
    {
        var u = UwvzInputs.Split(spec);
        // When Split recognises a container spec, its first part is the file and its second the
        // entry. Otherwise the whole spec is the path with no entry.
        return Fingerprint(u?.File ?? spec, u?.Entry, u is not null);
    }

    /// <summary>
    /// Without the original spec, a path counts as a container when an entry is given or when it
    /// ends in ".uwvz", ignoring case.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Fingerprint(string pathGiven, string? entry)
        => Fingerprint(pathGiven, entry, isUwvz: entry is not null || pathGiven.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase));

    private static System.Text.Json.Nodes.JsonObject Fingerprint(string pathGiven, string? entry, bool isUwvz)
    {
        // Throws when the real location cannot be resolved or no file exists there, so callers see
        // an error rather than a partial fingerprint.
        var full = Path.GetFullPath(pathGiven);
        // リンクでも指す先の実体を記録する
        var real = UvgSandbox.RealPath(full) ?? throw new IOException("ファイルの実際の場所をたどれません: " + pathGiven);
        var fi = new FileInfo(real);
        if (!fi.Exists)
            throw new FileNotFoundException("ファイルが見つかりません", pathGiven);
        // modifiedUtc uses the round-trip "O" format, so equal timestamps always produce equal
        // strings in the comparisons above.
        var n = new System.Text.Json.Nodes.JsonObject
        {
            ["spec"] = isUwvz ? UwvzInputs.Join(full, entry) : full,
            ["path"] = full,
            ["realPath"] = real,
            ["bytes"] = fi.Length,
            ["modifiedUtc"] = fi.LastWriteTimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        };
        if (isUwvz)
        {
            n["entry"] = entry;
            // 先頭の最大 64 KiB のハッシュ
            using var fs = new FileStream(real, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The buffer is the smaller of 64 KiB and the file length. A 10-byte file gives a
            // 10-byte buffer, and an empty file hashes empty input.
            var head = new byte[(int)Math.Min(65536L, fs.Length)];
            fs.ReadExactly(head);
            // Only the first 16 hex characters (8 bytes) of the SHA-256 are kept.
            n["uwvzHeader"] = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(head))[..16];
        }
        return n;
    }

    private static string IdOf(string mode, System.Text.Json.Nodes.JsonObject inputs, System.Text.Json.Nodes.JsonObject conditions)
    {
        // The fixed tag, version, mode and both JSON objects are joined with newlines before
        // hashing, so each contributes to the ID.
        var basis = string.Join('\n',
            "uvc-compare-1", UvcCli.Version, mode,
            inputs.ToJsonString(), conditions.ToJsonString());
        // Keeps the first 12 lowercase hex characters, the form IsId accepts.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(basis)))[..12];
    }

    private static System.Text.Json.Nodes.JsonArray Strings(IEnumerable<string> values)
    {
        var a = new System.Text.Json.Nodes.JsonArray();
        foreach (var v in values) a.Add(v);
        return a;
    }

    /// <summary>
    /// Each listed name is dropped together with the argument after it. For example, ["-o",
    /// "out.csv", "a", "b"] becomes ["a", "b"].
    /// </summary>
    private static string[] Strip(string[] args, params string[] names)
    {
        var list = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (names.Contains(args[i]))
            {
                // 名前の後の値も落とす
                i++;
                continue;
            }
            list.Add(args[i]);
        }
        return list.ToArray();
    }

    private static readonly System.Text.Json.JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // ----------------------------------------------------------------
    // 上限
    // ----------------------------------------------------------------

    private sealed record Saved(string Id, string Folder, DateTime CreatedUtc, long Bytes, System.Text.Json.Nodes.JsonObject Meta);

    /// <summary>
    /// Only folders named like an ID with a parseable meta.json are counted. Anything else is
    /// ignored here and so is never listed, cleared or trimmed.
    /// </summary>
    private static List<Saved> All(string dataFolder)
    {
        var list = new List<Saved>();
        var root = Root(dataFolder);
        if (!Directory.Exists(root)) return list;
        foreach (var folder in Directory.EnumerateDirectories(root))
        {
            var id = Path.GetFileName(folder);
            if (!IsId(id)) continue;
            try
            {
                var metaPath = Path.Combine(folder, "meta.json");
                if (!SmallFile.CanRead(metaPath, 16777216)) continue;
                if (System.Text.Json.Nodes.JsonNode.Parse(SmallFile.ReadText(metaPath, 16777216)) is not System.Text.Json.Nodes.JsonObject meta) continue;
                // When createdAt is missing or unparsable, meta.json's last write time stands in
                // for the creation time.
                var created = DateTime.TryParse(meta["createdAt"]?.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsedCreated)
                    ? parsedCreated.ToUniversalTime() : File.GetLastWriteTimeUtc(metaPath);
                // The size covers every file in the folder, meta and summary included.
                var bytes = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                list.Add(new Saved(id, folder, created, bytes, meta));
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException or InvalidOperationException)
            {
                // 残骸は数えない
            }
        }
        // Oldest first; Cleanup depends on this order to remove the oldest entries before newer
        // ones.
        return list.OrderBy(static s => s.CreatedUtc).ToList();
    }

    /// <summary>
    /// A positive CompareCacheLimitGiB is converted to bytes, for example 1.5 becomes 1610612736.
    /// Zero, negative, missing or unreadable values fall back to the default.
    /// </summary>
    public static long LimitBytes(string dataFolder)
    {
        try
        {
            var path = Path.Combine(dataFolder, "settings.json");
            if (SmallFile.CanRead(path, 16777216) &&
                System.Text.Json.Nodes.JsonNode.Parse(SmallFile.ReadText(path, 16777216)) is System.Text.Json.Nodes.JsonObject o &&
                o["CompareCacheLimitGiB"] is System.Text.Json.Nodes.JsonValue gv && gv.TryGetValue<double>(out var gib) && gib > 0)
                return (long)(gib * 1024L * 1024 * 1024);
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
        return DefaultLimitBytes;
    }

    /// <summary>
    /// nowUtc and limitBytes override the clock and the limit; by default the current UTC time and
    /// LimitBytes are used.
    /// </summary>
    public static int Cleanup(string dataFolder, string? keep = null, DateTime? nowUtc = null, long? limitBytes = null)
    {
        var all = All(dataFolder);
        var now = nowUtc ?? DateTime.UtcNow;
        var limit = limitBytes ?? LimitBytes(dataFolder);
        var total = all.Sum(s => s.Bytes);
        int removed = 0;
        foreach (var s in all)
        {
            if (s.Id == keep) continue;
            // An entry survives only if it is at most MaxAgeDays old and the running total is
            // within the limit. For example, with a 10 GiB limit and three fresh 4 GiB entries
            // totalling 12 GiB, the oldest is removed, the total drops to 8 GiB and the other two
            // stay.
            if ((now - s.CreatedUtc).TotalDays <= MaxAgeDays && total <= limit) continue;
            try
            {
                Directory.Delete(s.Folder, recursive: true);
                // The total shrinks only after a successful delete. If a delete fails, the total
                // stays over the limit and the next-oldest entry is removed instead.
                total -= s.Bytes;
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    // ----------------------------------------------------------------
    // uvc cache
    // ----------------------------------------------------------------

    public static int Command(string[] args, string dataFolder, TextWriter stdout, TextWriter stderr)
    {
        // No subcommand means list. An unknown one prints usage and returns 2.
        switch (args.FirstOrDefault())
        {
            case null:
            case "list":
            {
                var all = All(dataFolder);
                // Sizes are shown in MB of 1024×1024 bytes and the limit in GiB, each with one
                // decimal place.
                stdout.WriteLine($"保存した比較: {all.Count} 件・合計 {all.Sum(s => s.Bytes) / (1024.0 * 1024):N1} MB（置き場 {Root(dataFolder)}・上限 {LimitBytes(dataFolder) / (1024.0 * 1024 * 1024):N1} GiB・{MaxAgeDays} 日で消える）");
                // Newest first, tab-separated: ID, local creation time, mode, size, then the old
                // and new specs.
                foreach (var s in all.OrderByDescending(s => s.CreatedUtc))
                    stdout.WriteLine($"{s.Id}\t{s.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}\t{s.Meta["mode"]?.GetValue<string>()}\t{s.Bytes / (1024.0 * 1024):N1} MB\t{s.Meta["inputs"]?["old"]?["spec"]?.GetValue<string>()} → {s.Meta["inputs"]?["new"]?["spec"]?.GetValue<string>()}");
                return 0;
            }

            case "clear":
            {
                int n = 0;
                foreach (var s in All(dataFolder))
                {
                    // A folder that cannot be deleted is reported on stderr and skipped. The
                    // command still returns 0 with the count of folders actually removed.
                    try { Directory.Delete(s.Folder, recursive: true); n++; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { stderr.WriteLine($"uvc: 消せませんでした: {s.Folder}（{ex.Message}）"); }
                }
                stdout.WriteLine($"保存した比較を {n} 件消しました");
                return 0;
            }

            default:
                stderr.WriteLine("uvc: 使い方: uvc cache [list|clear]");
                return 2;
        }
    }

    // ----------------------------------------------------------------
    // -keep（結果を残す比べ方）
    // ----------------------------------------------------------------

    /// <summary>
    /// uvd と同じ要約を出したうえで結果を残す。出力先の指定があれば結果をそこへも写す。
    /// </summary>
    internal static int KeepFromCli(string[] uvdArgs, UvcCli.Own own, UvcEnvironment env, TextWriter stdout)
    {
        // The arguments are parsed here because Run strips -o, and the caller's output path is
        // still needed below.
        var cli = Uvd.Cli.CliArgs.Parse(uvdArgs);

        var entry = Run(uvdArgs, own, env);

        // 要約は uvd と同じ
        var lines = entry.Meta["summaryLines"] as System.Text.Json.Nodes.JsonArray ?? new System.Text.Json.Nodes.JsonArray();
        foreach (var l in lines) stdout.WriteLine(l!.GetValue<string>());

        var outPath = cli.OutPath;
        // The result is copied only when an output path other than "-" was given and the entry has
        // a result file. Commit is called only after the copy completes.
        if (outPath is not null and not "-" && entry.ResultFile is { } r)
            using (var dest = UwDiff.Core.OutputGuard.SafeFile.Create(outPath, 1048576))
            {
                using (var src = File.OpenRead(r))
                    src.CopyTo(dest);
                dest.Commit();
            }

        stdout.WriteLine($"比較 ID: {entry.Id}（{(entry.Reused ? "保存済みの結果を使いました" : "保存しました")}・{entry.Folder}）");
        // Returns the entry's Exit, whether the result was freshly computed or reused.
        return entry.Exit;
    }
}
