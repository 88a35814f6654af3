/*
 * Hosts the single main window and chooses between the home shell and onboarding views. It
 * re-decides whenever the account phase or the onboarding state changes. A 250 ms timer polls for
 * onboarding completion alongside the property-changed event, and an overlay mirrors the shared
 * quota-exhausted coordinator. Theme changes recolor the native title bar through DWM. Closing
 * asks whether to hide to the tray or exit, and OnClosed unhooks every static subscription made in
 * the constructor.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace PeldeNor;

/// <summary>
/// Single-window host for the home shell and onboarding. Closing asks whether to minimize to the tray or exit.
/// </summary>
public partial class MainWindow : Window
{
    private Account.AccountStateStore? _accountState;
    private bool _accountSubscribed;
    /// <summary>
    /// Set once the user picks exit, so a later close passes straight through OnClosing without the
    /// prompt.
    /// </summary>
    private bool _reallyExiting;

    /// <summary>
    /// PreserveSig keeps the HRESULT as the return value, so ApplyTitleBarTheme sees failure as a
    /// nonzero result rather than an exception.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attr, ref int value, int size);

    public MainWindow()
    {
        InitializeComponent();
        // The pet window is created first at start, which made it WPF's main window; the account,
        // settings and update paths look for this window there.
        Application.Current.MainWindow = this;
        // The HWND exists only from SourceInitialized on. Before that point, ApplyTitleBarTheme
        // would see a zero handle and do nothing.
        SourceInitialized += (_, _) => ApplyTitleBarTheme(Util.GlobalThemeStore.Current == "light");
        Util.GlobalThemeStore.Changed += OnTitleBarThemeChanged;
        Loaded += (_, _) =>
        {
            // Now a stable top-level HWND → tray balloon / Help notification anchor
            App.AttachTray(this);
        };
        _onboardingCompletionPoller.Tick += OnOnboardingCompletionPollerTick;
        Home.Onboarding.OnboardingCoordinator.Shared.PropertyChanged += OnOnboardingPropertyChanged;
        Account.QuotaExhaustedSurfaceCoordinator.Shared.Changed += OnQuotaExhaustedChanged;
        // Renders the current quota state at once, so an overlay that was already active before
        // this window existed still shows.
        RenderQuotaExhausted(Account.QuotaExhaustedSurfaceCoordinator.Shared.Current);
        MountCurrentExperience();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_reallyExiting)
        {
            base.OnClosing(e);
            return;
        }
        var result = MessageBox.Show(this,
            "要关闭 LormeTro回声派工作台 吗？\n\n「是」= 最小化到右下角托盘（继续运行，宠物/录音不中断）\n「否」= 完全退出程序",
            "LormeTro回声派工作台", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            // Cancelling keeps the window object alive so the tray can show it again; Hide does
            // not close it.
            e.Cancel = true;
            Hide();
        }
        else if (result == MessageBoxResult.No)
        {
            // The close is still cancelled here and shutdown is left to the tray's ExitApp. The
            // flag lets any close it triggers skip this prompt.
            _reallyExiting = true;
            e.Cancel = true;
            App.Tray?.ExitApp();
        }
        else
        {
            // Cancel, or dismissing the box, leaves the window open and unchanged.
            e.Cancel = true;
        }
    }

    private void OnTitleBarThemeChanged(string theme)
    {
        // SetTheme is public and may run off the UI thread, so the repaint is marshalled to the
        // dispatcher when needed.
        if (Dispatcher.CheckAccess()) ApplyTitleBarTheme(theme == "light");
        else Dispatcher.Invoke(() => ApplyTitleBarTheme(theme == "light"));
    }

    // 把原生窗口标题栏（WebView2 也压不住的系统白条）按全局主题刷成跟随的配色。
    private void ApplyTitleBarTheme(bool light)
    {
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Returns before SourceInitialized, when no native window exists yet.
            if (hwnd == IntPtr.Zero) return;
            int dark = light ? 0 : 1;
            // If setting attribute 20 returns a failure HRESULT, the same dark flag is retried
            // with attribute 19. The results of the two color calls below are ignored.
            if (DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int));
            // 标题栏着色（build 22000+）
            int caption = light ? 0xF6F1EE : 0x0A0705;  // #EEF1F6 / #05070A → 0xBBGGRR
            int text = light ? 0x403224 : 0xFFFFFF;     // #243240 / #FFFFFF → 0xBBGGRR
            DwmSetWindowAttribute(hwnd, 35, ref caption, sizeof(int));  // CAPTION_COLOR
            DwmSetWindowAttribute(hwnd, 36, ref text, sizeof(int));     // TEXT_COLOR
        }
        catch { /* 老系统无该 API，忽略 */ }
    }

    /// <summary>
    /// Runs only while onboarding is mounted; MountCurrentExperience starts it in the onboarding
    /// branch and stops it in the others.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _onboardingCompletionPoller = new()
    {
        Interval = TimeSpan.FromMilliseconds(250),
    };

    private void OnQuotaExhaustedChanged(Account.QuotaExhaustedState? state)
    {
        if (Dispatcher.CheckAccess()) RenderQuotaExhausted(state);
        else Dispatcher.Invoke(() => RenderQuotaExhausted(state));
    }

    private void RenderQuotaExhausted(Account.QuotaExhaustedState? state)
    {
        if (state is null)
        {
            QuotaExhaustedOverlay.Visibility = Visibility.Collapsed;
            QuotaExhaustedHost.Content = null;
            return;
        }
        // Builds fresh overlay content for every non-null state and hands the view the
        // coordinator's Dismiss, the same action the backdrop click uses.
        QuotaExhaustedHost.Content = Account.QuotaExhaustedSurfaceViewFactory.Create(
            state, Account.QuotaExhaustedSurfaceCoordinator.Shared.Dismiss);
        QuotaExhaustedOverlay.Visibility = Visibility.Visible;
    }

    private void OnQuotaBackdropClick(object sender, MouseButtonEventArgs e)
        => Account.QuotaExhaustedSurfaceCoordinator.Shared.Dismiss();

    private void OnOnboardingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Home.Onboarding.OnboardingCoordinator.IsFinished))
            MountCurrentExperience();
    }

    private void OnOnboardingCompletionPollerTick(object? sender, EventArgs e)
    {
        // Mount Home as soon as onboarding reports completion.
        if (Home.Onboarding.OnboardingCoordinator.Shared.IsFinished) MountCurrentExperience();
    }

    /// <summary>
    /// Picks the root view. A known account phase other than SignedIn goes straight to home.
    /// Otherwise home is shown once onboarding is finished; if not, onboarding is shown as the web
    /// view when its bundle is ready, or the native host if not. Content is swapped only when the
    /// type differs, so repeated calls from the timer and events keep the existing view.
    /// </summary>
    private void MountCurrentExperience()
    {
        EnsureAccountSubscription();
        // Rebinds onboarding state to the current account id, which is null when there is no
        // coordinator or session.
        Home.Onboarding.OnboardingCoordinator.Shared.Bind(AppLifecycle.AppServices.Coordinator?.Session?.AccountIdOrNull);
        // A null _accountState, meaning no coordinator yet, falls through to the onboarding checks
        // just as SignedIn does.
        if (_accountState is not null && _accountState.Phase != Account.AccountStorePhase.SignedIn)
        {
            _onboardingCompletionPoller.Stop();
            if (RootContent.Content is not Home.HomeShellView) RootContent.Content = new Home.HomeShellView();
            return;
        }
        if (Home.Onboarding.OnboardingCoordinator.Shared.IsFinished)
        {
            _onboardingCompletionPoller.Stop();
            if (RootContent.Content is not Home.HomeShellView) RootContent.Content = new Home.HomeShellView();
        }
        else
        {
            // The timer keeps ticking until onboarding finishes or the account leaves SignedIn.
            if (!_onboardingCompletionPoller.IsEnabled) _onboardingCompletionPoller.Start();
            if (Settings.SurfaceLoader.BundleReady("onboarding"))
            {
                if (RootContent.Content is not Home.Onboarding.OnboardingWebView)
                    RootContent.Content = new Home.Onboarding.OnboardingWebView();
            }
            else if (RootContent.Content is not Home.Onboarding.OnboardingHostView)
            {
                RootContent.Content = new Home.Onboarding.OnboardingHostView();
            }
        }
    }

    /// <summary>
    /// Subscribes at most once, and only after a coordinator exists; until then every mount call
    /// tries again.
    /// </summary>
    private void EnsureAccountSubscription()
    {
        if (_accountSubscribed) return;
        var coordinator = AppLifecycle.AppServices.Coordinator;
        if (coordinator is null) return;
        _accountState = AppLifecycle.AppServices.EnsureAccountState();
        _accountState.PropertyChanged += OnAccountPhaseChanged;
        _accountSubscribed = true;
    }

    private void OnAccountPhaseChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Dispatcher.CheckAccess()) MountCurrentExperience();
        else Dispatcher.Invoke(MountCurrentExperience);
    }

    /// <summary>
    /// Unhooks the static events so the shared coordinators and stores stop calling into this
    /// window after it closes.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _onboardingCompletionPoller.Tick -= OnOnboardingCompletionPollerTick;
        _onboardingCompletionPoller.Stop();
        Home.Onboarding.OnboardingCoordinator.Shared.PropertyChanged -= OnOnboardingPropertyChanged;
        Account.QuotaExhaustedSurfaceCoordinator.Shared.Changed -= OnQuotaExhaustedChanged;
        Util.GlobalThemeStore.Changed -= OnTitleBarThemeChanged;
        if (_accountSubscribed && _accountState is not null) _accountState.PropertyChanged -= OnAccountPhaseChanged;
        base.OnClosed(e);
    }
}
