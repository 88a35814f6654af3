/*
 * Drives the onboarding practice step, where the user presses the trigger key, speaks, and should
 * see dictated text appear in a practice box. On load it shows the selected trigger key and keeps
 * it current through the option store's change event. It also focuses the practice box and
 * subscribes to the recording lifecycle bus; unload removes both subscriptions. Recording events
 * and text appearing in the box both go through ShowStatus. ShowStatus sets the feedback message
 * and restyles the feedback strip and the practice box as either success or progress.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using PeldeNor.Dictation;
using PeldeNor.Globe;
using PeldeNor.Localization;
using Microsoft.Win32;

namespace PeldeNor.Home.Onboarding;

public partial class FirstRecordingView : UserControl
{
    /// <summary>
    /// Bus subscription handle, held between Loaded and Unloaded; the ??= in Loaded keeps a
    /// repeated Loaded from subscribing twice.
    /// </summary>
    private IDisposable? _busObserver;

    public FirstRecordingView()
    {
        InitializeComponent();
        BackText.Text = AppL10n.Tr("onboard.windows.back");
        NextText.Text = AppL10n.Tr("onboard.s4.next");
        EyebrowText.Text = AppL10n.Tr("onboard.s4.eyebrow");
        FirstRecordingTitleText.Text = AppL10n.Tr("onboard.s4.title");
        PressLabelText.Text = AppL10n.Tr("onboard.s4.pressLabel");
        ToSpeakText.Text = AppL10n.Tr("onboard.s4.toSpeak");
        HintText.Text = AppL10n.Tr("onboard.s4.hint");
        YouSayText.Text = AppL10n.Tr("onboard.s4.youSay");
        ExampleText.Text = "“" + AppL10n.Tr("onboard.s4.example") + "”";
        TextHereText.Text = AppL10n.Tr("onboard.s4.textHere");
        TypingPlaceholderText.Text = AppL10n.Tr("onboard.s4.placeholder");
        Loaded += FirstRecordingView_Loaded;
        Unloaded += FirstRecordingView_Unloaded;
    }

    private void NextButton_Click(object sender, RoutedEventArgs e) => OnboardingCoordinator.Shared.Next();

    private void BackButton_Click(object sender, RoutedEventArgs e) => OnboardingCoordinator.Shared.Back();

    private void TypingBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Whitespace-only text hides the placeholder but does not count as success in the check
        // below.
        TypingPlaceholderText.Visibility = string.IsNullOrEmpty(TypingBox.Text)
            ? Visibility.Visible : Visibility.Collapsed;
        // 真用户在输入框里看到文字 = ASR + 注入端到端通了（录音事件观察不到听写结果时的兜底）。
        if (!string.IsNullOrWhiteSpace(TypingBox.Text))
            ShowStatus("✓ 成功！文字已经打进来了，点「下一步」继续", true);
    }

    private void ApplyTriggerOption(ModifierTriggerOption option)
    {
        // When called off the UI thread, the method re-runs itself synchronously on the dispatcher
        // before touching the control.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => ApplyTriggerOption(option)); return; }
        TriggerKeyText.Text = option.DisplayName;
    }

    private void FirstRecordingView_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyTriggerOption(ModifierTriggerOptionStore.SelectedOption);
        // Removing before adding leaves exactly one handler, even when Loaded runs again after the
        // view re-enters the tree.
        ModifierTriggerOptionStore.SelectedOptionChanged -= ApplyTriggerOption;
        ModifierTriggerOptionStore.SelectedOptionChanged += ApplyTriggerOption;
        TypingBox.Focus();
        _busObserver ??= RecordingLifecycleBus.Shared.Subscribe(OnRecordingEvent);
    }

    private void FirstRecordingView_Unloaded(object sender, RoutedEventArgs e)
    {
        ModifierTriggerOptionStore.SelectedOptionChanged -= ApplyTriggerOption;
        // Disposing ends the bus subscription so recording events stop reaching this view once it
        // is unloaded; clearing the field lets the next Loaded subscribe again.
        _busObserver?.Dispose();
        _busObserver = null;
    }

    // 录音进度直接打到反馈条。
    private void OnRecordingEvent(RecordingLifecycleEvent ev)
    {
        switch (ev)
        {
            case RecordingStartedEvent:
                ShowStatus("🎤 正在聆听……说完再按一下 " + ModifierTriggerOptionStore.SelectedOption.ShortDisplayName + " 结束", false);
                break;
            case RecordingStoppedEvent:
                ShowStatus("正在识别你说的话……", false);
                break;
            case TextInsertedEvent ins:
                // 非引导注入产物（quick_echo_route 占位）不算，也不覆盖已有提示。
                if (ins.Payload.AppName != "<quick_echo_route>" && string.IsNullOrWhiteSpace(TypingBox.Text))
                    ShowStatus("识别完成。若下方练习框里没出现文字，点一下下方框，再按一次触发键说话", false);
                break;
            case AbortEvent:
                ShowStatus("本次录音取消了，再按一下试试", false);
                break;
        }
    }

    private void ShowStatus(string text, bool success)
    {
        // Same dispatcher pattern as ApplyTriggerOption, because bus events may arrive from other
        // threads.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => ShowStatus(text, success)); return; }
        StatusFeedbackText.Text = text;
        // One base colour per state; the border and background below reuse its RGB with partial
        // alpha, and the background is the fainter of the two.
        var color = success ? Color.FromRgb(0x34, 0xD3, 0x99) : Color.FromRgb(0x12, 0xE6, 0xF0);
        StatusFeedbackText.Foreground = new SolidColorBrush(color);
        StatusFeedbackBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(0x8C, color.R, color.G, color.B));
        StatusFeedbackBorder.Background = new SolidColorBrush(Color.FromArgb(0x1F, color.R, color.G, color.B));
        StatusFeedbackBorder.Visibility = Visibility.Visible;

        // 成功时练习框切亮态
        if (success)
        {
            TypingFieldBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(0xCC, 0x34, 0xD3, 0x99));
            TypingFieldBorder.BorderThickness = new Thickness(2);
            TypingFieldBorder.Effect = new DropShadowEffect { Color = Color.FromRgb(0x34, 0xD3, 0x99), BlurRadius = 16, ShadowDepth = 0, Opacity = 0.5 };
        }
        else
        {
            // A non-success call resets the box to its thin border and removes the glow, so a
            // later progress event undoes an earlier success highlight.
            TypingFieldBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(0x1A, 0x82, 0xAA, 0xDC));
            TypingFieldBorder.BorderThickness = new Thickness(1);
            TypingFieldBorder.Effect = null;
        }
    }
}
