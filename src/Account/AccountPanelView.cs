/*
 * Shows the account card and keeps it in step with the shared account state store. Construction
 * moves the auth sections into wrapper surfaces, subscribes to the store when an app coordinator
 * exists, and draws once. Every store change, load, or button action ends in Refresh. Refresh
 * turns the store's phase and data into one panel state, which picks the visible section, the
 * title and the error banner. The signed-in details are drawn by RenderSignedIn.
 */
using System.Windows;
using System.Windows.Controls;
using PeldeNor.AppLifecycle;
using PeldeNor.Settings;
using PeldeNor.Shared;

namespace PeldeNor.Account;

public partial class AccountPanelView : UserControl
{
    private readonly AccountStateStore? _accountState;

    public AccountPanelView()
    {
        InitializeComponent();

        // A WPF element can belong to only one panel, so the host must leave the grid before it is
        // wrapped and the outer wrapper is added back in its place.
        BackdropGrid.Children.Remove(AuthSectionsHost);
        var clippedAuthSurface = DesktopAuthComponents.Create(AuthSectionsHost);
        var scrollableSurface = DesktopAuthComponents.Create(null, clippedAuthSurface);
        BackdropGrid.Children.Add(scrollableSurface);

        // With no coordinator, _accountState stays null, nothing is subscribed, and Refresh falls
        // back to the SignedOut phase with no account or entitlements.
        if (AppServices.Coordinator is not null)
        {
            _accountState = AppServices.EnsureAccountState();
            _accountState.PropertyChanged += OnAccountStateChanged;
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;
        }

        Refresh();
    }

    // MARK: - 数据绑定

    private void OnAccountStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // PropertyChanged may be raised on a worker thread, so off the UI thread the redraw is
        // marshalled through a synchronous Dispatcher.Invoke.
        if (Dispatcher.CheckAccess()) Refresh();
        else Dispatcher.Invoke(Refresh);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (_accountState is null) return;
        // Removing before adding keeps exactly one handler, both when Loaded follows the
        // constructor's subscription and when the view is loaded again after an unload.
        _accountState.PropertyChanged -= OnAccountStateChanged;
        _accountState.PropertyChanged += OnAccountStateChanged;
        Refresh();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (_accountState is not null)
            _accountState.PropertyChanged -= OnAccountStateChanged;
    }

    private void Refresh()
    {
        var phase = _accountState?.Phase ?? AccountStorePhase.SignedOut;
        var account = _accountState?.AccountInfo;
        var entitlements = _accountState?.EntitlementInfo;

        // Each section below is shown only when the projected state matches it, so at most one of
        // the four is visible.
        var panelState = AccountPanelStateProjector.From(
            phase, account != null, entitlements != null);

        RestoringSection.Visibility = panelState == AccountPanelState.Restoring
            ? Visibility.Visible : Visibility.Collapsed;
        HydratingSection.Visibility = panelState == AccountPanelState.Hydrating
            ? Visibility.Visible : Visibility.Collapsed;
        SignedInSection.Visibility = panelState == AccountPanelState.SignedIn
            ? Visibility.Visible : Visibility.Collapsed;
        SignedOutHost.Visibility = panelState == AccountPanelState.SignedOut
            ? Visibility.Visible : Visibility.Collapsed;

        CardTitleText.Text = panelState switch
        {
            AccountPanelState.Restoring => "正在恢复账号",
            AccountPanelState.SignedOut => "登录账号",
            _ => "账号状态"
        };

        // Without a message the text is empty, and the banner is collapsed.
        var errorText = _accountState?.LastErrorText ?? "";
        ErrorBanner.Message = errorText;
        ErrorBanner.Visibility = errorText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The signed-out view is created once, on the first signed-out refresh, and is reused
        // afterwards.
        if (panelState == AccountPanelState.SignedOut && SignedOutHost.Content == null)
            SignedOutHost.Content = new AccountSettingsView();

        // RenderSignedIn needs both objects, so the signed-in details are skipped if either is
        // missing.
        if (panelState == AccountPanelState.SignedIn && account != null && entitlements != null)
            RenderSignedIn(account, entitlements);
    }

    private void RenderSignedIn(ConsumerAccountInfo account, ConsumerEntitlements entitlements)
    {
        var model = new AccountEntitlementDisplayModel(entitlements);

        // Fallback chain: the masked phone unless it is empty or "-", then the nickname, then the
        // account id, then a fixed label; for example, phone "-", no nickname and id "a1" give
        // "a1".
        PhoneText.Text = account.PhoneMasked is { Length: > 0 } and not "-"
            ? account.PhoneMasked
            : account.Nickname is { Length: > 0 } nickname ? nickname
            : account.AccountId is { Length: > 0 } id ? id : "当前账号";

        SummaryText.Text = model.SummaryText;

        var badgeProjection = EntitlementBadgeProjection.From(model);
        BadgeHost.Content = EntitlementBadgeViewFactory.Create(badgeProjection);

        // Rows are rebuilt on every refresh, so clearing first prevents duplicates. They are added
        // in this order: expiry, quotas, top-up, last sync.
        MetricsPanel.Children.Clear();

        if (model.ExpiryTitle is { Length: > 0 } et && model.ExpiryText is { Length: > 0 } ex)
            MetricsPanel.Children.Add(AccountSettingsQuotaRowViewFactory.Create(
                new AccountSettingsQuotaRow(et, ex)));

        foreach (var entry in model.QuotaEntries)
            MetricsPanel.Children.Add(AccountSettingsQuotaRowViewFactory.Create(
                new AccountSettingsQuotaRow(entry.Title, entry.Value, entry.Hint)));

        if (model.TopupQuotaTitle is { Length: > 0 } tt && model.TopupQuotaText is { Length: > 0 } tq)
            MetricsPanel.Children.Add(AccountSettingsQuotaRowViewFactory.Create(
                new AccountSettingsQuotaRow(tt, tq, model.TopupQuotaHint)));

        if (_accountState?.LastLoadedAt is { } syncTime)
            MetricsPanel.Children.Add(AccountSettingsQuotaRowViewFactory.Create(
                new AccountSettingsQuotaRow("最近同步",
                    AccountEntitlementDisplayModel.FormattedSyncTime(syncTime))));

        // While a reload runs, all three buttons are disabled and relabelled, and the loading text
        // is shown.
        var isLoading = _accountState?.IsLoading == true;
        RefreshButton.Content = isLoading ? "刷新中…" : "刷新账号";
        SyncEntitlementsButton.Content = isLoading ? "更新中…" : "同步权益";
        RefreshButton.IsEnabled = !isLoading;
        SyncEntitlementsButton.IsEnabled = !isLoading;
        LogoutButton.IsEnabled = !isLoading;
        LoadingText.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
    }

    // MARK: - 操作

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (_accountState is null) return;
        try
        {
            // Both buttons run the same reload and differ only in this reason tag. Refresh runs
            // afterwards whether or not the reload threw.
            await _accountState.ReloadProfileAsync("account_panel_refresh");
        }
        catch
        {
        }
        Refresh();
    }

    private async void OnSyncEntitlementsClick(object sender, RoutedEventArgs e)
    {
        if (_accountState is null) return;
        try
        {
            await _accountState.ReloadProfileAsync("account_panel_sync");
        }
        catch
        {
        }
        Refresh();
    }

    private void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        _accountState?.SignOut();
        Refresh();
    }
}
