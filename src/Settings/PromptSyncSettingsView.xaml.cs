/*
 * Shows the current scene2 prompt version and lets the user force a prompt sync. On each click the
 * handler disables the button and builds a fresh API client from the shared HTTP client and the
 * session coordinator. It then asks PromptBundleStore to sync with this device's id and the source
 * tag settings_manual, and re-reads the version. Errors are logged, and the button is re-enabled
 * in every case.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PeldeNor.Account;
using PeldeNor.AppLifecycle;
using PeldeNor.Localization;
using PeldeNor.Network;
using PeldeNor.QuickEcho;
using PeldeNor.Util;

namespace PeldeNor.Settings
{
    /// <summary>
    /// Prompt 同步设置面板：
    /// 手动立即同步公共 scene2 prompt，并展示当前 scene2 prompt 版本。
    /// </summary>
    public partial class PromptSyncSettingsView : UserControl
    {
        public PromptSyncSettingsView()
        {
            InitializeComponent();
            VersionLabel.Text = AppL10n.Tr("settings.promptsync.version");
            ActionLabel.Text = AppL10n.Tr("settings.promptsync.action");
            ActionHintLabel.Text = AppL10n.Tr("settings.promptsync.action.hint");
            SyncNowButton.Content = AppL10n.Tr("settings.promptsync.now");
            RefreshVersion();
        }

        private void RefreshVersion()
        {
            VersionText.Text = PromptBundleStore.Shared.Scene2PromptVersion();
        }

        private async void SyncNowButton_Click(object sender, RoutedEventArgs e)
        {
            SyncNowButton.IsEnabled = false;
            try
            {
                var coordinator = AppServices.EnsureCoordinator();
                // Without the environment variable, the built-in base URL is used.
                var baseUrl = Environment.GetEnvironmentVariable("LORMETRO_API_BASE_URL") ?? "https://api.service.example";
                // The token lambdas read the coordinator's session when each request is made, so a
                // token refreshed after this point is still picked up.
                var client = new ApiClient(
                    AppServices.SharedHttp,
                    baseUrl,
                    accessTokenProvider: () => coordinator.Session.AccessTokenOrNull,
                    forceRefreshAccessToken: ct => coordinator.ForceRefreshTokenAsync(ct));
                var device = new ConsumerDevice(null);
                await PromptBundleStore.Shared.ForceSyncAsync(client, device.Id, "settings_manual");
                RefreshVersion();
            }
            catch (Exception ex)
            {
                Logger.Warn($"settings_prompt_sync_fail error={ex.Message}");
            }
            finally
            {
                SyncNowButton.IsEnabled = true;
            }
        }
    }
}
