/*
 * Tracks per-day usage in a mutable state record and decides whether to show a support request,
 * and which kind. A caller records each day's use with RecordUse and asks Decide for a kind. After
 * showing that kind, the caller passes it with the same date to MarkShown, so the spacing and
 * count rules take it into account. MarkSupported and MarkNeverShow stop all later prompts. Days
 * are stored as DateOnly.DayNumber values, so gaps between days are plain subtraction.
 */
namespace UwDiff.App;

/// <summary>依頼の答え。開発を支える決まりと、それを決める働き。</summary>
public sealed class SupportPromptState
{
    /// <summary>二度と出さない。</summary>
    public bool Disabled { get; set; }
    /// <summary>支えてくれている。</summary>
    public bool Supported { get; set; }
    /// <summary>はじめて使った日。0 は未記録。</summary>
    public int FirstUseDay { get; set; }
    /// <summary>
    /// Day number of the most recent recorded use; RecordUse compares against it so that repeated
    /// calls on one day count once.
    /// </summary>
    public int LastUseDay { get; set; }
    /// <summary>
    /// Count of distinct days with use; Decide needs at least MinUsedDays of them.
    /// </summary>
    public int UsedDays { get; set; }
    /// <summary>最後に出した日。0 は未出し。</summary>
    public int LastShownDay { get; set; }
    /// <summary>出した回数。</summary>
    public int ShownCount { get; set; }
    /// <summary>歳末 / 歳初に出した年。0 は未出し。</summary>
    public int LastSeasonYear { get; set; }
}

/// <summary>支えてくれるかの依頼。</summary>
/// <remarks>出す決まりと贊助へ行く URL だけを持つ。</remarks>
public static class SupportPrompt
{
    /// <summary>贊助のページ。</summary>
    public const string SponsorsUrl = "https://github.com/sponsors/example-maker";
    /// <summary>バグを報告するところ。</summary>
    public const string IssuesUrl = "https://github.com/example-maker/UwDiff/issues";

    /// <summary>はじめて使ってから、これだけの日数 (ひにち) はたつ。</summary>
    public const int MinDaysSinceFirstUse = 30;
    /// <summary>たくさん使った (試しだけでは出さない)。</summary>
    public const int MinUsedDays = 10;
    /// <summary>二回目からは、これだけ間を明ける。</summary>
    public const int MinDaysBetween = 90;
    /// <summary>どんなに出ても、はじめの数回だけ。</summary>
    public const int MaxFirstPrompts = 2;

    /// <summary>きょう使った証。その日はじめの一回だけ数える。</summary>
    public static bool RecordUse(SupportPromptState s, DateOnly today)
    {
        int t = today.DayNumber;
        // Already counted today: the state is left untouched and false is returned.
        if (s.LastUseDay == t) return false;
        if (s.FirstUseDay == 0) s.FirstUseDay = t;
        s.LastUseDay = t;
        s.UsedDays++;
        return true;
    }

    /// <summary>歳末・歳初 (12/15〜1/10) なら、その季節の年 (12 月の側の年) を返す。ほかは 0。</summary>
    public static int SeasonYear(DateOnly day)
    {
        // Both sides of the turn of year map to the December year, so 2024-12-20 and 2025-01-05
        // both give 2024 and share one seasonal prompt.
        if (day.Month == 12 && day.Day >= 15) return day.Year;
        if (day.Month == 1 && day.Day <= 10) return day.Year - 1;
        return 0;
    }

    /// <summary>いま、依頼を出すか。出すならどれか。</summary>
    public static SupportPromptKind Decide(SupportPromptState s, DateOnly today)
    {
        if (s.Disabled || s.Supported) return SupportPromptKind.None;
        int t = today.DayNumber;
        // Example: first use on day 1000 with today at day 1045 passes (45 ≥ 30), while today at
        // day 1020 returns None.
        if (s.FirstUseDay == 0 || t - s.FirstUseDay < MinDaysSinceFirstUse) return SupportPromptKind.None;
        if (s.UsedDays < MinUsedDays) return SupportPromptKind.None;
        if (s.LastShownDay != 0 && t - s.LastShownDay < MinDaysBetween) return SupportPromptKind.None;
        int season = SeasonYear(today);
        // A season not yet prompted for takes precedence over the first/reminder sequence and
        // ignores ShownCount.
        if (season != 0 && s.LastSeasonYear != season) return SupportPromptKind.Season;
        // Outside a new season there are only two regular prompts: First when none has been shown,
        // Reminder after one, and None from then on.
        return s.ShownCount < MaxFirstPrompts
            ? s.ShownCount == 0 ? SupportPromptKind.First : SupportPromptKind.Reminder
            : SupportPromptKind.None;
    }

    public static void MarkShown(SupportPromptState s, SupportPromptKind kind, DateOnly today)
    {
        if (kind == SupportPromptKind.None) return;
        s.LastShownDay = today.DayNumber;
        if (kind == SupportPromptKind.Season)
        {
            // Records the December-side year so that Decide does not offer Season again until the
            // next season.
            s.LastSeasonYear = SeasonYear(today);
            if (s.ShownCount == 0) s.ShownCount = 1; // 季節の依頼は「最初」を肩代わりする
        }
        else s.ShownCount++;
    }

    public static void MarkSupported(SupportPromptState s) => s.Supported = true;
    public static void MarkNeverShow(SupportPromptState s) => s.Disabled = true;

    /// <summary>今日。テストでずらすためのつなぎ目。</summary>
    internal static Func<DateOnly> Today { get; set; } = () => DateOnly.FromDateTime(DateTime.Now);
}
