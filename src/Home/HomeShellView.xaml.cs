/*
 * Hosts the Home shell: one page per tab, built as a web view when its bundle is ready and as a
 * native view otherwise, with only the page matching the HomeTabSwitcher's CurrentTab visible.
 * While an account store exists and is not signed in, the sidebar and tab items are hidden and the
 * shell is held on the Account tab. Handlers are attached on Loaded and detached on Unloaded, and
 * each Loaded reapplies theme, gate and visibility.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using PeldeNor.Account;
using PeldeNor.Util;

namespace PeldeNor.Home
{
    /// <summary>
    /// PeldeNor Home 页——整屏 WebView + 左侧导航 + 登录门控遮罩。
    ///
    /// 对标 macOS `lormetro/HomeView.swift`。
    /// 登录前仅显示账户登录面板；登录后显示侧栏及 Calendar/Notes/Pet/Terminal/Settings 五个 Tab。
    /// </summary>
    public partial class HomeShellView
    {
        // ------------------------------------------------------------ 启动
        private readonly HomeTabSwitcher _tabSwitcher = new(); // 全局标签唯一状态

        /// <summary>
        /// The account store must be assigned before ApplyLoginGate, because RequiresSignIn reads
        /// it; with no coordinator it stays null and the shell is never gated.
        /// </summary>
        public HomeShellView()
        {
            InitializeComponent();
            DataContext = _tabSwitcher;
            // As MainWindow does for onboarding: the web page when its bundle is ready, else the
            // native view.
            CalendarPage.Content = Settings.SurfaceLoader.BundleReady("calendar") ? new Calendar.CalendarWebView() : new Calendar.CalendarView();
            NotesPage.Content = Settings.SurfaceLoader.BundleReady("notes") ? new Notes.NotesWebView() : new Notes.NotesView();
            PetPage.Content = Settings.SurfaceLoader.BundleReady("pet") ? new Pet.PetSurfaceWebView() : new Pet.PetDexView();
            SettingsPage.Content = Settings.SurfaceLoader.BundleReady("settings") ? new Settings.SettingsWebView() : new Settings.SettingsRootView();

            // App 启动先 fast path 下全局账户状态。
            if (AppLifecycle.AppServices.Coordinator != null)
                _accountState = AppLifecycle.AppServices.EnsureAccountState();

            // Event subscriptions are deferred to Loaded so they can be undone on Unloaded.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // The first call always counts as a gate change because the last state is still null,
            // so it may switch tabs, e.g. to Account when signed out.
            ApplyLoginGate();
            // Needed here because the switcher's PropertyChanged handler is not attached until
            // Loaded, so a Switch made by the gate above updates no page on its own.
            UpdateTabVisibility();
        }

        /// <summary>
        /// CurrentTab holds a single value, so at most one of the six pages is visible at a time.
        /// </summary>
        private void UpdateTabVisibility()
        {
            var tab = _tabSwitcher.CurrentTab;
            CalendarPage.Visibility = tab == HomeTab.Calendar ? Visibility.Visible : Visibility.Collapsed;
            NotesPage.Visibility = tab == HomeTab.Notes ? Visibility.Visible : Visibility.Collapsed;
            PetPage.Visibility = tab == HomeTab.Pet ? Visibility.Visible : Visibility.Collapsed;
            TerminalPage.Visibility = tab == HomeTab.Terminal ? Visibility.Visible : Visibility.Collapsed;
            SettingsPage.Visibility = tab == HomeTab.Settings ? Visibility.Visible : Visibility.Collapsed;
            AccountPage.Visibility = tab == HomeTab.Account ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnTabSwitcherChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HomeTabSwitcher.CurrentTab))
                UpdateTabVisibility();
        }

        /// <summary>
        /// Null when no coordinator existed at construction; RequiresSignIn is then always false.
        /// </summary>
        private readonly AccountStateStore? _accountState;

        /// <summary>An account store that is not signed in keeps the shell on the sign-in page.</summary>
        private bool RequiresSignIn => _accountState != null && _accountState.Phase != AccountStorePhase.SignedIn;

        /// <summary>
        /// Loaded can fire again after Unloaded, so this flag keeps each handler attached at most
        /// once.
        /// </summary>
        private bool _navigationSubscribed;

        /// <summary>上次 ApplyLoginGate 写入控件的“登录前/后”状态（null=首次必写）。</summary>
        private bool? _lastRequiresOnboarding;

        // ------------------------------------------------------------ 生命周期

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!_navigationSubscribed)
            {
                HomeNavigationCoordinator.Shared.NavigationRequested += OnNavigationRequested;
                if (_accountState != null) _accountState.PropertyChanged += OnAccountStateChanged;
                GlobalThemeStore.Changed += OnThemeChanged;
                _tabSwitcher.PropertyChanged += OnTabSwitcherChanged;
                _navigationSubscribed = true;
            }
            // Reapplied on every Loaded because theme, account and tab changes that happen while
            // unloaded are not observed.
            ApplyTheme(GlobalThemeStore.Current);
            ApplyLoginGate();
            UpdateTabVisibility();

            // A settings request raised while the shell was not listening is still pending in the
            // coordinator, so Settings is opened now; the pending focus is not cleared here.
            if (!RequiresSignIn && HomeNavigationCoordinator.Shared.PendingSettingsFocus is { } focus)
            {
                _tabSwitcher.Switch(HomeTab.Settings);
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaching matters because the coordinator singleton and the static theme event would
            // otherwise keep referencing this view.
            if (_navigationSubscribed)
            {
                HomeNavigationCoordinator.Shared.NavigationRequested -= OnNavigationRequested;
                if (_accountState != null) _accountState.PropertyChanged -= OnAccountStateChanged;
                GlobalThemeStore.Changed -= OnThemeChanged;
                _tabSwitcher.PropertyChanged -= OnTabSwitcherChanged;
                _navigationSubscribed = false;
            }
        }

        /// <summary>跨线程安全：主题变更通知可能来自非 UI 线程。</summary>
        private void OnThemeChanged(string theme)
        {
            // Dispatcher.Invoke blocks the notifying thread until the palette has been applied.
            if (Dispatcher.CheckAccess()) ApplyTheme(theme);
            else Dispatcher.Invoke(() => ApplyTheme(theme));
        }

        /// <summary>
        /// 按 <paramref name="theme"/> 重刷侧栏语义画刷（对标 macOS applyChatPalette）。
        /// 按钮 Foreground 用 {DynamicResource}，所以重刷资源即可全量生效，无需逐控件重设。
        /// </summary>
        private void ApplyTheme(string theme)
        {
            // Any value other than "light", including null, selects the dark palette.
            bool light = theme == "light";
            // Each entry is replaced with a new brush rather than mutated; the strings are
            // #AARRGGBB, so the border and soft accent brushes are partly transparent.
            Resources["SidebarBgBrush"] = new SolidColorBrush(Hex(light ? "#FFEEF1F6" : "#FF05070A"));
            Resources["SidebarBorderBrush"] = new SolidColorBrush(Hex(light ? "#14000000" : "#0FFFFFFF"));
            Resources["SidebarTextBrush"] = new SolidColorBrush(Hex(light ? "#FF2A3744" : "#B8E3E8EF"));
            Resources["SidebarMutedBrush"] = new SolidColorBrush(Hex(light ? "#FF6A7886" : "#94A9B2BF"));
            Resources["SidebarAccentBrush"] = new SolidColorBrush(Hex(light ? "#FF0F7E91" : "#FF13DDEC"));
            Resources["SidebarAccentSoftBrush"] = new SolidColorBrush(Hex(light ? "#240F7E91" : "#2413DDEC"));
        }

        private static Color Hex(string h) => (Color)ColorConverter.ConvertFromString(h);

        private void OnNavigationRequested(object? sender, HomeNavigationRequest request)
        {
            // While sign-in is required the request is dropped, though the coordinator still holds
            // its pending focus.
            if (RequiresSignIn) return;
            _tabSwitcher.Switch(request.TargetTab);
        }

        private void OnAccountStateChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (Dispatcher.CheckAccess()) ApplyLoginGate();
            else Dispatcher.Invoke(ApplyLoginGate);
        }

        private void ApplyLoginGate()
        {
            bool requiresOnboarding = RequiresSignIn;

            // 只在门控硬变化（登录前↔登录后）时强制落默认页，且只跳一次；导航期间不再二次接管选中态。
            bool gateChanged = _lastRequiresOnboarding != requiresOnboarding;
            // Recorded before any branch so the next call compares against this state.
            _lastRequiresOnboarding = requiresOnboarding;

            if (requiresOnboarding)
            {
                // 未登录隐藏整条 Sidebar + 释放 270 列宽交正文，
                // 让登录页独占版心居中。
                SidebarRail.Visibility = Visibility.Collapsed;
                RailColumn.Width = new GridLength(0);
            }
            else
            {
                // 已登录恢复侧栏真实宽度（与 XAML 静态 Width 270 对齐）。
                SidebarRail.Visibility = Visibility.Visible;
                RailColumn.Width = new GridLength(270);
            }

            // One flag hides or shows the five tab items and the sync button together.
            var navVis = requiresOnboarding ? Visibility.Collapsed : Visibility.Visible;
            CalendarTabItem.Visibility = navVis;
            NotesTabItem.Visibility = navVis;
            PetTabItem.Visibility = navVis;
            TerminalTabItem.Visibility = navVis;
            SettingsTabItem.Visibility = navVis;
            GlobalSyncButton.Visibility = navVis;

            if (!requiresOnboarding)
            {
                // 身份区：已登录显示手机号脱敏（account_info.phone_masked）；未拉到 account_info 时
                // 回退「已登录」。
                var masked = _accountState?.AccountInfo?.PhoneMasked;
                // A dash is treated like an empty value, so either falls back to the generic
                // signed-in label.
                AccountIdentityText.Text = !string.IsNullOrEmpty(masked) && masked != "-" ? masked : "已登录";
            }

            if (!gateChanged) return;   // 门控未变：保持用户当前 Tab，不重置

            if (requiresOnboarding)
            {
                // Switching persists Account through the switcher and, once subscribed, updates
                // page visibility through its PropertyChanged.
                _tabSwitcher.Switch(HomeTab.Account);
            }
            else if (_tabSwitcher.CurrentTab == HomeTab.Account && _accountState != null)
            {
                // Only a user left on Account is moved; e.g. a restored Notes tab stays on Notes
                // after sign-in. With no account store, a restored Account tab is kept.
                _tabSwitcher.Switch(HomeTab.Calendar);
            }
        }

        // ------------------------------------------------------------ BottomBar 全局同步

        private bool _syncing;

        /// <summary>
        /// _syncing rejects clicks while a sync is running, alongside the disabled button.
        /// </summary>
        private async void GlobalSyncButton_Click(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            var coordinator = AppLifecycle.AppServices.Coordinator;
            if (coordinator == null) return;

            _syncing = true;
            SetSyncingUi(true);
            try
            {
                // 强制全量刷新。
                await coordinator.RefreshAllAsync().ConfigureAwait(true);
                // 提示词下载 best-effort。
                try
                {
                    // The environment variable overrides the base URL for this client, which
                    // reuses the shared HTTP client and reads or refreshes the session token
                    // through the coordinator.
                    var apiBase = Environment.GetEnvironmentVariable("LORMETRO_API_BASE_URL")
                                  ?? "https://api.sample-service.example";
                    var apiForPrompt = new PeldeNor.Network.ApiClient(
                        AppLifecycle.AppServices.SharedHttp, apiBase,
                        () => coordinator.Session.AccessTokenOrNull,
                        ct => coordinator.ForceRefreshTokenAsync(ct));
                    // Reached only after RefreshAllAsync succeeds; its own catch keeps a prompt
                    // failure from being logged as a global sync failure.
                    await PeldeNor.QuickEcho.PromptBundleStore.Shared.ForceSyncAsync(
                        apiForPrompt,
                        new ConsumerDevice().Id,
                        "sidebar_global_sync").ConfigureAwait(true);
                }
                catch (Exception promptEx)
                {
                    Logger.Warn($"global_sync_prompt_fail error={promptEx.Message}");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"global_sync_fail error={ex.Message}");
            }
            finally
            {
                // ConfigureAwait(true) above resumes on the UI thread, so resetting the controls
                // here runs there.
                _syncing = false;
                SetSyncingUi(false);
            }
        }

        /// <summary>同步状态灯（绿=已同步 / 琥珀=同步中）；圆点的 DropShadowEffect 光晕与圆点同色。</summary>
        private void SetSyncingUi(bool syncing)
        {
            GlobalSyncButton.IsEnabled = !syncing;
            var col = syncing
                ? (Color)ColorConverter.ConvertFromString("#FFF2C94C")   // 琥珀=同步中
                : (Color)ColorConverter.ConvertFromString("#FF62D68F"); // 绿=已同步
            SyncDot.Fill = new SolidColorBrush(col);
            // The halo is recolored only when the dot's effect is a DropShadowEffect.
            if (SyncDot.Effect is DropShadowEffect dse) dse.Color = col;
            SyncStatusText.Text = syncing ? "同步中…" : "已同步";
        }
    }
}
