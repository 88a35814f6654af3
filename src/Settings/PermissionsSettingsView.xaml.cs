/*
 * Shows the microphone permission state, a button that opens the Windows microphone privacy page,
 * and fixed accessibility text. While the view is loaded, a dispatcher timer re-reads
 * MicPermissionService every 1.2 seconds, so a change made in system settings appears without
 * reopening the panel. Unloaded stops the timer and detaches its handler, and the next Loaded
 * attaches them again.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PeldeNor.Audio;
using PeldeNor.Localization;
using PeldeNor.Shared;
using PeldeNor.Util;

namespace PeldeNor.Settings
{
    /// <summary>
    /// 权限设置。
    /// 麦克风：通过 MicPermissionService 探测授权状态，打开 ms-settings:privacy-microphone 系统设置授权。
    /// 辅助功能：Windows 无对应授权，仅显示系统说明文案。
    /// </summary>
    public partial class PermissionsSettingsView : UserControl
    {
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so RefreshMicStatus can update the controls
        /// directly.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _pollTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1200),
        };

        public PermissionsSettingsView()
        {
            InitializeComponent();
            MicLabel.Text = AppL10n.Tr("settings.perm.mic");
            AccessibilityLabel.Text = AppL10n.Tr("settings.perm.accessibility");
            AccessibilityHint.Text = AppL10n.Tr("settings.perm.accessibility.windows");
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RefreshMicStatus();
            _pollTimer.Tick += OnPollTick;
            _pollTimer.Start();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _pollTimer.Stop();
            _pollTimer.Tick -= OnPollTick;
        }

        private void OnPollTick(object? sender, EventArgs e)
        {
            // 每 1.2s 探测一次，让权限状态保持最新
            RefreshMicStatus();
        }

        private void RefreshMicStatus()
        {
            var status = MicPermissionService.GetStatus();
            var allowed = status == MicPermissionStatus.Allowed;
            // Any status other than Allowed or Denied shows the unknown text.
            MicHint.Text = status switch
            {
                MicPermissionStatus.Allowed => AppL10n.Tr("settings.perm.mic.authorized"),
                MicPermissionStatus.Denied => AppL10n.Tr("settings.perm.mic.denied"),
                _ => AppL10n.Tr("settings.perm.mic.unknown"),
            };
            // When access is allowed the button offers to view settings in the regular style;
            // otherwise it offers to grant in the accent style. Both lead to the same privacy
            // page.
            MicActionButton.Content = AppL10n.Tr(allowed ? "settings.perm.view" : "settings.perm.grant");
            MicActionButton.Style = allowed ? DesktopSurfaceButtonStyles.SmallRegular : DesktopSurfaceButtonStyles.SmallAccent;
        }

        private void OnMicActionClicked(object sender, RoutedEventArgs e)
        {
            RefreshMicStatus();
            // Windows 的麦克风授权只有系统设置隐私面板入口
            try
            {
                Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // If the settings URI cannot be launched, the failure is only logged and the view
                // stays as it was.
                Logger.Warn($"settings_perm_open_mic_privacy_failed err={ex.Message}");
            }
        }
    }
}
