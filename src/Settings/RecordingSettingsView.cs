/*
 * Displays recording state and hotkeys from a SettingsViewModel taken from the DataContext, and
 * forwards the start/stop and microphone-refresh buttons to it. BindVm attaches to the current
 * view model on Loaded and on every DataContext change, then redraws everything. After that,
 * PropertyChanged notifications redraw only the part whose property changed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PeldeNor.Localization;
using PeldeNor.Shared;

namespace PeldeNor.Settings
{
    /// <summary>
    /// 「录制」页：录制状态与开关、触发键 / 回声面板热键展示、本地麦克风列表刷新。
    /// </summary>
    public partial class RecordingSettingsView : UserControl
    {
        /// <summary>
        /// View model whose PropertyChanged is currently subscribed; null until a SettingsViewModel
        /// appears as DataContext.
        /// </summary>
        private SettingsViewModel? _vm;

        public RecordingSettingsView()
        {
            InitializeComponent();
            StatusLabel.Text = AppL10n.Tr("settings.rec.status");
            TriggerLabel.Text = AppL10n.Tr("settings.rec.trigger");
            TriggerHint.Text = AppL10n.Tr("settings.rec.windows.trigger.hint");
            EchoPanelLabel.Text = AppL10n.Tr("settings.rec.echoPanel");
            PanelHotkeyHint.Text = AppL10n.Tr("settings.rec.windows.panelHotkey.hint");
            InputDeviceLabel.Text = AppL10n.Tr("settings.rec.inputDevice");
            InputDeviceHint.Text = AppL10n.Tr("settings.rec.inputDevice.hint");
            RefreshDevicesLabel.Text = AppL10n.Tr("settings.rec.refreshDevices");
            RefreshDevicesHint.Text = AppL10n.Tr("settings.rec.refreshDevices.hint");
            RefreshButtonL10n.Content = AppL10n.Tr("settings.rec.refresh");
            // Rebinding on DataContext change lets the view follow a replaced view model without
            // being reloaded.
            DataContextChanged += (_, _) => BindVm();
        }

        private void OnLoaded(object sender, RoutedEventArgs e) => BindVm();

        private void BindVm()
        {
            // Subscribes only when the view model actually changed, detaching the previous one
            // first, so repeated calls never add a second handler. A context that is not a
            // SettingsViewModel leaves the old binding in place.
            if (DataContext is SettingsViewModel vm && !ReferenceEquals(_vm, vm))
            {
                if (_vm != null)
                {
                    _vm.PropertyChanged -= OnVmPropertyChanged;
                }
                _vm = vm;
                _vm.PropertyChanged += OnVmPropertyChanged;
            }
            // Redraws on every call, even when the view model is unchanged.
            RefreshKbd();
            RefreshRecordingStatus();
        }

        private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Hotkey text changes rebuild only the key pills, and recording state changes redraw
            // only the status row; other properties are ignored.
            if (e.PropertyName == nameof(SettingsViewModel.RecordingTriggerText)
                || e.PropertyName == nameof(SettingsViewModel.QuickEchoShortcutText))
            {
                RefreshKbd();
                return;
            }
            if (e.PropertyName == nameof(SettingsViewModel.IsRecording)
                || e.PropertyName == nameof(SettingsViewModel.RecordingStatusText))
            {
                RefreshRecordingStatus();
            }
        }

        private void RefreshRecordingStatus()
        {
            if (_vm == null) return;
            // While recording, the dot uses the warning colour and the button offers stop in
            // danger style; when idle, the dot is positive and the button offers start in accent
            // style.
            var recording = _vm.IsRecording;
            StatusDot.Fill = new SolidColorBrush(recording
                ? DesktopSurfacePalette.Warning
                : DesktopSurfacePalette.Positive);
            StatusText.Text = _vm.RecordingStatusText;
            ToggleRecordingButton.Content = AppL10n.Tr(recording ? "settings.rec.stop" : "settings.rec.start");
            ToggleRecordingButton.Style = recording
                ? DesktopSurfaceButtonStyles.SmallDanger
                : DesktopSurfaceButtonStyles.SmallAccent;
        }

        /// <summary>
        /// Does nothing when no view model is bound.
        /// </summary>
        private void ToggleRecordingButton_Click(object sender, RoutedEventArgs e)
            => _vm?.ToggleRecording();

        // 按 '+' 和空格分词组成按键药丸。
        private static string[] SplitKeys(string? text)
            => (text ?? string.Empty).Split(new[] { '+', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);

        private void RefreshKbd()
        {
            if (_vm == null) return;
            // For example, "Ctrl + Shift+K" becomes Ctrl, Shift, K, because the empty pieces
            // around spaced '+' signs are dropped; null text gives no pills.
            TriggerKbd.ItemsSource = SplitKeys(_vm.RecordingTriggerText);
            EchoPanelKbd.ItemsSource = SplitKeys(_vm.QuickEchoShortcutText);
        }

        private void RefreshMicButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads DataContext directly, so this works even before BindVm has stored a view
            // model.
            if (DataContext is SettingsViewModel vm)
            {
                vm.RefreshMicList();
            }
        }
    }
}
