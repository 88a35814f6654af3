using PeldeNor.Account;
using Xunit;

namespace PeldeNor.Tests;

public class AccountRulesTests
{
    [Fact]
    public void PanelStateFollowsPhaseAndLoadedData()
    {
        Assert.Equal(AccountPanelState.Restoring, AccountPanelStateProjector.From(AccountStorePhase.Restoring, true, true));
        Assert.Equal(AccountPanelState.Hydrating, AccountPanelStateProjector.From(AccountStorePhase.SignedIn, true, false));
        Assert.Equal(AccountPanelState.Hydrating, AccountPanelStateProjector.From(AccountStorePhase.SignedIn, false, true));
        Assert.Equal(AccountPanelState.SignedIn, AccountPanelStateProjector.From(AccountStorePhase.SignedIn, true, true));
        Assert.Equal(AccountPanelState.SignedOut, AccountPanelStateProjector.From(AccountStorePhase.SignedOut, true, true));
    }

    [Fact]
    public void EntitlementDisplayByPlan()
    {
        var tz = TimeZoneInfo.Utc;
        var now = new DateTimeOffset(2026, 12, 9, 10, 0, 0, TimeSpan.Zero);

        var standard = new AccountEntitlementDisplayModel(new ConsumerEntitlements(PlanType: "standard", BillingState: "paid",
            PaidThroughAtIso: "2027-01-31T00:00:00Z", CurrentQuotaRemaining: 30, WeeklyBonusQuota: 10), now, tz);
        Assert.Equal("标准版 · 已开通会员", standard.SummaryText);
        Assert.Equal(new[] { "剩余 20（每周重置）", "剩余 10（每周重置）" }, standard.QuotaEntries.Select(e => e.Value));
        Assert.Equal("会员到期", standard.ExpiryTitle);
        Assert.Null(standard.TopupQuotaText);

        var premium = new AccountEntitlementDisplayModel(new ConsumerEntitlements(PlanType: "Premium ", BillingState: "paid", TopupQuotaBalance: 5), now, tz);
        Assert.Equal("∞", Assert.Single(premium.QuotaEntries).Value);
        Assert.NotNull(premium.TopupQuotaText);
        Assert.Equal("premium_paid", premium.SummaryLogValue);

        var trial = new AccountEntitlementDisplayModel(new ConsumerEntitlements(PlanType: "standard", BillingState: "trialing",
            TrialEndsAtIso: "2026-12-12T00:00:00Z", CurrentQuotaRemaining: 4), now, tz);
        Assert.Equal("试用到期", trial.ExpiryTitle);
        Assert.StartsWith("剩余 4", Assert.Single(trial.QuotaEntries).Value);
    }

    [Fact]
    public void QuotaExhaustedTierFromEntitlementsAndPermitReason()
    {
        var now = new DateTimeOffset(2026, 12, 9, 10, 0, 0, TimeSpan.Zero);
        var trial = QuotaExhaustedState.FromEntitlements(new ConsumerEntitlements(PlanType: "standard", BillingState: "trialing",
            TrialEndsAtIso: "2026-12-12T08:00:00Z"), now, TimeZoneInfo.Utc);
        Assert.Equal(new QuotaExhaustedTier.FreeOrTrial(3), trial.Tier);
        Assert.Equal(new QuotaExhaustedTier.Standard(null), QuotaExhaustedState.FromEntitlements(new ConsumerEntitlements(PlanType: "standard")).Tier);
        Assert.Equal(new QuotaExhaustedTier.FreeOrTrial(null), QuotaExhaustedState.FromEntitlements(null).Tier);
        Assert.IsType<QuotaExhaustedTier.PremiumRateLimited>(
            QuotaExhaustedState.FromPermitReason("quota_rate_limited", new ConsumerEntitlements(PlanType: "free")).Tier);
    }

    [Fact]
    public void BulkDropIsHeldUntilItRepeats()
    {
        Assert.False(BulkDropSafetyGate.IsSuspiciousDrop(30, 15));
        Assert.True(BulkDropSafetyGate.IsSuspiciousDrop(100, 55));
        Assert.False(BulkDropSafetyGate.IsSuspiciousDrop(100, 61));

        var streak = 0;
        Assert.False(BulkDropSafetyGate.ResolveBulkAccept(100, 10, ref streak));
        Assert.False(BulkDropSafetyGate.ResolveBulkAccept(100, 10, ref streak));
        Assert.True(BulkDropSafetyGate.ResolveBulkAccept(100, 10, ref streak));
        Assert.Equal(0, streak);
        streak = 2;
        Assert.True(BulkDropSafetyGate.ResolveBulkAccept(100, 95, ref streak));
        Assert.Equal(0, streak);
    }
}
