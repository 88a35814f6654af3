/*
 * Shows a floating HUD window that mirrors the shared pending-submit view model and sends the
 * user's choices back to it. Each property change on the view model runs Sync. Sync hides the
 * window when the view model is not visible; otherwise it refreshes the held-text dot and the
 * offline toggle, and shows the window at the bottom right of the work area if it is hidden.
 * Button and Escape handlers call the view model's tap methods, so the view model owns the state
 * and the window only reflects it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PeldeNor.Globe;
using PeldeNor.Localization;

namespace PeldeNor.Dictation;

public partial class PendingSubmitBubbleWindow : System.Windows.Window
{
    /// <summary>
    /// Set only by EnsureCreated, which creates the window only while this is null, so the shown
    /// code makes at most one instance.
    /// </summary>
    private static PendingSubmitBubbleWindow? s_shared;
    private static readonly SolidColorBrush HeldDotBrush = new(System.Windows.Media.Color.FromRgb(0x3D, 0xDC, 0x84));
    /// <summary>
    /// This is the shared view model, so Sync reads the same state that other code changes.
    /// </summary>
    private readonly PendingSubmitBubbleVM _vm = PendingSubmitBubbleVM.Shared;

    public PendingSubmitBubbleWindow()
    {
        InitializeComponent();
        ApplyStaticCopy();
        _vm.PropertyChanged += OnVmChanged;
        // Applies the current state at once, so a view model that is already visible shows the
        // window without waiting for a property change.
        Sync();
    }

    /// <summary>预创建独立 HUD 窗口；不出现。</summary>
    public static void EnsureCreated()
    {
        if (s_shared is null)
            s_shared = new PendingSubmitBubbleWindow();
    }

    private void ApplyStaticCopy()
    {
        // The modifier name is read only here, from the constructor, so the subtitle and primary
        // button keep the name that was selected when the window was built.
        var mod = ModifierTriggerOptionStore.SelectedOption.ShortDisplayName;
        TitleText.Text = AppL10n.Tr("bubble.title");
        SubtitleText.Text = string.Format(AppL10n.Tr("bubble.subtitle"), mod);
        CancelText.Text = AppL10n.Tr("bubble.dismiss");
        InsertText.Text = string.Format(AppL10n.Tr("bubble.primary"), mod);
        LocalFallbackText.Text = AppL10n.Tr("bubble.localFallback");
        LocalFallbackHint.Text = AppL10n.Tr("bubble.localFallback.hint");
        OfflineToggleText.Text = AppL10n.Tr("bubble.offlineToggle");
        OfflineToggle.IsChecked = _vm.IsOfflineMode;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // PropertyChanged may be raised off the UI thread, and WPF elements can only be changed on
        // their dispatcher thread, so Sync is queued there; any property name triggers a full
        // Sync.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(Sync);
            return;
        }
        Sync();
    }

    private void Sync()
    {
        // The early return leaves the dot and toggle stale while hidden, and the next visible Sync
        // refreshes them.
        if (!_vm.Visible)
        {
            if (IsVisible) Hide();
            return;
        }
        HeldDot.Fill = _vm.HeldText is null ? System.Windows.Media.Brushes.Transparent : HeldDotBrush;
        OfflineToggle.IsChecked = _vm.IsOfflineMode;
        if (!IsVisible)
        {
            PositionBottomRight();
            Show();
        }
    }

    /// <summary>已展示时尺寸/位置不变（VM 仅改保留文案 / 离线开关）。</summary>
    private void PositionBottomRight()
    {
        var area = SystemParameters.WorkArea;
        // For example, a work area right edge of 1920 and a Width of 360 give Left = 1920 - 360 -
        // 24 = 1536; Top is found the same way from Bottom and Height.
        Left = area.Right - Width - 24;
        Top = area.Bottom - Height - 24;
    }

    private void OnInsert(object sender, RoutedEventArgs e)
    {
        // Shared may be null, and then the tracking call is skipped but the insert still goes
        // ahead.
        AppLifecycle.AnalyticsTracker.Shared?.TrackUserRetry("dictation");
        _vm.TapAuthorizeInsert();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => _vm.TapCancel();

    private void OnUseLocalFallback(object sender, RoutedEventArgs e) => _vm.TapUseLocalFallback();

    /// <summary>
    /// IsChecked is a nullable bool, and comparing with true turns both null and false into false.
    /// </summary>
    private void OnToggleOffline(object sender, RoutedEventArgs e)
        => _vm.ToggleOfflineMode(OfflineToggle.IsChecked == true);

    private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape → 不插入
        if (e.Key == Key.Escape) _vm.TapCancel();
    }
}
