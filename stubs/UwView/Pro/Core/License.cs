/*
 * Stand-in for the maker's shared licence library (UwView.Pro.Core). Placeholder until issue 7.
 */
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

public sealed class LicenseEntryData
{
    public string Key { get; init; } = "";
    public string ActivationId { get; init; } = "";
    public LicenseTier Tier { get; init; }
    public string LastStatus { get; init; } = "";
    public long ExpiresUtcTicks { get; init; }
    public long LastValidatedUtcTicks { get; init; }
    public string Seal { get; init; } = "";

    public LicenseEvaluation Evaluate(DateTimeOffset now) => throw new NotImplementedException("issue 7");
}

public sealed record LicenseFileData(IReadOnlyList<LicenseEntryData> Entries);

public static class LicenseFiles
{
    public static LicenseFileData Read(string folder) => throw new NotImplementedException("issue 7");
}

public static class LicenseFileStore
{
    public static T Locked<T>(string folder, Func<T> body) => throw new NotImplementedException("issue 7");

    public static void AtomicWrite(string path, string text) => throw new NotImplementedException("issue 7");

    public static void CheckWritable(string folder) => throw new NotImplementedException("issue 7");
}

public static class LicenseDecision
{
    public static (LicenseInfo, LicenseFeatures) Compute(IReadOnlyList<LicenseEntryData> entries, long firstRunTicks, DateTimeOffset now)
        => throw new NotImplementedException("issue 7");

    public static LicenseEntryData ForBuild(LicenseEntryData entry, DateTimeOffset now) => throw new NotImplementedException("issue 7");
}

public static class LicenseSeal
{
    public static string Scope { get; set; } = "";

    public static string Protect(string key) => throw new NotImplementedException("issue 7");

    public static string? Unprotect(string text) => throw new NotImplementedException("issue 7");

    public static string Sign(string key, LicenseTier tier, string status, long expiresUtcTicks, long lastValidatedUtcTicks)
        => throw new NotImplementedException("issue 7");

    public static string Mask(string key) => throw new NotImplementedException("issue 7");
}

public enum FixedTrialProduct
{
    Uvc,
}

public static class FixedTrialKey
{
    public static FixedTrialProduct Product { get; set; }

    public static Func<IReadOnlyList<string>> SeenFolders { get; set; } = () => [];

    public static string CurrentBuild => "";

    public static bool LooksLike(string key) => throw new NotImplementedException("issue 7");

    public static string? RejectMessage(string key, FixedTrialProduct product, DateTimeOffset now) => throw new NotImplementedException("issue 7");

    public static DateTimeOffset? ExpiresAt() => throw new NotImplementedException("issue 7");

    public static string ExpiredMessage() => throw new NotImplementedException("issue 7");
}

public static class TrialStart
{
    public static long Resolve(long settingsTicks, string? seal, string markerFolder) => throw new NotImplementedException("issue 7");
}

public sealed record PolarActivateResult(bool Ok, string? ActivationId, string? Error);

public sealed record PolarValidateResult(bool Ok, string? Error, string? BenefitId, string? Status, DateTimeOffset? ExpiresAt);

public sealed record PolarDeactivateResult(bool Ok, string? Error);

public sealed class PolarLicenseClient
{
    public PolarLicenseClient(string organizationId, string? accessToken, string? baseUrl)
    {
    }

    public Task<PolarActivateResult> ActivateAsync(string key, string label, CancellationToken ct) => throw new NotImplementedException("issue 7");

    public Task<PolarValidateResult> ValidateAsync(string key, string activationId, CancellationToken ct) => throw new NotImplementedException("issue 7");

    public Task<bool> DeactivateAsync(string key, string activationId, CancellationToken ct) => throw new NotImplementedException("issue 7");

    public Task<PolarDeactivateResult> DeactivateDetailedAsync(string key, string activationId, CancellationToken ct) => throw new NotImplementedException("issue 7");
}
