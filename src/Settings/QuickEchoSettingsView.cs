/*
 * Shows and edits the account's quick-echo settings: a Chinese-or-English translation target and
 * three free-text prompts of at most 500 characters each. On load, and whenever the account state
 * raises PropertyChanged, ReevaluateAsync switches between the login gate and the editor panel.
 * Only when the signed-in account differs from the one last applied does it clear the editors and
 * fetch the server copy. Refresh and Save both run through RunGuardedAsync, which lets one request
 * run at a time, disables both buttons meanwhile and reports failures in the error row. Server
 * replies are written back into the controls by ApplySettings, and the resulting text changes
 * update each editor's character counter.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using PeldeNor.Account;
using PeldeNor.AppLifecycle;
using PeldeNor.Home;
using PeldeNor.Localization;
using PeldeNor.Network;
using PeldeNor.Shared;
using PeldeNor.Util;

namespace PeldeNor.Settings
{
    /// <summary>
    /// 「快捷回声」页：翻译目标语言 + 3 条个性化提示词。
    /// 需要登录：未登录时显示登录引导，背后的同步接口依赖账号。
    /// 每条编辑器标题旁显示字符计数（500 字上限）。
    /// </summary>
    public partial class QuickEchoSettingsView : UserControl
    {
        // 每条提示词的字符上限。
        private const int PromptCharLimit = 500;

        /// <summary>
        /// Parallel arrays indexed 0 to 2: slot i of each holds the editor and counter for prompt
        /// i, filled by BuildEditors and read by UpdateCounter, SaveButton_Click and ApplySettings.
        /// </summary>
        private readonly TextBox[] _editors = new TextBox[3];
        private readonly TextBlock[] _counters = new TextBlock[3];
        /// <summary>
        /// Set while a RunGuardedAsync request is in flight; a second Refresh, Save or hydration
        /// arriving meanwhile is dropped rather than queued.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Account whose settings are shown: null when logged out, the account id (or an empty
        /// string if the session has none) when logged in. The initial sentinel equals neither null
        /// nor the empty string, so the first evaluation does not return early for a logged-out
        /// user or an id-less session.
        /// </summary>
        private string? _appliedAccountKey = "<unset>";
        /// <summary>
        /// Kept in a field so the same delegate instance can be detached on Unloaded and attached
        /// again on Loaded.
        /// </summary>
        private PropertyChangedEventHandler _accountChangedHandler;

        /// <summary>
        /// Title and hint for each prompt slot, resolved once when the type initializes, so these
        /// texts do not follow a later language change.
        /// </summary>
        private static readonly (string Label, string Hint)[] EditorMeta =
        {
            (AppL10n.Tr("settings.qe.custom1"), AppL10n.Tr("settings.qe.custom1.hint")),
            (AppL10n.Tr("settings.qe.custom2"), AppL10n.Tr("settings.qe.custom2.hint")),
            (AppL10n.Tr("settings.qe.custom3"), AppL10n.Tr("settings.qe.custom3.hint")),
        };

        /// <summary>
        /// Parsed once and shared by all three editors.
        /// </summary>
        private static readonly ControlTemplate InputSurfaceTemplate = BuildInputSurfaceTemplate();

        public QuickEchoSettingsView()
        {
            InitializeComponent();

            LoginRequiredText.Text = AppL10n.Tr("settings.qe.loginRequired");
            GoLoginButton.Content = AppL10n.Tr("settings.qe.goLogin");
            TranslateTargetText.Text = AppL10n.Tr("settings.qe.translateTarget");
            TranslateTargetHintText.Text = AppL10n.Tr("settings.qe.translateTarget.hint");
            TargetZh.Content = AppL10n.Tr("settings.qe.translateZh");
            TargetEn.Content = AppL10n.Tr("settings.qe.translateEn");
            SyncTitleText.Text = AppL10n.Tr("settings.qe.sync");
            SyncHintText.Text = AppL10n.Tr("settings.qe.sync.hint");
            RefreshButton.Content = AppL10n.Tr("settings.qe.refresh");
            SaveButton.Content = AppL10n.Tr("settings.qe.save");

            BuildEditors();

            // Account changes are posted to the dispatcher rather than handled inline, so
            // ReevaluateAsync touches the controls on the UI thread after the raising code has
            // returned.
            _accountChangedHandler = (_, _) =>
                Dispatcher.BeginInvoke(new Func<Task>(ReevaluateAsync));
            // Unsubscribing on unload stops the shared account state from holding a reference to
            // this view; OnLoaded subscribes again if the view comes back.
            Unloaded += (_, _) =>
            {
                if (_accountChangedHandler != null)
                {
                    AppServices.EnsureAccountState().PropertyChanged -= _accountChangedHandler;
                }
            };
        }

        private void BuildEditors()
        {
            // Each pass builds one prompt block: a header with the title docked left and the
            // counter docked right, a wrapped hint, then the editor.
            for (var i = 0; i < 3; i++)
            {
                var block = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(14, 12, 14, 12),
                };

                var header = new DockPanel
                {
                    LastChildFill = false,
                    Margin = new Thickness(0, 0, 0, 10),
                };
                var title = new TextBlock
                {
                    Text = EditorMeta[i].Label,
                    Foreground = Brush("#F7F8FA"),
                    FontFamily = Zpix,
                    FontSize = 16,
                };
                DockPanel.SetDock(title, Dock.Left);
                var counter = new TextBlock
                {
                    Foreground = Brush("#94A9B2BF"),
                    FontFamily = Mono,
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                };
                DockPanel.SetDock(counter, Dock.Right);
                header.Children.Add(title);
                header.Children.Add(counter);

                var hint = new TextBlock
                {
                    Text = EditorMeta[i].Hint,
                    Foreground = Brush("#94A9B2BF"),
                    FontFamily = Zpix,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                };

                // MaxLength limits typing and pasting only; text assigned from code, as in
                // ApplySettings, is not truncated by it.
                var editor = new TextBox
                {
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    MinHeight = 140,
                    MaxLength = PromptCharLimit,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Foreground = Brush("#F7F8FA"),
                    Background = Brush("#F5070B11"),
                    BorderBrush = Brush("#2E586784"),
                    BorderThickness = new Thickness(1),
                    CaretBrush = Brush("#13DDEC"),
                    FontFamily = SystemFonts.MessageFontFamily,
                    FontSize = 15,
                    Padding = new Thickness(14, 12, 14, 12),
                    Template = InputSurfaceTemplate,
                };
                // A for-loop variable is one variable shared by every lambda, so capturing i
                // directly would make each handler see 3 and index past the arrays.
                var index = i;
                editor.TextChanged += (_, _) => UpdateCounter(index);

                _editors[i] = editor;
                _counters[i] = counter;

                block.Children.Add(header);
                block.Children.Add(hint);
                block.Children.Add(editor);
                PromptEditors.Children.Add(block);

                // Dividers go only between blocks, giving two for three editors.
                if (i < 2)
                {
                    PromptEditors.Children.Add(new Border
                    {
                        Height = 1,
                        Background = Brush("#0FFFFFFF"),
                        Margin = new Thickness(14, 0, 0, 0),
                    });
                }

                // Sets the counter to 0/500 before any text has changed.
                UpdateCounter(i);
            }
        }

        private void UpdateCounter(int index)
        {
            // With 460 characters, remaining is 40, which is within 50, so the counter takes the
            // warning colour; at 500 remaining is 0 and it takes the limit colour. Math.Max holds
            // remaining at 0 for longer text set from code.
            var length = _editors[index].Text.Length;
            var remaining = Math.Max(0, PromptCharLimit - length);
            _counters[index].Text = $"{length}/{PromptCharLimit}";
            _counters[index].Foreground = remaining <= 0
                ? Brush("#FF8D98")
                : remaining <= 50
                    ? Brush("#FFC957")
                    : Brush("#94A9B2BF");
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Detaching first keeps exactly one subscription even when Loaded fires again, as when
            // the view is put back into the tree.
            if (_accountChangedHandler != null)
            {
                AppServices.EnsureAccountState().PropertyChanged -= _accountChangedHandler;
                AppServices.EnsureAccountState().PropertyChanged += _accountChangedHandler;
            }
            await ReevaluateAsync();
        }

        private async Task ReevaluateAsync()
        {
            // Logged in means the session holds a non-blank access token; the gate and the editor
            // panel are always given opposite visibility.
            var session = AppServices.EnsureCoordinator().Session;
            var loggedIn = !string.IsNullOrWhiteSpace(session.AccessTokenOrNull);
            LoginGate.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
            EditorPanel.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;

            var accountKey = loggedIn ? session.AccountIdOrNull ?? "" : null;
            // Same account as last time, or still logged out: current edits are kept and no
            // request is made.
            if (string.Equals(accountKey, _appliedAccountKey, StringComparison.Ordinal))
            {
                return;
            }
            _appliedAccountKey = accountKey;
            // On logout only the key is recorded; the editors keep their text but are hidden, and
            // the next login differs from null and reloads.
            if (accountKey == null)
            {
                return;
            }

            // The previous account's prompts and messages are cleared before loading, so they are
            // not shown if the fetch fails. HydrateAsync uses the same busy guard, so it is
            // skipped while a Refresh or Save is running.
            _editors[0].Text = _editors[1].Text = _editors[2].Text = "";
            SetStatus("");
            SetError("");
            await HydrateAsync();
        }

        private void GoLoginButton_Click(object sender, RoutedEventArgs e)
            => HomeNavigationCoordinator.Shared.ShowSettingsAccount();

        private async Task HydrateAsync()
        {
            await RunGuardedAsync(
                RefreshButton,
                AppL10n.Tr("settings.qe.refresh"),
                AppL10n.Tr("settings.qe.refreshing"),
                async api =>
                {
                    // Fetched values replace the editor contents outright; unsaved local edits are
                    // lost.
                    var settings = await api.GetQuickEchoSettingsAsync(CancellationToken.None);
                    ApplySettings(settings);
                    SetStatus(AppL10n.Tr("settings.qe.synced"));
                });
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
            => await HydrateAsync();

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            await RunGuardedAsync(
                SaveButton,
                AppL10n.Tr("settings.qe.save"),
                AppL10n.Tr("settings.qe.saving"),
                async api =>
                {
                    // The target is sent as zh when the Chinese option is checked and as en
                    // otherwise; the reply is applied back so the controls show what the server
                    // stored.
                    var settings = await api.PutQuickEchoSettingsAsync(
                        TargetZh.IsChecked == true ? "zh" : "en",
                        _editors[0].Text,
                        _editors[1].Text,
                        _editors[2].Text,
                        CancellationToken.None);
                    ApplySettings(settings);
                    SetStatus(AppL10n.Tr("settings.qe.saved"));
                });
        }

        private void ApplySettings(QuickEchoUserSettings settings)
        {
            // Any target other than exactly zh, including null, selects English. Assigning Text
            // raises TextChanged, which refreshes the counters.
            TargetZh.IsChecked = settings.TranslationTarget == "zh";
            TargetEn.IsChecked = settings.TranslationTarget != "zh";
            _editors[0].Text = settings.Personalized1;
            _editors[1].Text = settings.Personalized2;
            _editors[2].Text = settings.Personalized3;
        }

        private void SetStatus(string text)
        {
            // An empty status falls back to the default sync hint.
            SyncHintText.Text = string.IsNullOrEmpty(text) ? AppL10n.Tr("settings.qe.sync.hint") : text;
        }

        private void SetError(string text)
        {
            ErrorText.Text = text;
            // The error text and its divider are shown or hidden together.
            var visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            ErrorText.Visibility = visibility;
            ErrorDivider.Visibility = visibility;
        }

        private async Task RunGuardedAsync(Button button, string idleTitle, string busyTitle, Func<ApiClient, Task> action)
        {
            // When busy, the call returns at once and awaiting it completes without any request or
            // message.
            if (_busy) return;
            _busy = true;
            RefreshButton.IsEnabled = SaveButton.IsEnabled = false;
            button.Content = busyTitle;
            SetError("");
            try
            {
                // A new ApiClient is built per request. It reads the base URL from an environment
                // variable with a fixed fallback, reads the access token lazily at call time, and
                // is handed the coordinator's forced token refresh.
                var coordinator = AppServices.EnsureCoordinator();
                var baseUrl = Environment.GetEnvironmentVariable("LORMETRO_API_BASE_URL") ?? "https://api.voice-backend.example";
                var api = new ApiClient(
                    AppServices.SharedHttp,
                    baseUrl,
                    () => coordinator.Session.AccessTokenOrNull,
                    ct => coordinator.ForceRefreshTokenAsync(ct));
                await action(api);
            }
            catch (ApiError ex)
            {
                // Server-reported errors show their own message, while any other exception shows a
                // fixed generic message; both are logged.
                Logger.Warn("settings_quick_echo_fail error=" + ex.Message);
                SetError(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Warn("settings_quick_echo_fail error=" + ex.Message);
                SetError("操作失败，请稍后再试。");
            }
            finally
            {
                // The guard, the button title and both buttons are restored even after a failure.
                _busy = false;
                button.Content = idleTitle;
                RefreshButton.IsEnabled = SaveButton.IsEnabled = true;
            }
        }

        private static FontFamily Zpix => PixelType.CnFont;

        private static FontFamily Mono => PixelType.NumFont;

        /// <summary>
        /// Parses a hex colour string with ColorConverter; every call builds a new brush.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        /// <summary>
        /// PART_ContentHost is the name TextBox looks for to host its text. The Border draws the
        /// rounded corners and forwards the editor's background, border and padding.
        /// </summary>
        private static ControlTemplate BuildInputSurfaceTemplate()
        {
            return (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"TextBox\">" +
                "  <Border CornerRadius=\"14\"" +
                "          Background=\"{TemplateBinding Background}\"" +
                "          BorderBrush=\"{TemplateBinding BorderBrush}\"" +
                "          BorderThickness=\"{TemplateBinding BorderThickness}\"" +
                "          Padding=\"{TemplateBinding Padding}\">" +
                "    <ScrollViewer x:Name=\"PART_ContentHost\" Focusable=\"False\"" +
                "                  HorizontalScrollBarVisibility=\"Hidden\"" +
                "                  VerticalScrollBarVisibility=\"{TemplateBinding VerticalScrollBarVisibility}\"/>" +
                "  </Border>" +
                "</ControlTemplate>");
        }
    }
}
