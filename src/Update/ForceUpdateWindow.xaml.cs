/*
 * Shows a modal window that blocks use of the app until the user opens the download page or quits.
 * ShowBlocking builds it at most once per process and sets its owner. The update button only
 * launches the URL and leaves the window open. OnClosing never cancels, and it turns any close not
 * started by the quit button into Application.Shutdown, so every way out of the window ends the
 * app.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace PeldeNor.Update
{
    /// <summary>
    /// 强制更新阻断弹窗. 需强制升级时由
    /// <see cref="VersionCheckService"/> 的事件订阅方弹出: 「立即更新」打开下载地址,
    /// 「退出」或以其他方式关闭窗口则退出应用。
    /// </summary>
    public partial class ForceUpdateWindow : Window
    {
        private readonly string _downloadUrl;

        // 每个进程只弹一次, 避免周期检查反复叠框。
        private static bool s_shown;

        public ForceUpdateWindow(ForceUpdateInfo info)
        {
            InitializeComponent();
            _downloadUrl = info.DownloadUrl;
            SubtitleText.Text =
                $"当前版本 {info.Local} 已停止支持，请更新到 {info.Latest} 后继续使用。";
            NotesText.Text = string.IsNullOrWhiteSpace(info.ReleaseNotes)
                ? "本次为重要更新，建议立即升级。"
                : info.ReleaseNotes;
        }

        /// <summary>主线程阻断弹窗(幂等: 已显示过直接返回)。模态显示。</summary>
        public static void ShowBlocking(ForceUpdateInfo info)
        {
            if (s_shown)
            {
                return;
            }
            // Set before the window is built, so a failure in the constructor or ShowDialog still
            // suppresses every later attempt.
            s_shown = true;
            try
            {
                var win = new ForceUpdateWindow(info);
                // Owner 指向已加载的主窗口。
                var main = Application.Current?.MainWindow;
                if (main != null && main != win && main.IsLoaded)
                {
                    win.Owner = main;
                }
                // ShowDialog blocks the calling thread until the window closes, which here means
                // until shutdown begins.
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                Util.Logger.Warn("force_update_window_err " + ex.Message);
            }
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser; on .NET Core
                // it defaults to false, and starting a URL without it fails.
                Process.Start(new ProcessStartInfo(_downloadUrl) { UseShellExecute = true });
                Util.Logger.Info("force_update_open_download url=" + _downloadUrl);
            }
            catch (Exception ex)
            {
                Util.Logger.Warn("force_update_open_fail " + ex.Message);
            }
        }

        private void QuitButton_Click(object sender, RoutedEventArgs e)
        {
            // Set before Shutdown so that the OnClosing call triggered by the shutdown does not
            // request a second one.
            _allowClose = true;
            Application.Current?.Shutdown();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // 用户若用其他方式关闭 → 直接退出应用。
            if (!_allowClose)
            {
                _allowClose = true;
                Application.Current?.Shutdown();
            }
            base.OnClosing(e);
        }

        private bool _allowClose;
    }
}
