/*
 * Guards Quick Echo actions behind a login check and a quota preflight. A blocked result becomes a
 * typed exception that carries the gate state or the verdict. Each guard takes an optional
 * delegate and does nothing when that delegate is null. QuickEchoBlockedSurfaceModel builds the
 * text and action kinds for the blocked screen, either from the login phase or from the quota
 * verdict and the user's entitlements.
 */
using PeldeNor.Account;
using PeldeNor.Util;

namespace PeldeNor.QuickEcho;

public sealed class QuickEchoLoginRequiredException : InvalidOperationException
{
    /// <summary>
    /// Gate state at the moment of the block, for callers that need its phase.
    /// </summary>
    public DesktopLoginFirstGateState Gate { get; }

    public QuickEchoLoginRequiredException(DesktopLoginFirstGateState gate)
        : base(DesktopProtectedActionKind.QuickEcho.GatedStatusText())
    {
        Gate = gate;
    }
}

public static class QuickEchoAccessGate
{
    /// <summary>
    /// A null delegate turns the login check off. Otherwise the gate is read once per call, and
    /// only AllowsProtectedActions lets the action through.
    /// </summary>
    public static void Require(Func<DesktopLoginFirstGateState>? accessGate)
    {
        if (accessGate is null)
        {
            return;
        }

        var gate = accessGate();
        if (gate.AllowsProtectedActions)
        {
            return;
        }

        Logger.Warn($"quick_echo_login_gate_blocked phase={gate.Phase.RawValue()} status={DesktopProtectedActionKind.QuickEcho.GatedStatusText()}");
        throw new QuickEchoLoginRequiredException(gate);
    }

    public static async Task RequireQuotaAsync(
        Func<CancellationToken, Task<AccountQuotaPreflightVerdict>>? quotaPreflight,
        CancellationToken ct)
    {
        if (quotaPreflight is null)
        {
            return;
        }

        var verdict = await quotaPreflight(ct).ConfigureAwait(false);
        // Only Allowed passes; every other verdict throws, including one that only means the quota
        // could not be confirmed.
        if (verdict == AccountQuotaPreflightVerdict.Allowed)
        {
            return;
        }

        Logger.Warn($"quick_echo_quota_gate_blocked verdict={verdict}");
        throw new QuickEchoQuotaBlockedException(verdict);
    }
}

public sealed class QuickEchoQuotaBlockedException : InvalidOperationException
{
    public AccountQuotaPreflightVerdict Verdict { get; }

    /// <summary>
    /// BlockedQuota gets the used-up message, and any other verdict gets the could-not-confirm
    /// message.
    /// </summary>
    public QuickEchoQuotaBlockedException(AccountQuotaPreflightVerdict verdict)
        : base(verdict == AccountQuotaPreflightVerdict.BlockedQuota
            ? "Quick Echo 额度已用完，请稍后再试。"
            : "暂时无法确认 Quick Echo 额度，请稍后再试。")
    {
        Verdict = verdict;
    }
}

public sealed record QuickEchoBlockedSurfaceModel (
    string Title,
    string Body,
    string BadgeText,
    string? MetaText,
    string PrimaryActionText,
    QuickEchoBlockedActionKind PrimaryActionKind,
    string? SecondaryActionText = null,
    QuickEchoBlockedActionKind SecondaryActionKind = QuickEchoBlockedActionKind.None)
{
    /// <summary>
    /// True when either slot holds the account action. The secondary slot defaults to None, so
    /// single-action models depend on the primary slot only.
    /// </summary>
    public bool ShowsAccountAction =>
        PrimaryActionKind == QuickEchoBlockedActionKind.Account ||
        SecondaryActionKind == QuickEchoBlockedActionKind.Account;

    public bool ShowsRetryAction =>
        PrimaryActionKind == QuickEchoBlockedActionKind.Retry ||
        SecondaryActionKind == QuickEchoBlockedActionKind.Retry;

    public static QuickEchoBlockedSurfaceModel LoginRequired(DesktopLoginFirstPhase phase)
    {
        // Only the Restoring phase gets the wait-and-reselect wording; every other phase gets the
        // general login wording.
        var body = phase == DesktopLoginFirstPhase.Restoring
            ? "账号状态正在恢复。恢复完成后，请重新选择一个 Quick Echo 格子。"
            : "登录后可以继续使用 Quick Echo、同步权益和保留本次想做的动作。";
        return new QuickEchoBlockedSurfaceModel(
            "请先登录",
            body,
            "ACCOUNT",
            null,
            "查看账号",
            QuickEchoBlockedActionKind.Account);
    }

    public static QuickEchoBlockedSurfaceModel QuotaBlocked(
        AccountQuotaPreflightVerdict verdict,
        ConsumerEntitlements entitlements)
    {
        // An unknown verdict shows a sync surface with a retry action; every other verdict,
        // Allowed included, is rendered from the entitlements.
        if (verdict == AccountQuotaPreflightVerdict.BlockedUnknown)
        {
            return new QuickEchoBlockedSurfaceModel(
                "暂时无法确认额度",
                "网络或账号信息还没有同步完成。返回面板后可重新选择格子，避免误消耗你的 Quick Echo 请求。",
                "SYNC",
                null,
                "返回面板",
                QuickEchoBlockedActionKind.Retry);
        }

        var state = QuotaExhaustedState.FromEntitlements(entitlements);
        return FromQuotaState(state);
    }

    private static QuickEchoBlockedSurfaceModel FromQuotaState(QuotaExhaustedState state)
    {
        // The Standard tier offers two account actions and adds the next reset time to the meta
        // text only when it is not blank. Free or trial shows days left clamped at zero, so -2
        // becomes 0 days, or a fixed weekly reset line when there is no trial count. Any other
        // tier gets a plain account prompt.
        return state.Tier switch
        {
            QuotaExhaustedTier.PremiumRateLimited => new(
                "使用频率较高",
                "请稍后再试",
                "LIMIT",
                null,
                "知道了",
                QuickEchoBlockedActionKind.Dismiss),
            QuotaExhaustedTier.Standard standard => new(
                "额度已用完",
                "升级高级版或购买充值包，继续使用。",
                "QUOTA",
                string.IsNullOrWhiteSpace(standard.NextResetDisplay)
                    ? "当前套餐额度已用完，可升级高级版或购买充值包继续使用。"
                    : $"当前套餐额度已用完，可升级高级版或购买充值包继续使用。下次重置：{standard.NextResetDisplay}",
                "升级高级版",
                QuickEchoBlockedActionKind.Account,
                "购买充值包",
                QuickEchoBlockedActionKind.Account),
            QuotaExhaustedTier.FreeOrTrial freeOrTrial => new(
                "额度已用完",
                "升级会员，解锁更多每周额度",
                "QUOTA",
                freeOrTrial.TrialDaysLeft is { } days
                    ? $"体验期剩余：{Math.Max(days, 0)} 天"
                    : "下次重置：周一 00:00",
                "升级会员",
                QuickEchoBlockedActionKind.Account),
            _ => new(
                "额度已用完",
                "请查看账号权益后继续使用。",
                "QUOTA",
                null,
                "查看账号",
                QuickEchoBlockedActionKind.Account),
        };
    }
}
