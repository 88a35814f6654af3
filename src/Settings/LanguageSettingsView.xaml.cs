/*
 * Lets the user pick the app language from four options (system, Simplified Chinese, English,
 * Korean), writes the choice to AppL10n.Preferred, logs it and re-translates this panel's three
 * texts. The picker items are added once in the constructor. On Loaded the current preference is
 * mapped to an index under the _loading guard, so setting the index is not treated as a user
 * choice. The picker's own item labels keep the language they were created in.
 */
using System.Windows;
using System.Windows.Controls;
using PeldeNor.Localization;
using PeldeNor.Util;

namespace PeldeNor.Settings
{
    /// <summary>
    /// 🌐 语言偏好设置：选择后保存偏好并刷新本面板文案；
    /// 其余已打开的界面不会热更新，需重新打开后生效。
    /// </summary>
    public partial class LanguageSettingsView : UserControl
    {
        /// <summary>
        /// True only while OnLoaded sets SelectedIndex, so the SelectionChanged that this raises is
        /// ignored.
        /// </summary>
        private bool _loading;

        public LanguageSettingsView()
        {
            InitializeComponent();
            TitleText.Text = AppL10n.Tr("settings.language.title");
            HintText.Text = AppL10n.Tr("settings.language.hint");
            RestartHintText.Text = AppL10n.Tr("settings.language.restart.hint");
            LanguagePicker.Items.Add(new ComboBoxItem { Content = AppL10n.Tr("settings.language.system"), Tag = AppLanguage.System });
            LanguagePicker.Items.Add(new ComboBoxItem { Content = AppL10n.Tr("settings.language.zhHans"), Tag = AppLanguage.ZhHans });
            LanguagePicker.Items.Add(new ComboBoxItem { Content = AppL10n.Tr("settings.language.en"), Tag = AppLanguage.En });
            LanguagePicker.Items.Add(new ComboBoxItem { Content = AppL10n.Tr("settings.language.ko"), Tag = AppLanguage.Ko });
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _loading = true;
            // The indexes must match the Add order in the constructor; System and any unlisted
            // value map to 0.
            LanguagePicker.SelectedIndex = AppL10n.Preferred switch
            {
                AppLanguage.ZhHans => 1,
                AppLanguage.En => 2,
                AppLanguage.Ko => 3,
                _ => 0,
            };
            _loading = false;
        }

        private void LanguagePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }

            // The language comes from the item's Tag; an item without an AppLanguage tag changes
            // nothing.
            if (LanguagePicker.SelectedItem is ComboBoxItem item && item.Tag is AppLanguage newPref)
            {
                AppL10n.Preferred = newPref;
                Logger.Info($"settings_language_changed preferred={AppL10n.Preferred}");
                RefreshLocalizedTexts();
            }
        }

        private void RefreshLocalizedTexts()
        {
            TitleText.Text = AppL10n.Tr("settings.language.title");
            HintText.Text = AppL10n.Tr("settings.language.hint");
            RestartHintText.Text = AppL10n.Tr("settings.language.restart.hint");
        }
    }
}
