using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace PeldeNor.Home.Onboarding;

/// <summary>
/// Native chrome shown while onboarding is active: the step counter, the
/// Skip action and the current step's view. A UserControl (not a Window) so the shell's own title bar stays
/// visible and usable.
/// </summary>
public partial class OnboardingHostView : UserControl, INotifyPropertyChanged
{
    private readonly OnboardingCoordinator _coordinator = OnboardingCoordinator.Shared;

    public OnboardingHostView()
    {
        InitializeComponent();
        // Bindings in the XAML resolve against this control, so StepCounter must raise its own
        // change notification.
        DataContext = this;
        _coordinator.PropertyChanged += OnCoordinatorChanged;
        ShowStep();
    }

    private void ShowStep()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(ShowStep);
            return;
        }
        var key = Globe.ModifierTriggerOptionStore.SelectedOption.ShortDisplayName;
        StepHost.Content = _coordinator.CurrentStep switch
        {
            OnboardingStep.Welcome => TextStep("onboard.s1.eyebrow", "onboard.s1.title", Localization.AppL10n.Tr("onboard.s1.subtitle"), "onboard.s1.next"),
            OnboardingStep.PermissionMicrophone => new PermissionView(),
            OnboardingStep.HotkeyDemo => new HotkeyView(),
            OnboardingStep.FirstRecording => new FirstRecordingView(),
            OnboardingStep.TextInsertion => TextStep("onboard.s5ask.eyebrow", "onboard.s5ask.title",
                string.Format(Localization.AppL10n.Tr("onboard.s5ask.hint"), key) + "\n\n" +
                string.Format(Localization.AppL10n.Tr("onboard.s5ask.placeholder_fmt"), key, key), "onboard.s5ask.next", withTryBox: true),
            OnboardingStep.QuickEchoEntry => new QuickEchoEntryView(),
            OnboardingStep.Completion => new CompletionView(),
            _ => null,
        };
    }

    /// <summary>A step that is only its texts and Next (Welcome, TextInsertion).</summary>
    private UIElement TextStep(string eyebrowKey, string titleKey, string body, string nextKey, bool withTryBox = false)
    {
        var stack = new StackPanel { Margin = new Thickness(32), MaxWidth = 560 };
        stack.Children.Add(new TextBlock { Text = Localization.AppL10n.Tr(eyebrowKey), Opacity = 0.7 });
        stack.Children.Add(new TextBlock { Text = Localization.AppL10n.Tr(titleKey), FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 8) });
        stack.Children.Add(new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap });
        // The box gives the dictated or answered text a place to land.
        if (withTryBox) stack.Children.Add(new TextBox { MinHeight = 80, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) });
        var next = new Button { Content = Localization.AppL10n.Tr(nextKey), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 16, 0, 0) };
        next.Click += (_, _) => _coordinator.Next();
        stack.Children.Add(next);
        return stack;
    }

    public OnboardingStep CurrentStep => _coordinator.CurrentStep;

    // Native progress counter over the main sequence.
    public string StepCounter
    {
        get
        {
            // A step outside the main sequence gives -1 here, which shows as step 01 rather than
            // 00.
            int idx = OnboardingCoordinator.MainSequence.ToList().IndexOf(_coordinator.CurrentStep);
            int current = idx >= 0 ? idx + 1 : 1;
            int total = OnboardingCoordinator.MainSequence.Count;
            // Both numbers are zero-padded to two digits, e.g. step 3 of 7 reads "03 / 07"; 10 and
            // above print as-is.
            return Two(current) + " / " + Two(total);
        }
    }

    private void OnSkipClick(object sender, RoutedEventArgs e) => _coordinator.FinishNow();

    private void OnCoordinatorChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only step changes matter; both CurrentStep and the derived StepCounter are re-raised so
        // the counter text refreshes.
        if (e.PropertyName == nameof(OnboardingCoordinator.CurrentStep))
        {
            Raise(nameof(CurrentStep));
            Raise(nameof(StepCounter));
            ShowStep();
        }
    }

    private static string Two(int n) => n >= 10 ? n.ToString() : "0" + n;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string name = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Display strings for the hotkey capsule. Every key in the copy tracks the
/// currently selected trigger option instead of a hardcoded key.
/// </summary>
internal static class OnboardingTriggerCopy
{
    /// <summary>Hold-to-talk title line, e.g. "⌥ 一次开始/停止说话 · ⌥ + Alt 开九宫格".</summary>
    public static string HotkeyTitle(Globe.ModifierTriggerOption option)
    {
        string k = DisplayKey(option);
        return $"{k} 一次开始/停止说话 · {k} + Alt 开九宫格";
    }

    /// <summary>Quick-echo title line, e.g. "⌥ + Alt 打开九宫格 · 9 种能力".</summary>
    public static string QuickEchoTitle(Globe.ModifierTriggerOption option) =>
        $"{DisplayKey(option)} + Alt 打开九宫格 · 9 种能力";

    // The option's own short display name; the default option when none is given.
    private static string DisplayKey(Globe.ModifierTriggerOption option) =>
        (option ?? Globe.ModifierTriggerOption.Default).ShortDisplayName;
}
