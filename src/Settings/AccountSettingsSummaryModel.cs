/*
 * Builds the immutable data for the account section of settings in one of three states: Restoring,
 * when only a stored account id may be known; Hydrating, when the account is known but
 * entitlements are not loaded; and From, once entitlements are loaded. From hands a null
 * entitlements object to Hydrating. Otherwise it flattens an AccountEntitlementDisplayModel into a
 * fixed order of text rows and derives a badge from the same model. DisplayName picks the identity
 * text for both account-based states, and Pair renders each title/value row through one localized
 * format string.
 */
using System;
using System.Collections.Generic;
using PeldeNor.Account;
using PeldeNor.Localization;

namespace PeldeNor.Settings;

public sealed record AccountSettingsMetricRow(string Text, string? Hint = null);

public sealed record AccountSettingsQuotaRow(string Title, string Value, string? Hint = null);

public sealed record AccountSettingsSummaryModel(
    string SignedInText,
    string IdentityText,
    string EntitlementText,
    IReadOnlyList<AccountSettingsMetricRow> MetricRows,
    bool HasEntitlements,
    EntitlementBadgeProjection? Badge = null)
{
    public static AccountSettingsSummaryModel Restoring(string? fallbackAccountId)
    {
        // A whitespace-only id counts as absent, so it becomes an empty identity rather than
        // blank-looking text.
        var fallback = string.IsNullOrWhiteSpace(fallbackAccountId) ? null : fallbackAccountId;
        return new AccountSettingsSummaryModel(
            AppL10n.Tr("acct.syncing_long"),
            fallback is { Length: > 0 } ? fallback : "",
            AppL10n.Tr("acct.syncing_latest"),
            Array.Empty<AccountSettingsMetricRow>(),
            false);
    }

    public static AccountSettingsSummaryModel Hydrating(ConsumerAccountInfo? account, string? fallbackAccountId)
    {
        // A null identity, when no source has text, is turned into an empty string so IdentityText
        // is never null.
        var identity = DisplayName(account, fallbackAccountId);
        return new AccountSettingsSummaryModel(
            AppL10n.Tr("acct.signed_in"),
            string.IsNullOrEmpty(identity) ? "" : identity,
            AppL10n.Tr("acct.syncing_latest_entitlements"),
            Array.Empty<AccountSettingsMetricRow>(),
            false);
    }

    public static AccountSettingsSummaryModel From(
        ConsumerAccountInfo? account,
        ConsumerEntitlements? entitlements,
        string? fallbackAccountId,
        DateTimeOffset? lastLoadedAt = null,
        DateTimeOffset? now = null,
        TimeZoneInfo? timeZone = null)
    {
        var identity = DisplayName(account, fallbackAccountId);
        // Entitlements not yet loaded give the Hydrating state with HasEntitlements false, no rows
        // and no badge, whatever lastLoadedAt holds.
        if (entitlements is null)
        {
            return Hydrating(account, fallbackAccountId);
        }

        var model = new AccountEntitlementDisplayModel(entitlements, now, timeZone);
        var metricRows = new List<AccountSettingsMetricRow>();

        // The row order is fixed: expiry, then every quota entry in model order, then the top-up
        // pair, then the top-up hint, then last sync. Pair rows appear only when both their title
        // and their text are non-null.
        if (model.ExpiryTitle is { } expiryTitle && model.ExpiryText is { } expiryText)
        {
            metricRows.Add(new AccountSettingsMetricRow(Pair(expiryTitle, expiryText)));
        }
        foreach (var quota in model.QuotaEntries)
        {
            metricRows.Add(new AccountSettingsMetricRow(Pair(quota.Title, quota.Value), quota.Hint));
        }
        if (model.TopupQuotaTitle is { } topupTitle && model.TopupQuotaText is { } topupText)
        {
            metricRows.Add(new AccountSettingsMetricRow(Pair(topupTitle, topupText)));
        }
        // The top-up hint becomes its own row of plain text rather than a hint on the top-up row,
        // so it shows even when the top-up pair is absent.
        if (model.TopupQuotaHint is { Length: > 0 } topupHint)
        {
            metricRows.Add(new AccountSettingsMetricRow(topupHint));
        }
        // The sync row is added only when the caller passes a load time; now and timeZone reach
        // the display model but are not passed to this formatting call.
        if (lastLoadedAt is { } lastSyncAt)
        {
            metricRows.Add(new AccountSettingsMetricRow(
                Pair(AppL10n.Tr("acct.last_sync"), AccountEntitlementDisplayModel.FormattedSyncTime(lastSyncAt))));
        }

        var badge = EntitlementBadgeProjection.From(model);
        return new AccountSettingsSummaryModel(
            AppL10n.Tr("acct.signed_in"),
            string.IsNullOrEmpty(identity) ? "" : identity,
            model.SummaryText,
            metricRows,
            true,
            badge);
    }

    /// <summary>
    /// The localized template receives the title as argument {0} and the value as {1}.
    /// </summary>
    private static string Pair(string title, string value) =>
        string.Format(AppL10n.Tr("acct.compact_pair_fmt"), title, value);

    /// <summary>
    /// Returns the first non-empty of masked phone, nickname, account id, then fallback id, or
    /// null. A phone of "-" is skipped, so phone "-", nickname "" and id "a1" yield "a1". Account
    /// fields only need a length above zero, so a whitespace nickname is still returned, while the
    /// fallback must hold non-whitespace text.
    /// </summary>
    private static string? DisplayName(ConsumerAccountInfo? account, string? fallbackAccountId)
    {
        var phone = account?.PhoneMasked;
        if (phone is { Length: > 0 } && phone != "-")
        {
            return phone;
        }
        var nickname = account?.Nickname;
        if (nickname is { Length: > 0 })
        {
            return nickname;
        }
        var accountId = account?.AccountId;
        if (accountId is { Length: > 0 })
        {
            return accountId;
        }
        if (!string.IsNullOrWhiteSpace(fallbackAccountId))
        {
            return fallbackAccountId;
        }
        return null;
    }
}
