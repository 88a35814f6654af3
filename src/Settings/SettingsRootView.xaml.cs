/*
 * Drives the settings page: a rail of chapter buttons that scroll their section cards into view
 * and highlight themselves, a search box that filters the rail, and a few general actions. On load
 * it ensures a SettingsViewModel, syncs the launch-at-login toggle, highlights the first chapter,
 * subscribes to the shared navigation coordinator and applies any pending focus request. On unload
 * it unsubscribes and disposes the view model. Focus requests for Account or QuickEcho, whether
 * pending at load or arriving later, end in the same deferred scroll-and-highlight step, and all
 * chapter state lives in one list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PeldeNor.AppLifecycle;
using PeldeNor.Home;
using PeldeNor.Home.Onboarding;
using PeldeNor.Shared;
using PeldeNor.Util;

namespace PeldeNor.Settings
{
    /// <summary>
    /// 设置页根 View —— WPF 版。
    /// </summary>
    public partial class SettingsRootView : UserControl
    {
        /// <summary>
        /// Static, so one set of brushes is shared by every instance of this view.
        /// </summary>
        private static readonly Brush AccentBrush = new SolidColorBrush(DesktopSurfacePalette.Accent);
        private static readonly Brush AccentSoftBrush = new SolidColorBrush(DesktopSurfacePalette.AccentSoft);
        private static readonly Brush TextSecondaryBrush = new SolidColorBrush(DesktopSurfacePalette.TextSecondary);
        private static readonly Brush TransparentBrush = Brushes.Transparent;

        /// <summary>
        /// Order matters: entry 0 is highlighted on load. Each Id must equal the Tag string of its
        /// rail button, because OnChapterTapped finds the chapter by that Tag.
        /// </summary>
        private readonly List<(string Id, Button Button, TextBlock Label, FrameworkElement Card)> _chapters;
        /// <summary>
        /// While true, OnLaunchAtLoginToggled returns at once, so setting IsChecked from code never
        /// calls Enable or Disable.
        /// </summary>
        private bool _suppressLaunchToggleEvent;

        public SettingsRootView()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            // ── Freeze 常用 Brush ──
            AccentBrush.Freeze();
            AccentSoftBrush.Freeze();
            TextSecondaryBrush.Freeze();

            // ── 章节列表 ──
            _chapters = new List<(string, Button, TextBlock, FrameworkElement)>
            {
                ("permissions", RailPermissions, RailPermissionsLabel, PermissionsSectionCard),
                ("recording", RailRecording, RailRecordingLabel, RecordingSectionCard),
                ("quickecho", RailQuickEcho, RailQuickEchoLabel, QuickEchoSectionCard),
                ("vadfeedback", RailVadFeedback, RailVadFeedbackLabel, VadFeedbackSectionCard),
                ("pet", RailPet, RailPetLabel, PetSectionCard),
                ("general", RailGeneral, RailGeneralLabel, GeneralSectionCard),
                ("language", RailLanguage, RailLanguageLabel, LanguageSectionCard),
                ("promptsync", RailPromptSync, RailPromptSyncLabel, PromptSyncSectionCard),
                ("update", RailUpdate, RailUpdateLabel, UpdateSectionCard),
                ("account", RailAccount, RailAccountLabel, AccountSectionCard),
            };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Creates a view model only when none was supplied from outside; a context inherited
            // from the host (the Home shell's tab switcher) is not one.
            if (DataContext is not SettingsViewModel)
            {
                var viewModel = new SettingsViewModel();
                DataContext = viewModel;
            }

            // Runs before subscribing, so the toggle shows the real auto-launch state even if no
            // navigation request arrives.
            SyncLaunchAtLoginToggle();

            // 默认焦点到第一章
            SetActiveChapter(_chapters[0].Id);

            HomeNavigationCoordinator.Shared.NavigationRequested += OnNavigationRequested;
            // A focus request stored before this view existed is taken here; any other target, or
            // none, leaves the first chapter active.
            var pendingFocus = HomeNavigationCoordinator.Shared.ConsumePendingSettingsFocus();
            if (pendingFocus is not null)
            {
                switch (pendingFocus)
                {
                    case HomeSettingsFocusTarget.Account:
                        FocusAccountSection();
                        break;
                    case HomeSettingsFocusTarget.QuickEcho:
                        // Queued on the dispatcher, so the scroll and highlight run after this
                        // handler returns instead of inside it.
                        Dispatcher.BeginInvoke(new Action(() => {
                            QuickEchoSectionCard.BringIntoView();
                            SetActiveChapter("quickecho");
                        }));
                        break;
                }
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            HomeNavigationCoordinator.Shared.NavigationRequested -= OnNavigationRequested;
            if (DataContext is SettingsViewModel viewModel)
            {
                // The same instance is not reused: the next load finds DataContext null and builds
                // a new view model.
                viewModel.Dispose();
                DataContext = null;
            }
        }

        private void OnNavigationRequested(object sender, HomeNavigationRequest request)
        {
            // Requests that only switch tabs carry no settings focus and are ignored here.
            if (request.SettingsFocus is null) return;

            switch (request.SettingsFocus)
            {
                case HomeSettingsFocusTarget.Account:
                    // Taking the pending focus here keeps a later OnLoaded, which reads it through
                    // the same call, from acting on this request a second time.
                    HomeNavigationCoordinator.Shared.ConsumePendingSettingsFocus();
                    FocusAccountSection();
                    break;
                case HomeSettingsFocusTarget.QuickEcho:
                    HomeNavigationCoordinator.Shared.ConsumePendingSettingsFocus();
                    Dispatcher.BeginInvoke(new Action(() => {
                        QuickEchoSectionCard.BringIntoView();
                        SetActiveChapter("quickecho");
                    }));
                    break;
            }
        }

        private void FocusAccountSection()
        {
            Dispatcher.BeginInvoke(new Action(() => {
                AccountSectionCard.BringIntoView();
                SetActiveChapter("account");
            }));
        }

        private void OnChapterTapped(object sender, RoutedEventArgs e)
        {
            // Buttons without a string Tag are ignored.
            if (sender is not Button button || button.Tag is not string chapterId) return;

            // 找到对应章节 card 并滚动到可见位置
            foreach (var chapter in _chapters)
            {
                // If no chapter matches, nothing scrolls, and SetActiveChapter below then leaves
                // every rail button unhighlighted.
                if (chapter.Id == chapterId)
                {
                    chapter.Card.BringIntoView();
                    break;
                }
            }

            SetActiveChapter(chapterId);
        }

        /// <summary>
        /// Repaints every chapter rather than only the old and new ones, so it needs no record of
        /// the previous selection; an unknown id clears all highlights.
        /// </summary>
        private void SetActiveChapter(string id)
        {
            foreach (var chapter in _chapters)
            {
                bool isActive = chapter.Id == id;
                chapter.Button.Background = isActive ? AccentSoftBrush : TransparentBrush;
                chapter.Label.Foreground = isActive ? AccentBrush : TextSecondaryBrush;

                // 左侧指示条
                if (chapter.Button.Template.FindName("RailBar", chapter.Button) is System.Windows.Shapes.Rectangle bar)
                {
                    bar.Fill = isActive ? AccentBrush : TransparentBrush;
                }
            }
        }

        private void OnChapterSearchChanged(object sender, TextChangedEventArgs e)
        {
            // Lower-cased on both sides, so the match ignores case: "PET" and "pet" both keep a
            // label containing "pet". Only rail buttons are hidden; section cards stay visible.
            var keyword = ChapterSearchBox.Text.Trim().ToLowerInvariant();
            // Checks the untrimmed text, so a box holding only spaces hides the placeholder while
            // the empty keyword still shows every chapter.
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(ChapterSearchBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;

            foreach (var chapter in _chapters)
            {
                bool visible = keyword.Length == 0 ||
                    chapter.Label.Text.ToLowerInvariant().Contains(keyword);
                chapter.Button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void SyncLaunchAtLoginToggle()
        {
            var enabled = AutoLaunchService.IsEnabled;
            // The flag is cleared right after the assignment, so only the change event raised by
            // this write is skipped.
            _suppressLaunchToggleEvent = true;
            GeneralLaunchToggle.IsChecked = enabled;
            _suppressLaunchToggleEvent = false;
            GeneralLaunchHint.Text = enabled
                ? "登录后自动启动"
                : "当前不会开机自启";
        }

        private void OnLaunchAtLoginToggled(object sender, RoutedEventArgs e)
        {
            if (_suppressLaunchToggleEvent) return;
            var newValue = GeneralLaunchToggle.IsChecked == true;
            try
            {
                if (newValue) AutoLaunchService.Enable();
                else AutoLaunchService.Disable();
            }
            catch(Exception ex)
            {
                Logger.Warn($"auto_launch_toggle_error newValue={newValue} error={ex.Message}");
            }
            // Reads the state back, so if Enable or Disable threw, the toggle and hint return to
            // the real setting instead of keeping the user's click.
            SyncLaunchAtLoginToggle();
        }

        private void OnReopenOnboarding(object sender, RoutedEventArgs e)
        {
            OnboardingCoordinator.Shared.Restart();
        }

        private void OnOpenFeedbackMail(object sender, RoutedEventArgs e)
        {
            // The subject is percent-encoded so its spaces and non-ASCII characters survive in the
            // URI.
            string mailto = "mailto:feedback@support.example?subject=" +
                            System.Uri.EscapeDataString("LormeTro 反馈");
            try
            {
                // UseShellExecute hands the mailto URI to the system's default handler; a failure
                // is only logged.
                Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
            }
            catch(Exception ex)
            {
                Logger.Warn("settings_feedback_mail_open_error error=" + ex.Message);
            }
        }
    }

    /// <summary>
    /// Positional record, so two options are equal when Id, DisplayName and IsDefault all match.
    /// </summary>
    public sealed record RecordingInputDeviceOption(string Id, string DisplayName, bool IsDefault);
}
