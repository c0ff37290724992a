/*
 * The licence shop settings of this build. No product has been set up for UwVCmp yet, so there
 * are no benefit ids, no checkout page and no organisation: purchased keys are not accepted.
 */
using UwView.Pro.Core;

namespace UwVCmp.Core;

public static class UvcPolarConfig
{
    /// <summary>The shop's benefit ids that unlock UwVCmp (none in this build).</summary>
    public static IReadOnlyList<string> BenefitIds { get; } = [];

    /// <summary>The purchase page; empty hides the buy button.</summary>
    public const string CheckoutUrl = "";

    /// <summary>The licence service's address; null uses the client's own default.</summary>
    public static string? BaseUrl => null;

    /// <summary>Purchased keys can be activated only once product ids exist.</summary>
    public static bool AcceptsPolarKeys => BenefitIds.Count > 0;

    /// <summary>Whether the organisation id has been filled in.</summary>
    public static bool IsConfigured => false;

    /// <summary>Days a record keeps unlocking after its last successful online check: the licence library decides it, this build shows it.</summary>
    public const int OfflineGraceDays = LicenseDecision.OfflineGraceDays;

    /// <summary>Keys of this product start with UVC-; anything else is another product's key or a typo.</summary>
    public static bool PrefixMismatch(string key) => !key.Trim().StartsWith("UVC-", StringComparison.OrdinalIgnoreCase);

    /// <summary>The tier a benefit id unlocks, or null when it is not one of UwVCmp's.</summary>
    public static LicenseTier? TierOf(string? benefitId) => null;
}
