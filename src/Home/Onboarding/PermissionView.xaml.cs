/*
 * Runs the microphone-permission onboarding step: it fills localized text, then checks the
 * microphone permission while the view is loaded and updates a status tag, its color and a 0/1
 * progress counter to match. The settings button opens the Windows microphone privacy page through
 * the shell. Back and Next hand navigation to the shared OnboardingCoordinator.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PeldeNor.Audio;
using PeldeNor.Util;
using PeldeNor.Localization;

namespace PeldeNor.Home.Onboarding
{
    /// <summary>
    /// Onboarding 第二步 · 麦克风权限(Windows 子集)。
    ///
    ///   - eyebrow / H1 / subtitle
    ///   - 麦克风 card(权限名 + 授权状态 + 说明),定时轮询授权状态
    ///   - 打开系统设置按钮 + 进度角标 "· 0 / 1 ·"
    /// </summary>
    public partial class PermissionView : UserControl
    {
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so RefreshMicStatus can set control properties
        /// directly; a change made in Settings appears within about 1.2 s.
        /// </summary>
        private readonly DispatcherTimer _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };

        public PermissionView()
        {
            InitializeComponent();
            EyebrowText.Text = AppL10n.Tr("onboard.s2.windows.eyebrow");
            TitleText.Text = AppL10n.Tr("onboard.s2.windows.title");
            SubtitleText.Text = AppL10n.Tr("onboard.s2.windows.subtitle");
            NextLabel.Text = AppL10n.Tr("onboard.s2.windows.next");
            BackLabel.Text = AppL10n.Tr("onboard.windows.back");
            MicTitleText.Text = AppL10n.Tr("onboard.s2.mic.title");
            MicSummaryText.Text = AppL10n.Tr("onboard.s2.mic.summary");
            MicWhyText.Text = AppL10n.Tr("onboard.s2.mic.why");
            OpenSettingsLabel.Text = AppL10n.Tr("onboard.s2.openSettings");
            ProgressHintText.Text = AppL10n.Tr("onboard.s2.windows.hint");

            _pollTimer.Tick += (_, _) => RefreshMicStatus();
            // Polling runs only between Loaded and Unloaded. The refresh on Loaded updates the tag
            // right away when the view comes back, without waiting for the first tick.
            Loaded += (_, _) => { RefreshMicStatus(); _pollTimer.Start(); };
            Unloaded += (_, _) => _pollTimer.Stop();

            // Sets the tag and counter once, so they are correct before Loaded fires.
            RefreshMicStatus();
        }

        private void RefreshMicStatus()
        {
            // Any status other than Allowed counts as not granted.
            var granted = MicPermissionService.GetStatus() == MicPermissionStatus.Allowed;
            MicTagText.Text = granted ? "· 已授权 ·" : "· 未授权 ·";
            // A new brush is built on every refresh.
            MicTagText.Foreground = granted
                ? new SolidColorBrush(Color.FromRgb(0x3D, 0xDC, 0x84))
                : new SolidColorBrush(Color.FromRgb(0x6B, 0x7A, 0x93));
            ProgressCountText.Text = granted ? "· 1 / 1 ·" : "· 0 / 1 ·";
        }

        private void OpenSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true so the shell resolves the ms-settings: URI; without
                // it Process.Start would look for an executable with that name.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "ms-settings:privacy-microphone",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The user stays on this step and can still
                // press Next.
                Logger.Warn("onboarding_s2_open_settings_failed err=" + ex.Message);
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e) => OnboardingCoordinator.Shared.Back();

        private void NextButton_Click(object sender, RoutedEventArgs e) => OnboardingCoordinator.Shared.Next();
    }
}
