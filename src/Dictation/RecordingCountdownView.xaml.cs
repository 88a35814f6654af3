/*
 * Renders the countdown capsule from a RecordingCountdownPresentationModel. The constructor sets
 * the text and an initial state; after that, each SetSeconds call builds a new model through
 * FromSeconds and Apply copies its text and colors onto the named elements. The hex colors become
 * new frozen brushes on every update.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PeldeNor.Localization;

namespace PeldeNor.Dictation;

/// <summary>
/// 录音倒计时胶囊视图：紧凑圆角胶囊（120×48）= 左侧大号倒计时数字 +
/// 右侧两行小字文案（「秒后 / 自动结束」）。
/// 模型逻辑见 RecordingCountdownPresentationModel。
/// </summary>
public partial class RecordingCountdownView : UserControl
{
    /// <summary>视图固定尺寸：120×48 px。</summary>
    public static readonly System.Windows.Size ContentSize = new(120, 48);

    public RecordingCountdownView()
    {
        InitializeComponent();

        // 文案本地化（静态文案，按 UI 语言设一次）。
        FirstLineText.Text = AppL10n.Tr("rec.windows.countdown.secondsSuffix");
        SecondLineText.Text = AppL10n.Tr("rec.windows.countdown.autoStop");

        // 初始展示默认间隔（warn 秒数）。
        Apply(RecordingCountdownPresentationModel.FromSeconds(RecordingMaxDurationCoordinator.CountdownWarnSeconds));
    }

    /// <summary>以剩余秒数调用，刷新展示。</summary>
    public void SetSeconds(int seconds)
    {
        // Negative input shows as 0, because FromSeconds clamps it.
        Apply(RecordingCountdownPresentationModel.FromSeconds(seconds));
    }

    private void Apply(RecordingCountdownPresentationModel model)
    {
        SecondsText.Text = model.NumberText;
        FirstLineText.Text = model.FirstLineText;
        SecondLineText.Text = model.SecondLineText;
        SecondsText.Foreground = BrushFromHex(model.NumberColorHex);
        var stroke = BrushFromHex(model.StrokeColorHex);
        RootBorder.BorderBrush = stroke;
    }

    private static System.Windows.Media.Brush BrushFromHex(string hex)
    {
        // BrushConverter parses both #RRGGBB and #AARRGGBB strings. Freezing the new brush makes
        // it immutable, and the CanFreeze check avoids the exception that Freeze throws on brushes
        // that cannot be frozen.
        var brush = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(hex)!;
        if (brush.CanFreeze) brush.Freeze();
        return brush;
    }
}
