/*
 * Maps a quota-exhausted state to the text for its surface by switching on the runtime subtype of
 * its tier. The premium rate-limited tier is flagged as a banner and has no buttons. The free or
 * trial tier gets one primary button and no supporting text. The standard tier gets a primary and
 * a secondary button plus reset text.
 */
using System;

namespace PeldeNor.Account;

public sealed record QuotaExhaustedSurfaceCopy(
    bool IsRateLimitedBanner,
    string? Title,
    string? Subtitle,
    string? SupportingText,
    string? MetaText,
    string? PrimaryButtonTitle,
    string? SecondaryButtonTitle)
{
    /// <summary>
    /// The banner view reads these constants directly and ignores the record's Title and Subtitle.
    /// </summary>
    public const string RateLimitedBannerText = "使用频率较高，请稍后再试";
    public const string RateLimitedDismissTitle = "知道了";

    public static QuotaExhaustedSurfaceCopy From(QuotaExhaustedState state)
    {
        // A negative TrialDaysLeft is clamped by Math.Max, so -2 shows 0 days; a null value falls
        // back to the fixed weekly reset line. For Standard, a non-null NextResetDisplay is
        // appended to SupportingText and repeated as MetaText; when it is null, MetaText stays
        // null. Any other tier subtype throws InvalidOperationException.
        return state.Tier switch
        {
            QuotaExhaustedTier.PremiumRateLimited => new QuotaExhaustedSurfaceCopy(
                IsRateLimitedBanner: true,
                Title: "使用频率较高",
                Subtitle: "请稍后再试",
                SupportingText: null,
                MetaText: null,
                PrimaryButtonTitle: null,
                SecondaryButtonTitle: null),
            QuotaExhaustedTier.FreeOrTrial t => new QuotaExhaustedSurfaceCopy(
                IsRateLimitedBanner: false,
                Title: "额度已用完",
                Subtitle: "升级会员，解锁更多每周额度",
                SupportingText: null,
                MetaText: t.TrialDaysLeft is { } days
                    ? $"体验期剩余：{Math.Max(days, 0)} 天"
                    : "下次重置：周一 00:00",
                PrimaryButtonTitle: "升级会员",
                SecondaryButtonTitle: null),
            QuotaExhaustedTier.Standard t => new QuotaExhaustedSurfaceCopy(
                IsRateLimitedBanner: false,
                Title: "额度已用完",
                Subtitle: "升级高级版或购买充值包，继续使用。",
                SupportingText: t.NextResetDisplay is { } next
                    ? "当前套餐额度已用完，可升级高级版或购买充值包继续使用。下次重置：" + next
                    : "当前套餐额度已用完，可升级高级版或购买充值包继续使用。",
                MetaText: t.NextResetDisplay is { } nextReset ? "下次重置：" + nextReset : null,
                PrimaryButtonTitle: "升级高级版",
                SecondaryButtonTitle: "购买充值包"),
            _ => throw new InvalidOperationException($"unknown quota tier {state.Tier}")
        };
    }
}
