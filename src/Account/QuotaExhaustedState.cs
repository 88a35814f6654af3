/*
 * Chooses which quota-exhausted tier to show, from either a permit denial reason or the user's
 * entitlements. A rate-limit reason goes straight to the premium tier. Otherwise billing state and
 * plan type are lowercased and matched, and trialing users get a remaining-day count computed in a
 * given time zone. now and timeZone default to the current local clock and zone, and can be passed
 * in for fixed results.
 */
using System.Globalization;

namespace PeldeNor.Account;

/// <summary>
/// 配额耗尽状态。
/// </summary>
public sealed record QuotaExhaustedState(QuotaExhaustedTier Tier)
{
    public static QuotaExhaustedState FromPermitReason(
        string reason,
        ConsumerEntitlements? entitlements,
        DateTimeOffset? now = null,
        TimeZoneInfo? timeZone = null)
    {
        // Matching ignores case and surrounding whitespace, so "Rate_Limited" or " 429 " both map
        // to PremiumRateLimited.
        var normalized = reason.Trim().ToLowerInvariant();
        if (normalized.Contains("rate_limited") || normalized == "429")
            return new QuotaExhaustedState(new QuotaExhaustedTier.PremiumRateLimited());
        return FromEntitlements(entitlements, now, timeZone);
    }

    public static QuotaExhaustedState FromEntitlements(
        ConsumerEntitlements? entitlements,
        DateTimeOffset? now = null,
        TimeZoneInfo? timeZone = null)
    {
        var resolvedNow = now ?? DateTimeOffset.Now;
        var tz = timeZone ?? TimeZoneInfo.Local;
        var billingState = (entitlements?.BillingState ?? "").Trim().ToLowerInvariant();
        var planType = (entitlements?.PlanType ?? "").Trim().ToLowerInvariant();

        // A trialing billing state wins over any plan type. Null entitlements become empty strings
        // and fall through to FromPlan, which yields FreeOrTrial with no day count.
        if (billingState == "trialing")
        {
            return new QuotaExhaustedState(
                new QuotaExhaustedTier.FreeOrTrial(TrialDaysLeft(entitlements?.TrialEndsAtIso, resolvedNow, tz)));
        }

        return planType switch
        {
            "free" => new QuotaExhaustedState(new QuotaExhaustedTier.FreeOrTrial(null)),
            "standard" => new QuotaExhaustedState(new QuotaExhaustedTier.Standard(null)),
            "premium" => new QuotaExhaustedState(new QuotaExhaustedTier.PremiumRateLimited()),
            _ => FromPlan(planType, billingState, entitlements?.TrialEndsAtIso, resolvedNow, tz)
        };
    }

    private static QuotaExhaustedState FromPlan(
        string planType,
        string billingState,
        string? trialEndsAtIso,
        DateTimeOffset now,
        TimeZoneInfo tz)
    {
        var plan = planType.Trim().ToLowerInvariant();
        var billing = billingState.Trim().ToLowerInvariant();
        if (plan == "premium" && (billing == "429" || billing == "rate_limited"))
            return new QuotaExhaustedState(new QuotaExhaustedTier.PremiumRateLimited());
        // Standard here carries a fixed reset label, unlike the null label from the direct plan
        // match.
        if (plan == "standard")
            return new QuotaExhaustedState(new QuotaExhaustedTier.Standard("周一 00:00"));

        if (billing == "trialing" || plan == "trial")
        {
            return new QuotaExhaustedState(
                new QuotaExhaustedTier.FreeOrTrial(TrialDaysLeft(trialEndsAtIso, now, tz)));
        }

        return new QuotaExhaustedState(new QuotaExhaustedTier.FreeOrTrial(null));
    }

    /// <summary>
    /// Counts calendar days between today and the end date in tz, ignoring time of day. For
    /// example, now at 23:00 and an end at 01:00 two days later gives 2. A past end gives a
    /// negative number, and blank or unparseable input gives null.
    /// </summary>
    private static int? TrialDaysLeft(string? rawValue, DateTimeOffset now, TimeZoneInfo tz)
    {
        if (string.IsNullOrWhiteSpace(rawValue)) return null;
        var end = ParseIso(rawValue);
        if (end is null) return null;
        var startDay = TimeZoneInfo.ConvertTime(now, tz).Date;
        var endDay = TimeZoneInfo.ConvertTime(end.Value, tz).Date;
        return (int)(endDay - startDay).TotalDays;
    }

    private static DateTimeOffset? ParseIso(string rawValue)
    {
        return DateTimeOffset.TryParse(rawValue, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind, out var value)
            ? value
            : null;
    }
}

/// <summary>
/// Closed set of three tiers: free or trial with optional days left, standard with an optional
/// reset label, and premium rate limited.
/// </summary>
public abstract record QuotaExhaustedTier
{
    public sealed record FreeOrTrial(int? TrialDaysLeft) : QuotaExhaustedTier;

    public sealed record Standard(string? NextResetDisplay) : QuotaExhaustedTier;

    public sealed record PremiumRateLimited() : QuotaExhaustedTier;
}
