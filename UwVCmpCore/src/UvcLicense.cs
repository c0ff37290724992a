/*
 * Manages the license records that decide whether the tool's paid comparison features are
 * unlocked. It activates, re-checks and removes keys through a Polar client and writes each result
 * as a sealed record in a JSON array under the settings folder. It also works out the trial start
 * from the settings file and a marker folder. The public async operations all run through one
 * in-process queue (Serial), and every rewrite of the record file takes a file lock. Current,
 * StatusLine, StatusLabel and EntryRows re-read the records on each call to build the license
 * state, the status text and the table rows. CommandAsync maps the license subcommand's verbs onto
 * these operations.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using UwView.Core;
using UwView.Pro.Core;

namespace UwVCmp.Core;

/// <summary>UwVCmp のライセンス。記録は %APPDATA%\UwVCmp\licenses.json に置き、
/// 記録を書き換える操作は一つずつ順に行います。試用の初回日時は UwDiff と共通の印の置き場所も読みます。</summary>
public static class UvcLicense
{
    /// <summary>
    /// Folder names under the roaming application-data folder: the first holds licenses.json,
    /// settings.json and the check stamp; the second is the default marker folder used when
    /// counting the trial.
    /// </summary>
    public const string SettingsFolderName = "UwVCmp";
    public const string MarkerFolderName = "UwDiff";
    /// <summary>
    /// When this environment variable is set and not empty, SettingsFolder moves there, the marker
    /// folder becomes its "marker" subfolder and FirstRun stops counting the trial.
    /// </summary>
    public const string LicenseDirEnv = "UVC_LICENSE_DIR";

    /// <summary>
    /// Activation id written on test-key records; Entries keeps such records only when IsTestKey
    /// accepts their key.
    /// </summary>
    internal const string TestActivationId = "uvc-test";

    /// <summary>
    /// One shared options instance for every write, so licenses.json is always written indented.
    /// </summary>
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    /// <summary>
    /// Admits one public operation at a time, but only within this process; writes from other
    /// processes are ordered by the file lock taken in Rewrite, ReplaceIfPresent and WriteOnly.
    /// </summary>
    static readonly SemaphoreSlim Ops = new(1, 1);

    /// <summary>
    /// Runs before any static member of the class is first used, so the trial-key product, the seal
    /// scope and the folder callback are set before any record is sealed or read. The callback
    /// reads both folder properties on each call, so a later override or environment change still
    /// applies.
    /// </summary>
    static UvcLicense()
    {
        FixedTrialKey.Product = FixedTrialProduct.Uvc;
        LicenseSeal.Scope = "uvc";
        FixedTrialKey.SeenFolders = () => [SettingsFolder, MarkerFolder];
    }

    /// <summary>
    /// Exit code meaning the license service could not be told about a removal; DeactivateAsync
    /// returns the same value, 3.
    /// </summary>
    public const int PolarUnreachable = 3;
    public const string WrongProductStatus = "wrong_product";

    public static IReadOnlyList<string> BenefitIds => UvcPolarConfig.BenefitIds;

    /// <summary>置き場所の差し替え（テスト専用）。差し替えているあいだは共通の印の置き場所にも
    /// 触らないので、試用の記録も差し替えた場所だけが読みます。null に戻すと通常の場所。</summary>
    internal static string? SettingsFolderOverride { get; set; }

    /// <summary>
    /// Treats an unset or empty variable as no redirect; a relative path is resolved against the
    /// current directory by Path.GetFullPath.
    /// </summary>
    static string? EnvFolder
    {
        get
        {
            string? raw = Environment.GetEnvironmentVariable(LicenseDirEnv);
            return string.IsNullOrEmpty(raw) ? null : Path.GetFullPath(raw);
        }
    }

    /// <summary>UVC_LICENSE_DIR で置き場所を差し替えているか。差し替え中は試用を数えません（FirstRun）。</summary>
    public static bool RedirectedByEnv => SettingsFolderOverride == null && EnvFolder != null;

    /// <summary>ライセンスのホームを使えない問題。null は問題なし。</summary>
    public static string? HomeProblem() => AppDataLocation.Problem();

    /// <summary>ライセンス記録の置き場所（差し替えていればそちら）。</summary>
    public static string SettingsFolder =>
        SettingsFolderOverride ?? EnvFolder ?? AppDataLocation.Folder(SettingsFolderName, Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// Follows the same redirect as SettingsFolder, so an overridden or environment-chosen folder
    /// never reads or writes the shared default marker folder.
    /// </summary>
    static string MarkerFolder
    {
        get
        {
            string? folder = SettingsFolderOverride ?? EnvFolder;
            return folder == null
                ? AppDataLocation.Folder(MarkerFolderName, Environment.SpecialFolder.ApplicationData)
                : Path.Combine(folder, "marker");
        }
    }

    /// <summary>社内試験用のキーが使えるか。このビルドでは使えません。</summary>
    public static bool TestKeyEnabled => false;

    /// <summary>
    /// With this returning false, every "uvc-test" record is dropped by Entries, and the "activate"
    /// branch for test keys in CommandAsync is never taken.
    /// </summary>
    static bool IsTestKey(string key) => false;

    public static bool SharedTestKeyPresent() => false;

    /// <summary>
    /// Reads the records fresh on every call; nothing is cached. Every status and decision method
    /// therefore sees the file as it is at that moment.
    /// </summary>
    static List<LicenseEntryData> Entries() =>
    [
        .. LicenseFiles.Read(SettingsFolder).Entries
            .Where(e => e.ActivationId != TestActivationId || IsTestKey(e.Key)),
    ];

    static bool HasTestEntry() => Entries().Any(e => e.ActivationId == TestActivationId);

    public static bool HasFixedTrialEntry() => Entries().Any(e => e.ActivationId == "fixed-trial");

    static string LicensesPath => Path.Combine(SettingsFolder, "licenses.json");

    /// <summary>
    /// Builds one record. The key is stored protected, and the seal signs the key, tier, status,
    /// expiry and last-check ticks, but not the activation id. An expiry of 0 means the record has
    /// no end date.
    /// </summary>
    static JsonObject Node(string key, string activationId, LicenseTier tier, string status, long expiresUtcTicks, long lastValidatedUtcTicks) =>
        new()
        {
            ["Key"] = LicenseSeal.Protect(key),
            ["ActivationId"] = activationId,
            ["Tier"] = (int)tier,
            ["LastStatus"] = status,
            ["ExpiresUtcTicks"] = expiresUtcTicks,
            ["LastValidatedUtcTicks"] = lastValidatedUtcTicks,
            ["Seal"] = LicenseSeal.Sign(key, tier, status, expiresUtcTicks, lastValidatedUtcTicks),
        };

    /// <summary>記録の読みと書きをファイル錠の下でまとめて行う。drop が真を返す記録を外し、
    /// add があれば足す。外した件数を返します。</summary>
    static int Rewrite(Func<string, string, bool> drop, JsonObject? add = null) =>
        LicenseFileStore.Locked(SettingsFolder, () => RewriteCore(drop, add));

    /// <summary>
    /// Reads the existing file (up to 16 MiB), sorts every item into removed or kept, and writes
    /// the file back only when something was removed or added. A missing file counts as empty. A
    /// parse failure throws JsonException, which the callers catch. Example: drop matches 1 of 3
    /// items and add is null, so 2 items are written and 1 is returned.
    /// </summary>
    static int RewriteCore(Func<string, string, bool> drop, JsonObject? add)
    {
        JsonArray kept = [];
        int removedCount = 0;
        string? existing = SmallFile.ReadForUpdate(LicensesPath, 16 * 1024 * 1024);
        // A root that parses but is not an array is treated like an empty file: nothing is kept,
        // and any added record replaces it.
        if (existing != null &&
            JsonNode.Parse(existing) is JsonArray rootItems)
        {
            // Iterates over a copy, because the loop removes items from rootItems as it goes.
            foreach (JsonNode? item in rootItems.ToList())
            {
                // A JsonNode can belong to only one parent, and adding it to kept while it is
                // still in rootItems would throw; it is detached first.
                rootItems.Remove(item);
                // An item without a readable protected key, or whose key cannot be unprotected, is
                // matched by drop with an empty key.
                string key = item is JsonObject o && o["Key"] is JsonValue v && v.TryGetValue<string>(out string? protectedKey)
                    ? LicenseSeal.Unprotect(protectedKey) ?? ""
                    : "";
                // A missing or non-string ActivationId reaches drop as null, so a predicate
                // comparing ids never matches it.
                string? id = item is JsonObject i && i["ActivationId"] is JsonValue w && w.TryGetValue<string>(out string? text) ? text : null;
                if (drop(key, id)) removedCount++;
                else kept.Add(item);
            }
        }
        // Nothing changed, so the file is not rewritten and its modification time stays the same.
        if (add == null && removedCount == 0) return 0;
        if (add != null) kept.Add(add);
        // Creates the folder so that the first write on a new machine succeeds.
        Directory.CreateDirectory(SettingsFolder);
        LicenseFileStore.AtomicWrite(LicensesPath, kept.ToJsonString(Indented));
        return removedCount;
    }

    /// <summary>
    /// Keeps at most one fixed-trial record: any earlier one is dropped and replaced by the new
    /// one. The last-check ticks stay 0 because no online check is involved.
    /// </summary>
    static void SaveFixedTrialEntry(string key, long expiresUtcTicks)
    {
        // Stores the key trimmed and upper-cased, so entering the same key in a different case
        // replaces the record instead of adding another one.
        key = key.Trim().ToUpperInvariant();
        try
        {
            Rewrite(
                (_, id) => id == "fixed-trial",
                Node(key, "fixed-trial", LicenseTier.Trial, "granted", expiresUtcTicks, 0));
        }
        catch (JsonException)
        {
            // When licenses.json cannot be parsed, it is overwritten by an array holding only this
            // record, and any other records in the file are not kept.
            WriteOnly(Node(key, "fixed-trial", LicenseTier.Trial, "granted", expiresUtcTicks, 0));
        }
    }

    static void SaveTestEntry(string key)
    {
        key = key.Trim().ToUpperInvariant();
        try
        {
            Rewrite((_, id) => id == TestActivationId, Node(key, TestActivationId, LicenseTier.Pro, "granted", 0, 0));
        }
        catch (JsonException)
        {
            WriteOnly(Node(key, TestActivationId, LicenseTier.Pro, "granted", 0, 0));
        }
    }

    /// <summary>
    /// The caller trims the key first. Dropping by key alone, whatever the activation id, means
    /// that activating the same key twice leaves the newer activation's record only.
    /// </summary>
    static void SavePolarEntry(string key, string activationId, LicenseTier tier, string status,
                               long expiresUtcTicks, long lastValidatedUtcTicks)
    {
        // 同じキーは 1 件に（activate が 2 回通っても増やさない）— 車列の中で読んでから直す
        JsonObject node = Node(key, activationId, tier, status, expiresUtcTicks, lastValidatedUtcTicks);
        try
        {
            // The read, the drop of the old record and the write of the new one all happen under
            // one hold of the file lock, so two processes activating the same key end with one
            // record.
            Rewrite((k, _) => k == key, node);
        }
        catch (JsonException)
        {
            WriteOnly(node);
        }
    }

    /// <summary>同じキー・同じ登録の記録があるときだけ、窓口の答えで置き換えます。
    /// 返りは“いま保存できた”か。読めない JSON のときは false。</summary>
    static bool ReplaceIfPresent(string key, string activationId, LicenseTier tier, string status,
                                 long expiresUtcTicks, long lastValidatedUtcTicks)
    {
        // Checking first means a record removed meanwhile, for example by a deactivate in another
        // process, is not brought back by a late check result.
        JsonObject node = Node(key, activationId, tier, status, expiresUtcTicks, lastValidatedUtcTicks);
        try
        {
            // The existence check and the rewrite run under one hold of the file lock, calling
            // RewriteCore directly. The result is true only when a matching record was found and
            // replaced.
            return LicenseFileStore.Locked(
                SettingsFolder,
                () => Entries().Any(x => x.Key == key && x.ActivationId == activationId)
                    && RewriteCore((k, id) => k == key && id == activationId, node) > 0);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Rewrite が使えないとき（壊れた JSON）: 記録をこの一件だけで書き直す。</summary>
    static void WriteOnly(JsonObject node)
    {
        Directory.CreateDirectory(SettingsFolder);
        LicenseFileStore.Locked(
            SettingsFolder,
            () =>
            {
                LicenseFileStore.AtomicWrite(LicensesPath, new JsonArray(node).ToJsonString(Indented));
                return 0;
            });
    }

    /// <summary>
    /// Records that never go to the license service: the test key and the fixed trial key. Every
    /// other activation id is treated as a Polar activation.
    /// </summary>
    static bool IsLocal(string activationId) =>
        activationId == TestActivationId || activationId == "fixed-trial";

    /// <summary>Polar のキーが一つでも登録されているか（キーを入れたのにまだ確かめていない、を見せる）</summary>
    public static bool HasPolarEntry() => Entries().Any(e => !IsLocal(e.ActivationId));

    /// <summary>
    /// Passes the records, the trial start and the time to LicenseDecision.Compute. With no records
    /// at all, its result is returned as it is; otherwise whether viewing is allowed decides both
    /// Available and ProUnlocked.
    /// </summary>
    public static LicenseInfo Current(DateTimeOffset? now = null)
    {
        if (SharedTestKeyPresent())
            return new LicenseInfo(ProLicenseState.Available, true);
        List<LicenseEntryData> entries = Entries();
        DateTimeOffset when = now ?? DateTimeOffset.UtcNow;
        (LicenseInfo info, LicenseFeatures features) = LicenseDecision.Compute(entries, FirstRun(), when);
        // Example: with no records but a trial start two days ago, the state chosen by Compute,
        // such as a running trial, is kept.
        if (entries.Count <= 0) return info;
        // With records present, the decision's CanView wins: if it is true, the state becomes
        // Available even when the decided state was something else.
        return new LicenseInfo(features.CanView ? ProLicenseState.Available : info.State, features.CanView);
    }

    public static bool IsUnlocked() => Current().ProUnlocked;

    /// <summary>ここから買えるか — 使える試験用キーか、有効な購入のキー（試用でないもの）があれば買えません</summary>
    public static bool CanBuy()
    {
        if (SharedTestKeyPresent()) return false;
        // An unlocked test-key record also counts as a purchase here.
        if (HasTestEntry() && IsUnlocked()) return false;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Trial-tier keys and keys whose product is unknown (Unset tier, for example
        // "wrong_product" records) do not block a purchase; only an unlocked paid key does.
        return !Entries().Any(e => !IsLocal(e.ActivationId)
            && e.Tier != LicenseTier.Unset && e.Tier != LicenseTier.Trial
            && e.Evaluate(now).ProUnlocked);
    }

    /// <summary>試用の初回日時。設定（settings.json の License\FirstRunUtcTicks と FirstRunSeal）と、
    /// UwDiff と共通の印の置き場所から決めます。決められないとき、置き場所を差し替えているときは 0。</summary>
    public static long FirstRun()
    {
        // Under the environment redirect the trial is never counted, whatever the settings file
        // holds.
        if (RedirectedByEnv) return 0;
        long settingsTicks = 0;
        string? settingsSeal = null;
        try
        {
            string settingsFile = Path.Combine(SettingsFolder, "settings.json");
            // Any IO, access or JSON failure leaves the ticks at 0 and the seal at null, and
            // TrialStart.Resolve still gets to consult the marker folder.
            if (SmallFile.CanRead(settingsFile, 16 * 1024 * 1024) &&
                JsonNode.Parse(SmallFile.ReadText(settingsFile, 16 * 1024 * 1024)) is JsonObject document &&
                document["License"] is JsonObject license)
            {
                if (license["FirstRunUtcTicks"] is JsonValue ticksNode &&
                    ticksNode.TryGetValue(out long t)) settingsTicks = t;
                settingsSeal = license["FirstRunSeal"] is JsonValue s &&
                               s.TryGetValue(out string? v)
                    ? v
                    : null;
            }
        }
        catch (Exception x) when (x is IOException or JsonException or UnauthorizedAccessException) { }
        // TrialStart.Resolve reports an undeterminable start as -1; that is turned into 0, the
        // value every caller reads as no trial started.
        long resolved = TrialStart.Resolve(settingsTicks, settingsSeal, MarkerFolder);
        if (resolved != -1) return resolved;
        return 0;
    }

    /// <summary>
    /// Returns null when no trial start is known. Otherwise it counts whole days, rounded up, to
    /// the start plus 7 days, never below 0. Example: the trial started 5.5 days ago, so 1.5 days
    /// remain and the result is 2. Eight days after the start, the result is 0.
    /// </summary>
    public static int? TrialDaysLeft(DateTimeOffset? now = null)
    {
        long first = FirstRun();
        if (first <= 0) return null;
        DateTimeOffset end = new DateTimeOffset(first, TimeSpan.Zero).AddDays(7);
        return (int)Math.Max(0, Math.Ceiling((end - (now ?? DateTimeOffset.UtcNow)).TotalDays));
    }

    /// <summary>ライセンスが無くて uvc の操作をできなかったときの一文</summary>
    public static string Needed(string what) => Needed(what, what);

    /// <summary>言語で変わる行先は en を渡す</summary>
    public static string Needed(string what, string whatEn) =>
        LicenseText.T(
            $"{what}には UwVCmp のライセンス（試用を含む）が要ります。{TrialGuide}（状態は uvc license status）。ライセンスが無くても、平文のファイルどうし・フォルダどうしの比較は uvd と同じに動きます",
            $"{whatEn} needs a UwVCmp license (a trial counts). {TrialGuide} (see uvc license status). Without a license, comparing plain files or folders works the same as uvd.");

    public static string PendingProductIds =>
        LicenseText.T(
            "UwVCmp の商品 ID の設定待ちのため、購入したキー（Polar）はまだ登録できません（オーナーが Polar で商品を作ってから入ります）",
            "Purchased keys (Polar) cannot be activated yet: UwVCmp's product IDs are not set up.");

    public static string TrialGuide =>
        LicenseText.T(
            $"購入ページ {UvcPolarConfig.CheckoutUrl} （7 日試用も選べます）で取ったキーを、UwVCmp の設定の「ライセンス」か uvc license activate <キー> で登録してください",
            $"Get a key from the purchase page {UvcPolarConfig.CheckoutUrl} (a 7-day trial is also available) and activate it under License in UwVCmp Settings or with uvc license activate <key>");

    internal static Func<PolarLicenseClient>? ClientFactory { get; set; }

    /// <summary>
    /// Tests can supply the client through ClientFactory; otherwise a new client is built on every
    /// call and is not reused between operations.
    /// </summary>
    static PolarLicenseClient Client() =>
        ClientFactory?.Invoke() ?? new PolarLicenseClient("YOUR_POLAR_ORGANIZATION_ID", null, UvcPolarConfig.BaseUrl);

    /// <summary>端末名。Polar の台数制限で、人が登録を選ぶときの手がかりになります</summary>
    static string DeviceLabel => $"UwVCmp / {Environment.MachineName} / {Environment.OSVersion.Platform}";

    /// <summary>公開の操作はここで一つずつ順に走らせる。本体から入口を呼ばない（錠は取り直せない）</summary>
    static async Task<T> Serial<T>(Func<Task<T>> op)
    {
        // Continuations do not capture a synchronization context. This matters because Command and
        // RevalidateIfDue block synchronously on these tasks.
        await Ops.WaitAsync().ConfigureAwait(false);
        try
        {
            return await op().ConfigureAwait(false);
        }
        finally
        {
            Ops.Release();
        }
    }

    /// <summary>Polar にキーを登録して、この PC の記録に書く。終了コードは
    /// 0 = 使える、2 = 登録できない</summary>
    public static Task<(int Code, string Text)> ActivatePolarAsync(string key, CancellationToken ct = default) => Serial(async () =>
    {
        // Only outer whitespace is removed. The case is kept because the key is sent to the
        // service as entered.
        key = key.Trim();
        if (key.Length == 0) return (2, LicenseText.T("ライセンスキーを入れてください", "Please enter a key"));
        // Fixed trial keys are turned away before any network call; RejectMessage explains why
        // when it can, and a general message is used otherwise.
        if (FixedTrialKey.LooksLike(key))
            return (2, FixedTrialKey.RejectMessage(key, FixedTrialProduct.Uvc, DateTimeOffset.UtcNow) ?? LicenseText.T("この試用キーは Polar には登録できません（uvc license activate で登録してください）", "This trial key cannot be activated with Polar (use uvc license activate)"));
        if (!UvcPolarConfig.AcceptsPolarKeys)
            return (2, PendingProductIds);
        if (!UvcPolarConfig.IsConfigured)
            return (2, LicenseText.T("organization_id が未設定です", "organization_id is not set"));
        if (UvcPolarConfig.PrefixMismatch(key))
            return (2, LicenseText.T("このキーは UwVCmp のキーではありません（ほかの製品のキーか、打ち間違いです）", "This is not a UwVCmp key (it is for another product, or mistyped)"));
        // 記録に書けないときは、通信の前に止める
        try { LicenseFileStore.CheckWritable(SettingsFolder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return (2, CannotWriteRecord(ex)); }
        // The checks up to here are local and are ordered from cheapest to costliest, so a bad
        // input never reaches the service or takes up a device slot.
        PolarLicenseClient client = Client();
        PolarActivateResult activate = await client.ActivateAsync(key, DeviceLabel, ct).ConfigureAwait(false);
        // A success without an activation id is also treated as a failure, because the later
        // validate, deactivate and save all need that id.
        if (!activate.Ok || string.IsNullOrEmpty(activate.ActivationId))
            return (2, LicenseText.T($"登録できませんでした（{activate.Error}）。キーと、インターネットにつながっているかを確かめてください", $"Activation failed ({activate.Error}). Check the key and your internet connection."));
        // The key is validated right after activation to learn its benefit, and so its tier, plus
        // its status and expiry. The record stores those values and not the activation's.
        PolarValidateResult check = await client.ValidateAsync(key, activate.ActivationId!, ct).ConfigureAwait(false);
        string? refuse = null;
        // The first failing rule wins, in this order: the check failed, the product is wrong, the
        // status is not granted, the key has expired. Any of them undoes the activation so that no
        // device slot stays used.
        if (!check.Ok)
            refuse = LicenseText.T($"登録したキーを確かめられなかったので、登録を取り消しました（{check.Error}）。もう一度試してください", $"Could not verify the key, so the activation was undone ({check.Error}). Please try again.");
        else if (UvcPolarConfig.TierOf(check.BenefitId) is not { } checkedTier)
            refuse = LicenseText.T("このキーは UwVCmp のものではありません（同じ店のほかの製品のキーです）。UwVCmp のキーを入れてください", "This key is not for UwVCmp (it is for another product from the same store). Enter a UwVCmp key.");
        else if (check.Status != "granted")
            refuse = LicenseText.T($"このキーは使えません（{check.Status ?? "状態不明"}）", $"This key cannot be used ({check.Status ?? "unknown status"})");
        else if (check.ExpiresAt is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow)
            refuse = LicenseText.T("このキーは期限切れです", "This key has expired");
        if (refuse != null)
        {
            // The result of this undo is not examined; the refusal text is returned either way.
            await client.DeactivateAsync(key, activate.ActivationId!, ct).ConfigureAwait(false);
            return (2, refuse);
        }
        // Cannot be null here: reaching this line means TierOf matched in the checks above, and
        // the status is "granted".
        LicenseTier tier = UvcPolarConfig.TierOf(check.BenefitId)!.Value;
        try
        {
            // The time of this successful check becomes the last-check time, which starts the
            // offline grace period and the 7-day revalidation clock.
            SavePolarEntry(key, activate.ActivationId!, tier, check.Status!, check.ExpiresAt?.UtcTicks ?? 0,
                DateTime.UtcNow.Ticks);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            string masked = LicenseSeal.Mask(key);
            // The detailed undo tells whether the service released the slot, and the message then
            // says either that no slot is used or that one slot remains taken.
            bool undone = (await client.DeactivateDetailedAsync(key, activate.ActivationId!, ct).ConfigureAwait(false)).Ok;
            return (2, $"{CannotWriteRecord(ex)}\n" + (undone
                ? LicenseText.T($"この PC の記録に書けなかったので、Polar での有効化（キー {masked}）を取り消しました。台数は使っていません。書けるようにしてから、もう一度登録してください。",
                    $"The license record could not be written, so the activation of key {masked} was undone with Polar. No device slot is used. Make the record writable and activate again.")
                : LicenseText.T($"Polar での有効化（キー {masked}）は済みましたが、この PC の記録に書けず、有効化を取り消すこともできませんでした。Polar にこの PC の登録が 1 台分残っています。書けるようにしてから同じキーをもう一度登録すると、もう 1 台分を使います。台数が足りないときは、購入時のメールの案内（Polar のお客さまページ）から使っていない登録を外してください。",
                    $"Key {masked} was activated with Polar, but the license record could not be written and the activation could not be undone. One device slot remains used on Polar for this PC. Activating the same key again after fixing the record uses another slot; if you run out, remove the unused activation from the Polar customer portal linked in your purchase email.")));
        }
        // The success text depends on the stored tier: trial-tier keys get a trial message.
        return (0, tier == LicenseTier.Trial
            ? LicenseText.T("試用のキーを登録しました。", "Trial key activated.")
            : LicenseText.T("ライセンスキーを登録しました。", "Activated. Pro features are enabled."));
    });

    /// <summary>
    /// Builds the message from the path of licenses.json and a reason derived from the exception.
    /// </summary>
    static string CannotWriteRecord(Exception x) => CannotWriteRecord(SmallFile.Reason(x));

    static string CannotWriteRecord(string why) => LicenseText.T(
        $"ライセンスの記録（{LicensesPath}）に書けません（{why}）。ほかの uvc・UwVCmp が書いている途中か、フォルダ・ファイルに書き込めない可能性があります。",
        $"Cannot write the license record ({LicensesPath}): {why}. Another uvc or UwVCmp may be writing it, or the folder or file may not be writable.");

    /// <summary>保存してある Polar のキーを、窓口にもう一度聞いて記録を新しくする。
    /// 保存できなかったときは 1、使えるライセンスがないときは 2 を返します。</summary>
    public static Task<(int Code, string Text)> ValidatePolarAsync(CancellationToken ct = default) => Serial(async () =>
    {
        // Only Polar records are checked online; local records are left unchanged.
        List<LicenseEntryData> polar = [.. Entries().Where(n => !IsLocal(n.ActivationId))];
        // With no Polar records, the code follows IsUnlocked when any local record exists (0 or
        // 2); with no records at all it is 2.
        if (polar.Count == 0)
            return Entries().Count > 0 || SharedTestKeyPresent() ? (IsUnlocked() ? 0 : 2, IsUnlocked()
                ? LicenseText.T("確かめ直しました（Polar のキーは登録されていません）。", "Re-checked (no Polar keys are registered).")
                : LicenseText.T("使えるライセンスがありません", "No usable license"))
                : (2, LicenseText.T("登録されたキーはありません", "No keys are registered"));
        PolarLicenseClient client = Client();
        List<string> problems = [];
        bool saveFailed = false;
        foreach (LicenseEntryData entry in polar)
        {
            // An empty key means the record's key could not be unprotected on this machine; it
            // cannot be sent for checking, so it is only reported.
            if (entry.Key.Length == 0)
            {
                problems.Add(LicenseText.T("この PC では読めない記録があります（解除して登録し直してください）", "A record cannot be read on this PC (deactivate it and activate again)"));
                continue;
            }
            PolarValidateResult check = await client.ValidateAsync(entry.Key, entry.ActivationId, ct).ConfigureAwait(false);
            if (!check.Ok)
            {
                // The grace note is added only when the saved record still unlocks by itself and
                // is not marked "unsealed"; the record file is not touched when the service cannot
                // be reached.
                bool keptUntilGraceEnds = entry.Evaluate(DateTimeOffset.UtcNow).ProUnlocked
                    && entry.LastStatus != "unsealed";
                problems.Add(LicenseText.T(
                    $"{LicenseSeal.Mask(entry.Key)} をオンラインで確かめられませんでした（{check.Error}）" +
                    (keptUntilGraceEnds ? $"。最後に確かめてから {UvcPolarConfig.OfflineGraceDays} 日はそのまま使えます" : ""),
                    $"Could not check {LicenseSeal.Mask(entry.Key)} online ({check.Error})" +
                    (keptUntilGraceEnds ? $". It keeps working for {UvcPolarConfig.OfflineGraceDays} days after the last check" : "")));
                continue;
            }
            // The same time stamp is used as the last-check time for this entry, whatever the
            // answer.
            long now = DateTime.UtcNow.Ticks;
            // When the tier is unknown, the record is rewritten with the Unset tier, the
            // "wrong_product" status and no expiry, so it stops unlocking. If no matching record
            // is left to replace, no message is added for it.
            if (UvcPolarConfig.TierOf(check.BenefitId) is not { } tier)
            {
                // ほかの製品のキー: 種別なし・wrong_product の記録に置き換える
                if (!ReplaceIfPresentSafely(entry, LicenseTier.Unset, WrongProductStatus, 0, now, problems, ref saveFailed)) continue;
                problems.Add(LicenseText.T(
                    $"{LicenseSeal.Mask(entry.Key)} は UwVCmp のキーではありません",
                    $"{LicenseSeal.Mask(entry.Key)} is not a UwVCmp key"));
            }
            else if (ReplaceIfPresentSafely(entry, tier, check.Status!, check.ExpiresAt?.UtcTicks ?? 0, now, problems, ref saveFailed)
                     && check.Status != "granted")
                problems.Add(LicenseText.T(
                    $"{LicenseSeal.Mask(entry.Key)} は使えません（{check.Status ?? "状態不明"}）",
                    $"{LicenseSeal.Mask(entry.Key)} cannot be used ({check.Status ?? "unknown status"})"));
        }
        // The separator matches the language chosen by LicenseText, so the problems join into one
        // sentence-like line.
        string sep = LicenseText.T("。", ". ");
        // A failed save outranks the other outcomes and returns 1, even if some entries were
        // saved.
        if (saveFailed)
            return (1, string.Join(sep, problems));
        return problems.Count == 0
            ? (0, LicenseText.T("確かめ直しました。", "Re-checked."))
            : (IsUnlocked() ? 0 : 2, string.Join(sep, problems));
    });

    /// <summary>ReplaceIfPresent を呼び、保存できなかったときは saveFailed を立てて問題の一覧に足します</summary>
    static bool ReplaceIfPresentSafely(LicenseEntryData entry, LicenseTier tier, string status,
                                       long expires, long now, List<string> problems, ref bool saveFailed)
    {
        try
        {
            // A false result that is not caused by an exception (record gone, or JSON unreadable)
            // adds no problem and leaves saveFailed unset.
            return ReplaceIfPresent(entry.Key, entry.ActivationId, tier, status, expires, now);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            saveFailed = true;
            problems.Add(LicenseText.T(
                $"{LicenseSeal.Mask(entry.Key)} の確かめた結果を保存できませんでした（{x.Message}）。ほかの uvc・UwVCmp が書いている途中か、フォルダに書き込めない可能性があります。少し待ってからもう一度試してください",
                $"Could not save the check result for {LicenseSeal.Mask(entry.Key)} ({x.Message}). Another uvc or UwVCmp may be writing it, or the folder may not be writable. Wait a moment and try again"));
            return false;
        }
    }

    /// <summary>Polar のキーに確かめ直しが要るか（未確認・この PC で読めない封・最後に確かめてから 7 日より前）</summary>
    public static bool RevalidateDue(DateTimeOffset? now = null)
    {
        // An entry is due when its key is readable and it is marked "unsealed", has never been
        // checked (ticks 0), or was last checked more than 7 days before now. Example: last
        // checked 8 days ago, so it is due.
        DateTimeOffset when = now ?? DateTimeOffset.UtcNow;
        return Entries().Any(e => !IsLocal(e.ActivationId) && e.Key.Length > 0 &&
            (e.LastStatus == "unsealed" || e.LastValidatedUtcTicks == 0
             || when - new DateTimeOffset(e.LastValidatedUtcTicks, TimeSpan.Zero) > TimeSpan.FromDays(7)));
    }

    /// <summary>
    /// One row of the license table. Removable is true only when the key is readable.
    /// </summary>
    public sealed record EntryRow(string Label, string Detail, bool Ok, bool Removable)
    {
        /// <summary>
        /// Holds the full unmasked key. Passing it to DeactivateAsync as select matches this
        /// record, because every key ends with itself.
        /// </summary>
        internal string? Select { get; init; }
    }

    /// <summary>
    /// Empty file whose modification time records the last online check attempt.
    /// </summary>
    static string AttemptPath => Path.Combine(SettingsFolder, "license-check.stamp");

    /// <summary>確かめ直しが要るときだけ、時間を限って窓口に聞きます。前の試みから 1 時間以内なら
    /// 聞きません。問題は onProblem に渡します。</summary>
    public static void RevalidateIfDue(TimeSpan? timeout = null, Action<string>? onProblem = null)
    {
        try
        {
            // The stamp is written before the check, so a failed or timed-out attempt also holds
            // back retries for an hour.
            if (!RevalidateDue()) return;
            // 前の試みから 1 時間以内なら聞き直さない
            if (File.Exists(AttemptPath) &&
                DateTime.UtcNow - File.GetLastWriteTimeUtc(AttemptPath) < TimeSpan.FromHours(1))
                return;
            Directory.CreateDirectory(SettingsFolder);
            File.WriteAllText(AttemptPath, "");
            // Defaults to an 8-second limit. The same token cancels the requests and ends the wait
            // below.
            using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(8));
            // Task.Run starts the operation on the thread pool, so blocking here does not depend
            // on the caller's synchronization context.
            Task<(int Code, string Text)> job = Task.Run(() => ValidatePolarAsync(cts.Token));
            job.Wait(cts.Token);
            // Any non-zero code is passed on to onProblem together with its text.
            if (job.Result.Code != 0) Report(onProblem, $"終了コード {job.Result.Code}: {job.Result.Text}");
        }
        catch (Exception x) when (x is OperationCanceledException or AggregateException or IOException or UnauthorizedAccessException or JsonException)
        {
            // Wait wraps failures in AggregateException; the first inner exception is unwrapped so
            // that a timeout and a real error get different messages.
            Exception real = x is AggregateException ae ? ae.Flatten().InnerException ?? x : x;
            Report(onProblem, real is OperationCanceledException
                ? "時間内に終わりませんでした（保存した状態で判定します）"
                : $"{real.GetType().Name}: {real.Message}");
        }
    }

    /// <summary>
    /// Exceptions thrown by the callback are swallowed, so reporting can never turn a background
    /// check into a failure.
    /// </summary>
    static void Report(Action<string>? onProblem, string message)
    {
        if (onProblem == null) return;
        try { onProblem(message); } catch { }
    }

    /// <summary>窓口側の登録を外してから、この PC の記録を消す。select はキーの末尾（4 文字以上）、
    /// localOnly はこの PC の記録だけを消す</summary>
    public static Task<(int Code, string Text)> DeactivateAsync(string? select = null, bool localOnly = false, CancellationToken ct = default) => Serial(async () =>
    {
        List<LicenseEntryData> all = Entries();
        // A selector given with fewer than 4 characters after trimming, including one that is only
        // whitespace, is rejected with code 2. An empty string skips this check, and because every
        // string ends with "", every record with a readable key is then targeted.
        if (select != null && select.Length > 0 && select.Trim().Length < 4)
            return (2, LicenseText.T("外すキーは末尾 4 文字以上で指定してください", "Give at least the last 4 characters of the key to remove"));
        string? sel = select?.Trim();
        // With no selector, every record is targeted, including those whose key cannot be read;
        // with a selector, only readable keys ending in it, ignoring case, are matched.
        List<LicenseEntryData> targets = [.. all.Where(e => sel == null
            || (e.Key.Length > 0 && e.Key.EndsWith(sel, StringComparison.OrdinalIgnoreCase)))];
        if (targets.Count == 0)
            return (2, all.Count == 0 ? LicenseText.T("登録されたキーはありません", "No keys are registered")
                                      : LicenseText.T("そのキーは登録されていません（uvc license status で確かめてください）", "That key is not registered (see uvc license status)"));
        PolarLicenseClient client = Client();
        HashSet<(string Key, string Id)> done = [];
        string? error = null;
        foreach (LicenseEntryData entry in targets)
        {
            // These records are removed on this machine without calling the service: local-only
            // requests, local records, and records with no activation id or no readable key.
            if (localOnly || IsLocal(entry.ActivationId) || entry.ActivationId is not { Length: > 0 } || entry.Key.Length == 0)
            { done.Add((entry.Key, entry.ActivationId)); continue; }
            // A record goes into done only when the service confirms the release; the first
            // failing key, masked, is kept for the message.
            if (await client.DeactivateAsync(entry.Key, entry.ActivationId!, ct).ConfigureAwait(false))
                done.Add((entry.Key, entry.ActivationId));
            else
                // 窓口に伝えられなかった登録はこの PC からも消しません
                error ??= LicenseSeal.Mask(entry.Key);
        }
        // Only the (key, id) pairs in done are dropped, so records the service refused stay in the
        // file.
        int removedCount;
        try
        { removedCount = Rewrite((key, id) => done.Contains((key, id))); }
        catch (JsonException) { return (2, LicenseText.T("licenses.json を読めないため、外せません", "Cannot remove: licenses.json cannot be read")); }
        // Code 3 is returned even though records that were released, or removed locally, have
        // already been deleted.
        if (error != null)
            return (3, LicenseText.T(
                $"ライセンスの窓口（Polar）に外したことを伝えられなかったキー（{error}）は外していません（この PC の登録はそのままです）。インターネットにつながっているか確かめて、もう一度解除してください。この PC の登録だけを外すときは uvc license deactivate --local",
                $"Could not tell Polar about the release, so the key ({error}) was not removed (it stays activated on this PC). Check your internet connection and deactivate again. To remove it from this PC only, use uvc license deactivate --local"));
        // The count is the number of records actually removed from the file, which can be fewer
        // than the targets if the file changed meanwhile.
        return (0, removedCount > 0
            ? LicenseText.T($"登録を外しました（{removedCount} 件）。", $"License deactivated ({removedCount} key(s)).")
            : LicenseText.T("登録を外しました。", "License deactivated."));
    });

    /// <summary>uvc license の実装</summary>
    public static int Command(string[] args, TextWriter stdout, TextWriter stderr) =>
        CommandAsync(args, stdout, stderr).GetAwaiter().GetResult();

    /// <summary>
    /// With no arguments the verb is "status". Unknown verbs, "activate" without a key, and
    /// "deactivate" with more than one selector all fall through to the usage text with code 2.
    /// </summary>
    public static async Task<int> CommandAsync(string[] args, TextWriter stdout, TextWriter stderr, CancellationToken ct = default)
    {
        // Only the first argument is the verb; matching is exact and case-sensitive.
        string verb = args.FirstOrDefault() ?? "status";
        switch (verb)
        {
            case "status":
                stdout.WriteLine(StatusLine());
                stdout.WriteLine(FixedTrialKey.ExpiresAt() is { } trialExpiry
                    ? LicenseText.T(
                        $"（試験用の試用キー UVCT はこのビルド {FixedTrialKey.CurrentBuild} では {trialExpiry.ToLocalTime():yyyy-MM-dd HH:mm} まで）",
                        $"(The test trial key UVCT works in this build {FixedTrialKey.CurrentBuild} until {trialExpiry.ToLocalTime():yyyy-MM-dd HH:mm})")
                    : LicenseText.T("（このビルドはビルド番号が読めないため、試験用の試用キー UVCT は効きません）", "(The build number of this build cannot be read, so the test trial key UVCT does not work)"));
                if (RedirectedByEnv)
                    stdout.WriteLine(LicenseText.T(
                        $"（置き場所は {LicenseDirEnv} の {SettingsFolder}。試用は数えません）",
                        $"(The folder is {SettingsFolder} from {LicenseDirEnv}. The trial is not counted)"));
                return 0;
            case "trial":
                // 試用は購入ページの試用キーで始める
                if (!RedirectedByEnv && FirstRun() > 0)
                {
                    stdout.WriteLine(StatusLine());
                    return 0;
                }
                stderr.WriteLine("uvc: " + LicenseText.T("試用はアプリの中では始めません。" + TrialGuide + "。", "Trials are not started in the app. " + TrialGuide + "."));
                return 2;
            // Case guards are tried in order: keys shaped like fixed trial keys first, then test
            // keys, then everything else as a Polar key.
            case "activate" when args.Length >= 2 && FixedTrialKey.LooksLike(args[1]):
            {
                if (FixedTrialKey.RejectMessage(args[1], FixedTrialProduct.Uvc, DateTimeOffset.UtcNow) is { } trialProblem)
                { stderr.WriteLine("uvc: " + trialProblem); return 2; }
                if (FixedTrialKey.ExpiresAt() is not { } trialUntil)
                { stderr.WriteLine("uvc: " + FixedTrialKey.ExpiredMessage()); return 2; }
                // The save runs inside Serial, so it cannot overlap an activate, validate or
                // deactivate running in the same process.
                await Serial(() => { SaveFixedTrialEntry(args[1], trialUntil.UtcTicks); return Task.FromResult(0); }).ConfigureAwait(false);
                stdout.WriteLine(LicenseText.T($"試験用の試用キーを登録しました（{trialUntil.ToLocalTime():yyyy-MM-dd HH:mm} まで）。", $"Test trial key activated (until {trialUntil.ToLocalTime():yyyy-MM-dd HH:mm})."));
                stdout.WriteLine(StatusLine());
                return 0;
            }
            case "activate" when args.Length >= 2 && IsTestKey(args[1]):
                await Serial(() => { SaveTestEntry(args[1]); return Task.FromResult(0); }).ConfigureAwait(false);
                stdout.WriteLine(LicenseText.T("試験用キーを登録しました（社内試験用ビルドだけで有効）。", "Test key activated (works only in internal test builds)."));
                stdout.WriteLine(StatusLine());
                return 0;
            case "activate" when args.Length >= 2:
            {
                (int code, string text) = await ActivatePolarAsync(args[1], ct).ConfigureAwait(false);
                // Failures go to stderr with the "uvc: " prefix, and the status line is printed
                // only on success.
                if (code != 0) { stderr.WriteLine("uvc: " + text); return code; }
                stdout.WriteLine(text);
                stdout.WriteLine(StatusLine());
                return 0;
            }
            case "validate":
            {
                (int code, string text) = await ValidatePolarAsync(ct).ConfigureAwait(false);
                (code == 0 ? stdout : stderr).WriteLine(code == 0 ? text : "uvc: " + text);
                if (code == 0) stdout.WriteLine(StatusLine());
                return code;
            }
            case "deactivate" or "remove":
            {
                // "--local" may appear anywhere after the verb. Example: "deactivate AB12 --local"
                // removes the record ending in AB12 from this machine only.
                bool onlyHere = args.Skip(1).Contains("--local");
                string[] select = [.. args.Skip(1).Where(a => a != "--local")];
                // Zero or one selector is accepted; two or more leave the switch through break and
                // print the usage.
                if (select.Length <= 1)
                {
                    (int code, string text) = await DeactivateAsync(select.FirstOrDefault(), onlyHere, ct).ConfigureAwait(false);
                    (code == 0 ? stdout : stderr).WriteLine(code == 0 ? text : "uvc: " + text);
                    if (code == 0) stdout.WriteLine(StatusLine());
                    return code;
                }
                break;
            }
        }
        stderr.WriteLine("uvc: " + LicenseText.T("使い方: ", "Usage: ") + LicenseUsage);
        return 2;
    }

    public static string LicenseUsage => LicenseText.T(
        "uvc license [status|activate <キー>|validate|deactivate [キーの末尾] [--local]]",
        "uvc license [status|activate <key>|validate|deactivate [end of key] [--local]]");

    /// <summary>
    /// The label and the feature sentence use the same language, taken from LicenseText.English.
    /// </summary>
    public static string StatusLine()
    {
        LicenseInfo info = Current();
        string label = StatusLabel(en: LicenseText.English);
        if (LicenseText.English)
            return $"UwVCmp license: {label}. " + (info.ProUnlocked
                ? ".uwvz comparison, saving results and MCP are available"
                : "Only plain files and folders can be compared (same as uvd)");
        return $"UwVCmp のライセンス: {label}。" + (info.ProUnlocked
            ? ".uwvz の比較・比較結果の保存・MCP が使えます"
            : "使えるのは平文のファイルどうし・フォルダどうしの比較（uvd と同じ）です");
    }

    /// <summary>ライセンスの状態の見出し。forScreen は画面用の短い文言、en は英語の文言</summary>
    public static string StatusLabel(bool forScreen = false, bool en = false)
    {
        // Unlike LicenseText.T, the language comes only from the en argument, so the caller
        // decides it.
        string T(string ja, string english) => !en ? ja : english;
        LicenseInfo info = Current();
        switch (info.State)
        {
            case ProLicenseState.Trial:
                // "?" is shown when the trial start cannot be determined.
                return T("試用中（残り " + (TrialDaysLeft()?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?") + " 日）",
                         "Trial — " + (TrialDaysLeft()?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?") + " day(s) left");
            case ProLicenseState.Available:
            {
                // A paid Polar key is preferred over a trial-tier key; local records are
                // considered only when no Polar record unlocks.
                LicenseEntryData? unlockedEntry = PolarUnlocked();
                if (unlockedEntry != null)
                {
                    // A trial-tier key shows whole days left when it has an expiry, and a plain
                    // trial label otherwise.
                    if (unlockedEntry.Tier == LicenseTier.Trial)
                        return unlockedEntry.ExpiresUtcTicks > 0
                            ? T($"試用中（試用のキー・残り {DaysTo(unlockedEntry.ExpiresUtcTicks)} 日）",
                                $"7-day trial — {DaysTo(unlockedEntry.ExpiresUtcTicks)} day(s) left")
                            : T("試用中（試用のキー）", "7-day trial");
                    return unlockedEntry.ExpiresUtcTicks > 0
                        ? T($"ライセンスあり（{new DateTimeOffset(unlockedEntry.ExpiresUtcTicks, TimeSpan.Zero).ToLocalTime():yyyy-MM-dd} まで）",
                            $"License active (until {new DateTimeOffset(unlockedEntry.ExpiresUtcTicks, TimeSpan.Zero).ToLocalTime():yyyy-MM-dd})")
                        : T("ライセンスあり", "License active");
                }
                // Reached only without an unlocked Polar key; shows the fixed trial key's end time
                // when the build provides one.
                if (HasFixedTrialEntry() && FixedTrialKey.ExpiresAt() is { } fixedExpiry)
                    return T($"試用中（試験用の試用キー・{fixedExpiry.ToLocalTime():yyyy-MM-dd HH:mm} まで・ビルドから 2 日）",
                             $"Test trial key — until {fixedExpiry.ToLocalTime():yyyy-MM-dd HH:mm} (2 days from the build)");
                if (SharedTestKeyPresent())
                    return T("ライセンスあり（試験用キー・共通の置き場所・社内試験用ビルドだけ）",
                             "License active (test key, shared location, internal test builds only)");
                return HasTestEntry()
                    ? T("ライセンスあり（試験用キー・社内試験用ビルドだけ）",
                        "License active (test key, internal test builds only)")
                    : T("ライセンスあり", "License active");
            }
            case ProLicenseState.Expired:
                return T("ライセンスの期限切れ", "License expired");
            case ProLicenseState.Invalid:
                return T("ライセンスは無効", "License is not active");
            default:
                // Any other state is explained by checking, in order: a Polar record exists, a
                // fixed-trial record exists, the folder is redirected, a trial was ever started.
                if (HasPolarEntry())
                {
                    // キーを入れたのにまだ確かめられていない、と“入れていない”は別
                    if (Entries().Any(e => e.LastStatus == "unsealed"))
                        return T("この PC ではライセンスを確かめられません（確かめ直すか、登録し直してください）",
                                 "This PC cannot verify the license — please check again or activate again");
                    // The short screen text leaves out the command hint.
                    return forScreen
                        ? T("ライセンスは無効（期限切れ・失効・ほかの製品のキー、またはオンラインで確かめられないまま猶予切れ）",
                            "License is not active (expired, revoked, a key for another product, or the offline grace period has ended)")
                        : T("ライセンスは無効（期限切れ・失効・ほかの製品のキー、またはオンラインで確かめられないまま猶予切れ。確かめ直しは uvc license validate）",
                            "License is not active (expired, revoked, a key for another product, or the offline grace period has ended; check again with uvc license validate)");
                }
                if (HasFixedTrialEntry())
                    return T("試験用の試用キーは期限切れです（ビルドから 2 日だけ。新しいビルドで登録し直してください）",
                             "The test trial key has expired (2 days from the build only; activate it again with a new build)");
                if (RedirectedByEnv)
                    return T("ライセンスなし（UVC_LICENSE_DIR で置き場所を差し替えているため、試用は数えません）",
                             "Not activated (UVC_LICENSE_DIR redirects the license folder, so the trial is not counted)");
                // A known trial start with no unlocking record means the trial has ended;
                // otherwise nothing was ever activated.
                return FirstRun() > 0
                    ? T("試用は終わりました（ライセンスなし）", "Trial ended — not activated")
                    : forScreen
                        ? T("ライセンスなし", "Not activated")
                        : T("ライセンスなし（試用は購入ページの 7 日試用のキーを uvc license activate で登録）", "Not activated (for a trial, choose the 7-day trial on the purchase page and register its key with uvc license activate)");
        }
    }

    /// <summary>有効な Polar のキーの記録（試用でないものを先に）</summary>
    static LicenseEntryData? PolarUnlocked()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Skips local records and unknown-tier records. OrderBy on a bool puts false first, so
        // non-trial keys come before trial keys, and because the sort is stable, file order
        // decides among equal keys.
        return Entries()
            .Where(e => !IsLocal(e.ActivationId) && e.Tier != LicenseTier.Unset && e.Evaluate(now).ProUnlocked)
            .OrderBy(e => e.Tier == LicenseTier.Trial)
            .FirstOrDefault();
    }

    /// <summary>ライセンスの表: 登録されたキーごとの行（種類・伏せたキー・有効か・残り日数）</summary>
    public static IReadOnlyList<EntryRow> EntryRows(DateTimeOffset? now = null, bool en = false)
    {
        // The language comes from the en argument, as in StatusLabel.
        string T(string ja, string english) => !en ? ja : english;
        DateTimeOffset when = now ?? DateTimeOffset.UtcNow;
        List<EntryRow> rows = [];
        if (SharedTestKeyPresent())
            rows.Add(new EntryRow(T("試験用キー（共通の置き場所）", "Test key (shared location)"),
                                 T("社内試験用ビルドだけ（有効）", "Internal test builds only (active)"), Ok: true, Removable: false));
        foreach (LicenseEntryData e in Entries())
        {
            // Only the fixed trial key takes its end time from the build; test-key records use
            // their stored expiry like Polar records.
            bool local = e.ActivationId == "fixed-trial";
            // Validity is judged with the build's rules applied to each record, not with the
            // combined decision used by Current.
            bool valid = LicenseDecision.ForBuild(e, when).Evaluate(when).ProUnlocked;
            DateTimeOffset? end = local ? FixedTrialKey.ExpiresAt()
                                : e.ExpiresUtcTicks > 0 ? new DateTimeOffset(e.ExpiresUtcTicks, TimeSpan.Zero)
                                : null;
            // Days are shown only for a valid record with a known end, rounded up and clamped at
            // 0. Example: an end 2.1 days away shows 3.
            int? days = valid && end is { } endAt ? Math.Max(0, (int)Math.Ceiling((endAt - when).TotalDays)) : null;
            string daysText = days is { } d ? T($"・残り {d} 日", $" · {d} day(s) left") : "";
            string productLabel = local ? T("試験用の試用キー（ビルドから 2 日）", "Test trial key (2 days from the build)")
                : e.ActivationId == TestActivationId ? T("試験用キー", "Test key")
                : e.Tier == LicenseTier.Trial ? T("7日試用", "7-day trial") : T("ライセンス", "License");
            // An invalid record is explained by its last status when it is "unsealed" or
            // "wrong_product", and by a general inactive text otherwise.
            string validText = valid ? T("有効", "active")
                : e.LastStatus == "unsealed" ? T("この PC で確かめ直しが要ります", "needs checking again on this PC")
                : e.LastStatus == WrongProductStatus ? T("UwVCmp のキーではありません", "not a UwVCmp key")
                : T("無効（期限切れ・失効）", "inactive");
            string detail = en
                ? $"{LicenseSeal.Mask(e.Key)} ({validText}{daysText})"
                : $"{LicenseSeal.Mask(e.Key)}（{validText}{daysText}）";
            // A record whose key could not be read gets Removable false, but it can still be
            // removed by a deactivate without a selector.
            rows.Add(new EntryRow(productLabel, detail, valid, e.Key.Length > 0) { Select = e.Key });
        }
        return rows;
    }

    /// <summary>
    /// Days from now until the given UTC ticks, rounded up and never below 0. Example: 30 hours
    /// away gives 2.
    /// </summary>
    static int DaysTo(long ticks) => Math.Max(0, (int)Math.Ceiling((new DateTimeOffset(ticks, TimeSpan.Zero) - DateTimeOffset.UtcNow).TotalDays));
}
