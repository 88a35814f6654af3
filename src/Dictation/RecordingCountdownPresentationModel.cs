/*
 * Maps a remaining-seconds count to the capsule's display model, with no WPF types involved.
 * FromSeconds clamps negative input to zero, tests it against the urgent threshold, and picks the
 * number and stroke colors as a matched pair. The explicit constructor and Deconstruct keep the
 * same parameter order, so positional construction and deconstruction line up. Because the model
 * is a record, two models with equal values compare equal.
 */
namespace PeldeNor.Dictation;

/// <summary>
/// 录音时长倒计时胶囊的展示模型（纯函数、无平台依赖）：
/// 普通 = #13DDEC 数字 + #9913DDEC 描边；≤3s 紧迫 = #FF007A 数字 + #B3FF007A 描边。
/// 颜色以 "#RRGGBB" / "#AARRGGBB" 字符串表达；View 层按需转 Brush。
/// </summary>
public sealed record RecordingCountdownPresentationModel
{
    /// <summary>倒计时数字（秒）。</summary>
    public int Seconds { get; init; }
    /// <summary>显示用秒数字符串。</summary>
    public string NumberText { get; init; }
    /// <summary>文案第一行（如「秒后」）。</summary>
    public string FirstLineText { get; init; }
    /// <summary>文案第二行（如「自动结束」）。</summary>
    public string SecondLineText { get; init; }
    /// <summary>数字与整体是否处于紧迫态（≤3s）。</summary>
    public bool IsUrgent { get; init; }
    /// <summary>数字颜色（"#RRGGBB" / "#AARRGGBB"）。</summary>
    public string NumberColorHex { get; init; }
    /// <summary>描边颜色（"#RRGGBB" / "#AARRGGBB"）。</summary>
    public string StrokeColorHex { get; init; }

    /// <summary>
    /// The threshold is inclusive: 3 seconds is urgent and 4 seconds is normal.
    /// </summary>
    public const int UrgentThresholdSeconds = 3;
    public const string NormalNumberColor = "#13DDEC";
    public const string NormalStrokeColor = "#9913DDEC";
    public const string UrgentNumberColor = "#FF007A";
    public const string UrgentStrokeColor = "#B3FF007A";

    /// <summary>
    /// The parameter names match the property names, so the named arguments in FromSeconds map
    /// one-to-one onto properties.
    /// </summary>
    public RecordingCountdownPresentationModel(
        int Seconds,
        string NumberText,
        string FirstLineText,
        string SecondLineText,
        bool IsUrgent,
        string NumberColorHex,
        string StrokeColorHex)
    {
        this.Seconds = Seconds;
        this.NumberText = NumberText;
        this.FirstLineText = FirstLineText;
        this.SecondLineText = SecondLineText;
        this.IsUrgent = IsUrgent;
        this.NumberColorHex = NumberColorHex;
        this.StrokeColorHex = StrokeColorHex;
    }

    /// <summary>负数按 0；≤3s 走紧迫态，其余走常态。</summary>
    public static RecordingCountdownPresentationModel FromSeconds(int seconds)
    {
        // For example, -2 becomes 0, which gives NumberText "0", and since 0 is at most 3 it is
        // shown in the urgent state.
        var clamped = seconds < 0 ? 0 : seconds;
        // For example, 10 gives IsUrgent false with the normal color pair, and 3 gives IsUrgent
        // true with the urgent pair; both colors always follow this one flag.
        var urgent = clamped <= UrgentThresholdSeconds;
        return new RecordingCountdownPresentationModel(
            Seconds: clamped,
            NumberText: clamped.ToString(),
            FirstLineText: "秒后",
            SecondLineText: "自动结束",
            IsUrgent: urgent,
            NumberColorHex: urgent ? UrgentNumberColor : NormalNumberColor,
            StrokeColorHex: urgent ? UrgentStrokeColor : NormalStrokeColor);
    }

    /// <summary>
    /// Fields come out in the same order the constructor takes them, so a tuple pattern such as var
    /// (s, text, l1, l2, u, n, st) = model works.
    /// </summary>
    public void Deconstruct(
        out int Seconds,
        out string NumberText,
        out string FirstLineText,
        out string SecondLineText,
        out bool IsUrgent,
        out string NumberColorHex,
        out string StrokeColorHex)
    {
        Seconds = this.Seconds;
        NumberText = this.NumberText;
        FirstLineText = this.FirstLineText;
        SecondLineText = this.SecondLineText;
        IsUrgent = this.IsUrgent;
        NumberColorHex = this.NumberColorHex;
        StrokeColorHex = this.StrokeColorHex;
    }
}
