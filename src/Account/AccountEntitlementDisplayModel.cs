/*
 * Turns one ConsumerEntitlements snapshot into fixed Chinese display text for an account panel:
 * plan name, billing status, expiry, remaining quota, per-bucket quota lines and top-up balance.
 * All work happens once in the constructor, so every property is immutable afterwards. Plan type
 * and billing state are trimmed and lowercased first, and those keys choose every text branch. ISO
 * date strings are parsed and shown in the supplied time zone. Equality compares only the shown
 * summary, quota, hint, expiry and log texts, not the raw snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PeldeNor.Localization;

namespace PeldeNor.Account;

public sealed class AccountEntitlementDisplayModel : IEquatable<AccountEntitlementDisplayModel>
{
    public AccountEntitlementDisplayModel(
        ConsumerEntitlements entitlements,
        DateTimeOffset? now = null,
        TimeZoneInfo? timeZone = null)
    {
        // Now and the local zone are only defaults; pass both to get repeatable output, because
        // the quota hints and reset dates depend on them.
        var resolvedNow = now ?? DateTimeOffset.Now;
        var tz = timeZone ?? TimeZoneInfo.Local;

        // NormalizedLower calls Trim on the raw value, so PlanType and BillingState must not be
        // null.
        NormalizedPlanType = NormalizedLower(entitlements.PlanType);
        NormalizedBillingState = NormalizedLower(entitlements.BillingState);
        PlanName = PlanNameFor(NormalizedPlanType);
        BillingText = BillingTextFor(NormalizedBillingState);
        SummaryText = $"{PlanName} · {BillingText}";

        RemainingQuotaTitle = "当前剩余额度";
        RemainingQuotaText = RemainingQuotaTextFor(entitlements);
        RemainingQuotaHint = RemainingQuotaHintFor(entitlements, resolvedNow);
        QuotaEntries = QuotaEntriesFor(entitlements, resolvedNow, tz);

        var expiry = ExpiryDisplayFor(entitlements, tz);
        ExpiryTitle = expiry.Title;
        ExpiryText = expiry.Text;
        ExpirySource = expiry.Source;

        // Top-up texts exist only for a positive balance; otherwise they stay null, which is what
        // RemainingQuotaLogValue checks.
        if (entitlements.TopupQuotaBalance > 0)
        {
            TopupQuotaTitle = "加量包余额";
            TopupQuotaText = CountText(entitlements.TopupQuotaBalance);
            TopupQuotaHint = "额外购买的补充额度";
        }
        else
        {
            TopupQuotaTitle = null;
            TopupQuotaText = null;
            TopupQuotaHint = null;
        }
    }

    public string NormalizedPlanType { get; }
    public string NormalizedBillingState { get; }

    public string PlanName { get; }
    public string BillingText { get; }
    public string SummaryText { get; }

    public string? ExpiryTitle { get; }
    public string? ExpiryText { get; }
    public string ExpirySource { get; }

    public string RemainingQuotaTitle { get; }
    public string RemainingQuotaText { get; }
    public string? RemainingQuotaHint { get; }

    public IReadOnlyList<QuotaEntry> QuotaEntries { get; }

    public string? TopupQuotaTitle { get; }
    public string? TopupQuotaText { get; }
    public string? TopupQuotaHint { get; }

    /// <summary>
    /// The icon depends only on billing state, so a paid plan of any type shows the same symbol.
    /// </summary>
    public string BadgeSymbol => NormalizedBillingState switch
    {
        "paid" => "crown.fill",
        "trialing" => "sparkles",
        _ => "person.crop.circle"
    };

    /// <summary>
    /// An empty key becomes "unknown", for example plan "" and state "paid" give "unknown_paid".
    /// </summary>
    public string SummaryLogValue =>
        $"{(string.IsNullOrEmpty(NormalizedPlanType) ? "unknown" : NormalizedPlanType)}_{(string.IsNullOrEmpty(NormalizedBillingState) ? "unknown" : NormalizedBillingState)}";

    /// <summary>
    /// Spaces become underscores, so "30/周" with a top-up of "5 次" logs as "30/周+5_次".
    /// </summary>
    public string RemainingQuotaLogValue =>
        TopupQuotaText is { } topup
            ? $"{RemainingQuotaText.Replace(" ", "_")}+{topup.Replace(" ", "_")}"
            : RemainingQuotaText.Replace(" ", "_");

    /// <summary>
    /// Uses the machine's local zone and current culture, not the time zone given to the
    /// constructor.
    /// </summary>
    public static string FormattedSyncTime(DateTimeOffset date) =>
        date.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);

    private static string NormalizedLower(string raw) => raw.Trim().ToLowerInvariant();

    /// <summary>
    /// An unknown plan is shown uppercased, so "team" displays as "TEAM"; an empty plan gets the
    /// pending label.
    /// </summary>
    private static string PlanNameFor(string normalizedPlanType) => normalizedPlanType switch
    {
        "free" => "免费版",
        "standard" => "标准版",
        "premium" => "高阶版",
        "pro" => "专业版",
        "" => "会员方案待确认",
        _ => normalizedPlanType.ToUpperInvariant()
    };

    /// <summary>
    /// An unknown state is shown as its lowercased raw value.
    /// </summary>
    private static string BillingTextFor(string normalizedBillingState) => normalizedBillingState switch
    {
        "paid" => "已开通会员",
        "trialing" => "体验中",
        "free" => "基础方案",
        "" => "状态同步中",
        _ => normalizedBillingState
    };

    /// <summary>
    /// Source names the entitlement field that fed Text, or "none" when no expiry applies. A
    /// missing date gives the syncing placeholder, while an unparseable one is shown as its raw
    /// string.
    /// </summary>
    private static (string? Title, string? Text, string Source) ExpiryDisplayFor(
        ConsumerEntitlements e,
        TimeZoneInfo tz)
    {
        switch (NormalizedLower(e.BillingState))
        {
            case "paid":
                return (
                    "会员到期",
                    FormattedDateTime(e.PaidThroughAtIso, tz) ?? "同步中",
                    "paidThroughAtIso");
            case "trialing":
                return (
                    "试用到期",
                    FormattedDateTime(e.TrialEndsAtIso, tz) ?? "同步中",
                    "trialEndsAtIso");
            default:
                return (null, null, "none");
        }
    }

    /// <summary>
    /// The checks run in a fixed order. Premium wins even over trialing, trialing wins over the
    /// standard and free splits, and any other plan falls through to a single generic line. Every
    /// entry built here has a null hint.
    /// </summary>
    private static List<QuotaEntry> QuotaEntriesFor(ConsumerEntitlements e, DateTimeOffset now, TimeZoneInfo tz)
    {
        var plan = NormalizedLower(e.PlanType);
        var billing = NormalizedLower(e.BillingState);

        if (plan == "premium")
        {
            return new List<QuotaEntry>
            {
                new(AppL10n.Tr("ent.quota.member"), "∞", null),
            };
        }

        // A null remaining count counts as 0 and negatives clamp to 0.
        var baseRemaining = Math.Max(0, e.CurrentQuotaRemaining ?? 0);

        if (billing == "trialing")
        {
            var dateHint = TrialExpireDateHint(e.TrialEndsAtIso, tz) ?? "体验期";
            return new List<QuotaEntry>
            {
                new(AppL10n.Tr("ent.quota.member"), RemainingWithHint(baseRemaining, dateHint), null),
            };
        }

        if (plan == "standard")
        {
            // Remaining quota is split into a weekly part and a bonus part, with the bonus capped
            // at what remains. For example, remaining 12 and bonus 5 give weekly 7 and bonus 5,
            // while remaining 3 and bonus 5 give weekly 0 and bonus 3.
            var bonusRem = e.WeeklyBonusQuota ?? 0;
            var weeklyRemaining = Math.Max(0, baseRemaining - bonusRem);
            var bonusDisplay = Math.Min(baseRemaining, bonusRem);
            return new List<QuotaEntry>
            {
                new(AppL10n.Tr("ent.quota.weekly"), RemainingWithHint(weeklyRemaining, "每周重置"), null),
                new(AppL10n.Tr("ent.quota.member"), RemainingWithHint(bonusDisplay, "每周重置"), null),
            };
        }

        if (plan == "free")
        {
            return new List<QuotaEntry>
            {
                new(AppL10n.Tr("ent.quota.weekly"), RemainingWithHint(baseRemaining, NextMondayResetHint(now, tz)), null),
            };
        }

        var title = "当前额度";
        // Unlike the branches above, this shows the raw count unclamped, or the plan-rules text
        // when it is null.
        var value = e.CurrentQuotaRemaining is { } v ? CountText(v) : "按套餐规则";
        return new List<QuotaEntry> { new(title, value, null) };
    }

    private static string RemainingWithHint(int remaining, string hint) => $"剩余 {remaining}（{hint}）";

    private static string NextMondayResetHint(DateTimeOffset now, TimeZoneInfo tz)
    {
        var local = TimeZoneInfo.ConvertTime(now, tz);
        var dow = (int)local.DayOfWeek;
        // For example, Wednesday (3) gives (1-3+7)%7 = 5 days and Sunday (0) gives 1.
        var daysUntilMonday = (1 - dow + 7) % 7; // DayOfWeek: Sunday=0..Saturday=6
        var monday = local.Date.AddDays(daysUntilMonday);
        // On a Monday the offset is 0 and the date is that midnight, which is never later than
        // now, so the reset moves to the following Monday.
        if (monday <= local.DateTime)
            monday = monday.AddDays(7);
        return FormatMonthDay(monday) + " 重置";
    }

    /// <summary>
    /// Unlike FormattedDateTime, an unparseable date returns null here, so the caller falls back to
    /// its generic trial label.
    /// </summary>
    private static string? TrialExpireDateHint(string? rawValue, TimeZoneInfo tz)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
            return null;
        var parsed = ParseIso(rawValue);
        if (parsed is not { } dto)
            return null;
        var local = TimeZoneInfo.ConvertTime(dto, tz).DateTime;
        return FormatMonthDay(local) + " 到期";
    }

    private static string FormatMonthDay(DateTime localWallClock)
    {
        // The culture is pinned to zh-CN so month and day follow the Chinese pattern whatever the
        // user's culture is.
        var ci = CultureInfo.GetCultureInfo("zh-CN");
        return localWallClock.ToString("M 月 d 日", ci);
    }

    private static string RemainingQuotaTextFor(ConsumerEntitlements e)
    {
        var plan = NormalizedLower(e.PlanType);
        var billing = NormalizedLower(e.BillingState);
        if (plan == "premium")
            return "无限制";
        // Missing quotas count as 0. For example, weekly free 20 and bonus 10 give "30/周" outside
        // a trial.
        var weeklyTotal = (e.WeeklyFreeQuota ?? 0) + (e.WeeklyBonusQuota ?? 0);
        if (billing == "trialing")
        {
            if (weeklyTotal <= 0)
            {
                // In a trial with no weekly quota, the current remaining count is shown if
                // present, otherwise the plain trial label.
                return e.CurrentQuotaRemaining is { } cr ? $"{Grouped(cr)}（体验）" : "体验中";
            }

            return $"{Grouped(weeklyTotal)}（体验）";
        }

        if (weeklyTotal > 0)
            return $"{Grouped(weeklyTotal)}/周";

        return e.CurrentQuotaRemaining is { } cr2 ? CountText(cr2) : "按套餐规则";
    }

    /// <summary>
    /// Group separators use zh-CN, so 12000 becomes "12,000".
    /// </summary>
    private static string Grouped(int value) =>
        value.ToString("#,##0", CultureInfo.GetCultureInfo("zh-CN"));

    private static string? RemainingQuotaHintFor(ConsumerEntitlements e, DateTimeOffset now)
    {
        var plan = NormalizedLower(e.PlanType);
        // Trial state is checked before the plan, so a trialing free plan gets the days-left hint,
        // not the Monday reset hint.
        if (NormalizedLower(e.BillingState) == "trialing")
        {
            if (TrialRemainingDays(e.TrialEndsAtIso, now) is { } days)
                return $"体验期剩余 {days} 天";
            return "体验期 7 天";
        }

        switch (plan)
        {
            case "free":
                return "每周一 00:00 重置";
            case "standard":
                return "每周重置（按购买日）";
            case "premium":
                // Premium returns an empty string rather than null, so the hint property is
                // non-null here.
                return "";
        }

        // Only plans outside the three named ones reach this point; it builds hint parts from
        // whichever quota fields are present.
        var parts = new List<string>();
        if (e.DailyFreeQuota is { } dailyFree && e.WeeklyFreeQuota is { } weeklyFree)
            parts.Add($"基础额度：每天 {dailyFree} 次 / 每周 {weeklyFree} 次");
        else if (e.WeeklyFreeQuota is { } weeklyFreeOnly)
            parts.Add($"基础额度：每周 {weeklyFreeOnly} 次");
        else if (e.DailyFreeQuota is { } dailyFreeOnly)
            parts.Add($"基础额度：每天 {dailyFreeOnly} 次");

        if (e.WeeklyBonusQuota is { } weeklyBonus && weeklyBonus > 0)
            parts.Add($"会员加赠：每周额外 {weeklyBonus} 次");

        if (e.TopupQuotaBalance > 0)
            parts.Add($"另有加量包 {e.TopupQuotaBalance} 次");

        if (plan == "premium"
            && e.PremiumSoftLimitWindowHours is { } windowHours
            && e.PremiumSoftLimitCount is { } softLimitCount)
        {
            parts.Add($"高频使用时按 {windowHours} 小时 {softLimitCount} 次柔性平衡");
        }

        // Parts are joined with a full-width semicolon, and the auto-sync sentence is used when no
        // part applies.
        return parts.Count > 0 ? string.Join("；", parts) : "按当前账号状态自动同步。";
    }

    /// <summary>ceil（体验结束时刻 − now）/ 86400；无效返回 null，已到期返回 0</summary>
    private static int? TrialRemainingDays(string? rawValue, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
            return null;
        var parsed = ParseIso(rawValue);
        if (parsed is not { } end)
            return null;
        var sec = (end - now).TotalSeconds;
        if (sec <= 0)
            return 0;
        // For example, 1.2 days left rounds up to 2, and 30 seconds left gives 1.
        return Math.Max(1, (int)Math.Ceiling(sec / 86400d));
    }

    private static string CountText(int value) => $"{value} 次";

    private static string? FormattedDateTime(string? rawValue, TimeZoneInfo tz)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
            return null;
        var parsed = ParseIso(rawValue);
        if (parsed is not { } dto)
            return rawValue;
        var local = TimeZoneInfo.ConvertTime(dto, tz);
        // Short date and time ("g") in the current culture, after converting to the supplied zone.
        return local.DateTime.ToString("g", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Surrounding and inner whitespace are tolerated; any parse failure yields null instead of
    /// throwing.
    /// </summary>
    private static DateTimeOffset? ParseIso(string rawValue) =>
        DateTimeOffset.TryParse(
            rawValue,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite
                | DateTimeStyles.RoundtripKind,
            out var dto)
            ? dto
            : null;

    public bool Equals(AccountEntitlementDisplayModel? other)
    {
        if (other is null)
            return false;
        // Top-up text, quota entries and expiry title are not compared, so models differing only
        // there count as equal.
        return SummaryText == other.SummaryText
            && RemainingQuotaText == other.RemainingQuotaText
            && RemainingQuotaHint == other.RemainingQuotaHint
            && ExpiryText == other.ExpiryText
            && SummaryLogValue == other.SummaryLogValue;
    }

    public override bool Equals(object? obj) => Equals(obj as AccountEntitlementDisplayModel);

    /// <summary>
    /// Hashes a subset of the fields Equals compares, so equal models always hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(SummaryText, RemainingQuotaText, RemainingQuotaHint, ExpiryText);

    public sealed record QuotaEntry(string Title, string Value, string? Hint);
}
