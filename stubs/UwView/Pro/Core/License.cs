/*
 * Stand-in for the maker's shared licence library (UwView.Pro.Core): the licence texts, the record
 * file (licenses.json, read without throwing, written under a file lock through a temporary file),
 * the seal that protects keys and signs records with a key derived from this machine, user and
 * scope, the decision whether records or a trial unlock, the fixed trial key, the trial start and
 * the Polar licence-server client.
 * The licence stays in force: the client stands in for a server that always refuses (it never
 * connects), this build carries no build number the fixed trial key could read so no trial key is
 * accepted, and nothing in this build can lawfully make a record or a trial start, so no record
 * ever unlocks and no trial start is ever found, whatever the files hold.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UwView.Core;

namespace UwView.Pro.Core;

public static class LicenseText
{
    /// <summary>Licence texts are English when set, Japanese otherwise.</summary>
    public static bool English { get; set; }

    public static string T(string ja, string en) => English ? en : ja;
}

/// <summary>Stored as its number in licenses.json, so the values stay fixed.</summary>
public enum LicenseTier
{
    Unset = 0,
    Trial = 1,
    Pro = 2,
}

public enum ProLicenseState
{
    None,
    Available,
    Trial,
    Expired,
    Invalid,
}

public sealed record LicenseInfo(ProLicenseState State, bool ProUnlocked);

public sealed record LicenseFeatures(bool CanView);

public sealed record LicenseEvaluation(bool ProUnlocked);

/// <summary>One record of licenses.json as this PC reads it: the key unprotected ("" when it cannot
/// be), and LastStatus "unsealed" when the seal does not match the record.</summary>
public sealed class LicenseEntryData
{
    public string Key { get; init; } = "";
    public string ActivationId { get; init; } = "";
    public LicenseTier Tier { get; init; }
    public string LastStatus { get; init; } = "";
    public long ExpiresUtcTicks { get; init; }
    public long LastValidatedUtcTicks { get; init; }

    /// <summary>Never unlocks: the licence server this build answers to refuses every key, so no
    /// record in the file can have been granted by it.</summary>
    public LicenseEvaluation Evaluate(DateTimeOffset now) => new(false);
}

public sealed record LicenseFileData(IReadOnlyList<LicenseEntryData> Entries);

public static class LicenseFiles
{
    internal const long MaxBytes = 16 * 1024 * 1024;

    /// <summary>The records of folder/licenses.json. A missing, unreadable or damaged file gives no
    /// records; items that are not objects are skipped. Never throws.</summary>
    public static LicenseFileData Read(string folder)
    {
        string path = Path.Combine(folder, "licenses.json");
        try
        {
            if (!SmallFile.CanRead(path, MaxBytes)) return new([]);
            using JsonDocument doc = JsonDocument.Parse(SmallFile.ReadText(path, MaxBytes));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return new([]);
            List<LicenseEntryData> entries = [];
            foreach (JsonElement item in doc.RootElement.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Object)
                    entries.Add(Entry(item));
            return new(entries);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or JsonException) { return new([]); }
    }

    static LicenseEntryData Entry(JsonElement o)
    {
        string key = LicenseSeal.Unprotect(Text(o, "Key")) ?? "";
        long tierNumber = Number(o, "Tier");
        LicenseTier tier = tierNumber is > 0 and <= (long)LicenseTier.Pro ? (LicenseTier)tierNumber : LicenseTier.Unset;
        string status = Text(o, "LastStatus");
        long expires = Number(o, "ExpiresUtcTicks"), checkedAt = Number(o, "LastValidatedUtcTicks");
        string seal = Text(o, "Seal");
        bool sealed_ = key.Length > 0 && LicenseSeal.Matches(seal, LicenseSeal.Sign(key, tier, status, expires, checkedAt));
        return new LicenseEntryData
        {
            Key = key,
            ActivationId = Text(o, "ActivationId"),
            Tier = tier,
            LastStatus = sealed_ ? status : "unsealed",
            ExpiresUtcTicks = expires,
            LastValidatedUtcTicks = checkedAt,
        };
    }

    static string Text(JsonElement o, string name) =>
        o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    static long Number(JsonElement o, string name) =>
        o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n) ? n : 0;
}

public static class LicenseFileStore
{
    /// <summary>Runs body while holding folder/licenses.lock exclusively, so writers in other
    /// processes wait their turn; gives up with an IOException after 10 seconds.</summary>
    public static T Locked<T>(string folder, Func<T> body)
    {
        Directory.CreateDirectory(folder);
        string lockPath = Path.Combine(folder, "licenses.lock");
        Stopwatch waited = Stopwatch.StartNew();
        while (true)
        {
            FileStream held;
            try { held = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (File.Exists(lockPath) && waited.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
                continue;
            }
            using (held) return body();
        }
    }

    /// <summary>Writes the text to a temporary file beside path and moves it over path.</summary>
    public static void AtomicWrite(string path, string text) => SmallFile.WriteText(path, text, LicenseFiles.MaxBytes);

    /// <summary>Throws IOException or UnauthorizedAccessException when no file can be made in the folder.</summary>
    public static void CheckWritable(string folder)
    {
        Directory.CreateDirectory(folder);
        using var probe = new FileStream(Path.Combine(folder, ".write-check-" + Guid.NewGuid().ToString("N")),
            FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
    }
}

public static class LicenseDecision
{
    /// <summary>Days a granted record would keep working after its last online check; uvc names it
    /// in its messages (no record unlocks in this build).</summary>
    public const int OfflineGraceDays = 14;

    /// <summary>Days a trial lasts from its start.</summary>
    const int TrialDays = 7;

    /// <summary>Pro is unlocked when a record unlocks (Available) or a trial started within the last
    /// 7 days (Trial); otherwise the state is None and nothing is unlocked.</summary>
    public static (LicenseInfo, LicenseFeatures) Compute(IReadOnlyList<LicenseEntryData> entries, long firstRunTicks, DateTimeOffset now)
    {
        bool record = entries.Any(e => ForBuild(e, now).Evaluate(now).ProUnlocked);
        bool trial = firstRunTicks > 0 && firstRunTicks <= now.UtcTicks
            && now.UtcTicks < firstRunTicks + TimeSpan.FromDays(TrialDays).Ticks;
        ProLicenseState state = record ? ProLicenseState.Available : trial ? ProLicenseState.Trial : ProLicenseState.None;
        return (new LicenseInfo(state, record || trial), new LicenseFeatures(record || trial));
    }

    /// <summary>The record as this build judges it. This build has no rule of its own for any kind
    /// of record (a fixed trial record, never checked online, cannot unlock), so it is the record.</summary>
    public static LicenseEntryData ForBuild(LicenseEntryData entry, DateTimeOffset now) => entry;
}

public static class LicenseSeal
{
    /// <summary>Separates the seals of different products on the same machine.</summary>
    public static string Scope { get; set; } = "";

    /// <summary>A key derived from this machine, this user, the scope and the purpose.</summary>
    static byte[] SecretFor(string purpose) => HKDF.DeriveKey(HashAlgorithmName.SHA256,
        Encoding.UTF8.GetBytes(Environment.MachineName + "\n" + Environment.UserName), 32,
        Encoding.UTF8.GetBytes(Scope), Encoding.UTF8.GetBytes(purpose));

    /// <summary>The key encrypted (AES-GCM) for this machine, user and scope, as base64.</summary>
    public static string Protect(string key)
    {
        byte[] plain = Encoding.UTF8.GetBytes(key);
        byte[] box = new byte[12 + 16 + plain.Length];
        RandomNumberGenerator.Fill(box.AsSpan(0, 12));
        using var aes = new AesGcm(SecretFor("protect"), 16);
        aes.Encrypt(box.AsSpan(0, 12), plain, box.AsSpan(28), box.AsSpan(12, 16));
        return Convert.ToBase64String(box);
    }

    /// <summary>The key Protect encrypted, or null when it was protected elsewhere or is damaged.</summary>
    public static string? Unprotect(string text)
    {
        try
        {
            byte[] box = Convert.FromBase64String(text);
            if (box.Length < 28) return null;
            byte[] plain = new byte[box.Length - 28];
            using var aes = new AesGcm(SecretFor("protect"), 16);
            aes.Decrypt(box.AsSpan(0, 12), box.AsSpan(28), box.AsSpan(12, 16), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception x) when (x is FormatException or CryptographicException) { return null; }
    }

    /// <summary>The seal of a record: an HMAC over its key, tier, status, expiry and last check.</summary>
    public static string Sign(string key, LicenseTier tier, string status, long expiresUtcTicks, long lastValidatedUtcTicks)
        => SignText($"record\n{key}\n{(int)tier}\n{status}\n{expiresUtcTicks}\n{lastValidatedUtcTicks}");

    internal static string SignText(string text) =>
        Convert.ToBase64String(HMACSHA256.HashData(SecretFor("seal"), Encoding.UTF8.GetBytes(text)));

    internal static bool Matches(string seal, string expected) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(seal), Encoding.UTF8.GetBytes(expected));

    /// <summary>Only the end of the key, e.g. "…WXYZ"; at most half of a short key shows.</summary>
    public static string Mask(string key) => "…" + key[^Math.Min(4, key.Length / 2)..];
}

public enum FixedTrialProduct
{
    Uvc,
}

/// <summary>The fixed trial key (UVCT-…), which works for two days from the build that names it.
/// This build carries no build number this library can read, so it has no end and no key is
/// accepted.</summary>
public static class FixedTrialKey
{
    public static FixedTrialProduct Product { get; set; }

    public static Func<IReadOnlyList<string>> SeenFolders { get; set; } = () => [];

    /// <summary>This build's number; empty, as none can be read.</summary>
    public static string CurrentBuild => "";

    public static bool LooksLike(string key) => key.Trim().StartsWith("UVCT-", StringComparison.OrdinalIgnoreCase);

    /// <summary>Why the key cannot be used (null would accept it). With no readable build number
    /// there is no trial window, so every key is refused.</summary>
    public static string? RejectMessage(string key, FixedTrialProduct product, DateTimeOffset now) => LicenseText.T(
        "このビルドはビルド番号が読めないため、試験用の試用キー UVCT は使えません",
        "The build number of this build cannot be read, so the test trial key UVCT cannot be used");

    /// <summary>When the trial key stops working in this build; null when the build number cannot be read.</summary>
    public static DateTimeOffset? ExpiresAt() => null;

    public static string ExpiredMessage() => LicenseText.T(
        "試験用の試用キーはこのビルドでは期限切れです（ビルドから 2 日だけ。新しいビルドで登録し直してください）",
        "The test trial key has expired in this build (2 days from the build only; activate it again with a new build)");
}

public static class TrialStart
{
    /// <summary>The trial's first-run ticks, or -1 when no trial start is known. Nothing in this
    /// build starts a trial, so it is always -1, whatever the settings or the marker folder hold.</summary>
    public static long Resolve(long settingsTicks, string? seal, string markerFolder) => -1;
}

public sealed record PolarActivateResult(bool Ok, string? ActivationId, string? Error);

public sealed record PolarValidateResult(bool Ok, string? Error, string? BenefitId, string? Status, DateTimeOffset? ExpiresAt);

public sealed record PolarDeactivateResult(bool Ok, string? Error);

/// <summary>The Polar licence-server client. It stands in for a server that refuses every request:
/// nothing is sent anywhere, and each call answers that the service cannot be reached.</summary>
public sealed class PolarLicenseClient
{
    public PolarLicenseClient(string organizationId, string? accessToken, string? baseUrl)
    {
    }

    static string Refused => LicenseText.T("ライセンスの窓口につながりません", "the license service cannot be reached");

    public Task<PolarActivateResult> ActivateAsync(string key, string label, CancellationToken ct)
        => Answer(() => new PolarActivateResult(false, null, Refused), ct);

    public Task<PolarValidateResult> ValidateAsync(string key, string activationId, CancellationToken ct)
        => Answer(() => new PolarValidateResult(false, Refused, null, null, null), ct);

    public Task<bool> DeactivateAsync(string key, string activationId, CancellationToken ct) => Answer(() => false, ct);

    public Task<PolarDeactivateResult> DeactivateDetailedAsync(string key, string activationId, CancellationToken ct)
        => Answer(() => new PolarDeactivateResult(false, Refused), ct);

    static Task<T> Answer<T>(Func<T> refusal, CancellationToken ct) =>
        ct.IsCancellationRequested ? Task.FromCanceled<T>(ct) : Task.FromResult(refusal());
}
