/*
 * Executes one frame of EchoCmd draw commands onto a WPF DrawingContext. Each command's op picks a
 * primitive, and the operands a to f mean different things per op. Color comes from the low 24
 * bits of rgb, combined with a running alpha register. Save and Restore keep two stacks: one of
 * alpha values and one of per-level transform push counts, so a Restore pops only the transforms
 * pushed since its matching Save. A finally block pops any transforms still pushed, so the
 * caller's context ends at the same depth it started.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace PeldeNor.Pet;

/// <summary>
/// 执行 EchoCmd 显示列表的 WPF 渲染器。
/// 把各绘制原语映射成 DrawingContext 调用；保存-恢复栈同时还原 alpha 寄存器与变换。
///
/// 颜色：命令 rgb 的 RGB（>>16/8/0）叠本帧 alpha 寄存器。
/// </summary>
internal static class EchobarCanvasRenderer
{
    /// <summary>
    /// Created once and shared by every Text command, which draws it at size 8 with pixelsPerDip 1.
    /// </summary>
    private static readonly Typeface PixelTypeface = new(
        new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Normal,
        FontStretches.Normal);

    /// <summary>执行一帧命令到 dc。</summary>
    public static void Execute(DrawingContext dc, EchoCmd[] cmds)
    {
        // A null or empty frame draws nothing and pushes no transforms.
        if (cmds is null || cmds.Length == 0) return;

        float alpha = 1f; // 本帧 alpha 寄存器
        var alphaStack = new Stack<float>();
        // dc 变换栈深度：save 时记下 dc.Push 计数，restore 弹同样贴数
        var transformStack = new Stack<int>();
        // pushCount is every transform this call has pushed on dc, and it is what finally must
        // undo. localPushes counts only those pushed since the latest Save.
        int pushCount = 0;
        int localPushes = 0;
        try
        {
            foreach (var cmd in cmds)
            {
                // The color is built for every command, even ops that ignore it. Alpha is applied
                // later, per primitive.
                var c = ColorFromRgb(cmd.rgb);
                var x = cmd.a;
                var y = cmd.b;
                switch ((EchoOp)cmd.op)
                {
                    // Clear draws nothing in this renderer.
                    case EchoOp.Clear: break;
                    case EchoOp.Pixel:
                        // A 1x1 filled rectangle in the current coordinate space, so an active
                        // Scale enlarges it.
                        dc.DrawRectangle(BrushOf(c, alpha), null, new Rect(x, y, 1, 1));
                        break;
                    case EchoOp.Rect:
                        dc.DrawRectangle(BrushOf(c, alpha), null, new Rect(x, y, cmd.c, cmd.d));
                        break;
                    case EchoOp.StrokeRect:
                        dc.DrawRectangle(null, PenOf(c, alpha, 1), new Rect(x, y, cmd.c, cmd.d));
                        break;
                    case EchoOp.Ring:
                    {
                        // Ring multiplies its own cmd.alpha by the register, then clamps to 0..1.
                        // For example, 0.5 × 0.8 = 0.4. The radius cmd.c is used for both axes.
                        float a = Clamp01(cmd.alpha * alpha);
                        dc.DrawEllipse(null, PenOf(c, a, 1),
                            new Point(x, y), cmd.c, cmd.c);
                        break;
                    }
                    case EchoOp.Gradient:
                    {
                        // radial gradient from color (alpha·) at center to transparent
                        var stops = new GradientStopCollection
                        {
                            new GradientStop(WithAlpha(c, alpha), 0),
                            new GradientStop(WithAlpha(c, 0), 1),
                        };
                        // The floor of 0.01 keeps the ellipse valid when cmd.c is zero or
                        // negative.
                        double r = Math.Max(0.01, cmd.c);
                        // Brush coordinates are relative to the ellipse bounds. Center 0.5 with
                        // radius 0.5 therefore spans the whole ellipse, fading from register alpha
                        // at the middle to 0 at the rim.
                        var brush = new RadialGradientBrush
                        {
                            GradientOrigin = new Point(0.5, 0.5),
                            Center = new Point(0.5, 0.5),
                            RadiusX = 0.5,
                            RadiusY = 0.5,
                        };
                        brush.GradientStops = stops;
                        brush.Freeze();
                        dc.DrawEllipse(brush, null, new Point(x, y), r, r);
                        break;
                    }
                    case EchoOp.Save:
                        alphaStack.Push(alpha);
                        // Stores the enclosing level's push count and starts a fresh count for the
                        // new level.
                        transformStack.Push(localPushes);
                        localPushes = 0;
                        break;
                    case EchoOp.Restore:
                        // A Restore with no matching Save pops no transforms here; the finally
                        // block pops them at the end.
                        if (transformStack.Count > 0)
                        {
                            // Pops only this level's transforms, and the pushCount guard stops it
                            // from popping more than this call pushed. Example: Save, Translate,
                            // Scale, Restore pops 2, then brings back the outer level's count.
                            for (int k = 0; k < localPushes && pushCount > 0; k++)
                            {
                                dc.Pop();
                                pushCount--;
                            }
                            localPushes = transformStack.Pop();
                        }
                        // Alpha is restored independently of the transform stack, so an unmatched
                        // Restore keeps the current alpha.
                        if (alphaStack.Count > 0) alpha = alphaStack.Pop();
                        break;
                    case EchoOp.Scale:
                        dc.PushTransform(new ScaleTransform(cmd.a, cmd.b));
                        pushCount++;
                        localPushes++;
                        break;
                    case EchoOp.Translate:
                        dc.PushTransform(new TranslateTransform(cmd.a, cmd.b));
                        pushCount++;
                        localPushes++;
                        break;
                    case EchoOp.Rotate:
                        // cmd.a is in radians and RotateTransform takes degrees, so π/2 becomes
                        // 90. The rotation is about the origin of the current space.
                        dc.PushTransform(new RotateTransform(cmd.a * 180.0 / Math.PI));
                        pushCount++;
                        localPushes++;
                        break;
                    case EchoOp.Alpha:
                        // Alpha replaces the register rather than multiplying into it; only Ring
                        // multiplies.
                        alpha = Clamp01((float)cmd.a);
                        break;
                    case EchoOp.Text:
                    {
                        var s = TextOf(cmd.text);
                        if (s.Length == 0) break;
                        var ft = new FormattedText(s, CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight, PixelTypeface, 8, BrushOf(c, alpha), 1);
                        // y 是 baseline
                        dc.DrawText(ft, new Point(x, y - ft.Baseline));
                        break;
                    }
                    case EchoOp.Triangle:
                    {
                        var geo = new StreamGeometry();
                        using (var ctx = geo.Open())
                        {
                            // The vertices are (a,b), (c,d) and (e,f). The figure is closed and
                            // filled, and with no pen its edges are never stroked.
                            ctx.BeginFigure(new Point(cmd.a, cmd.b), isFilled: true, isClosed: true);
                            ctx.LineTo(new Point(cmd.c, cmd.d), false, false);
                            ctx.LineTo(new Point(cmd.e, cmd.f), false, false);
                        }
                        geo.Freeze();
                        dc.DrawGeometry(BrushOf(c, alpha), null, geo);
                        break;
                    }
                }
            }
        }
        finally
        {
            // 无论是否提前返回/抛出，把所有平衡栈还原出去，避免破坏外层 DrawingContext
            for (int k = 0; k < pushCount; k++) dc.Pop();
        }
    }

    private static Color ColorFromRgb(uint rgb)
    {
        // For example, 0x336699 gives r 0x33, g 0x66 and b 0x99. Bits above 24 are ignored.
        byte r = (byte)((rgb >> 16) & 0xFF);
        byte g = (byte)((rgb >> 8) & 0xFF);
        byte b = (byte)(rgb & 0xFF);
        return Color.FromRgb(r, g, b);
    }

    private static Color WithAlpha(Color c, float alpha)
        => Color.FromArgb((byte)(Clamp01(alpha) * 255), c.R, c.G, c.B);

    private static Brush BrushOf(Color c, float alpha)
    {
        var b = new SolidColorBrush(WithAlpha(c, alpha));
        // Freezing makes the brush immutable, so WPF skips change tracking for these per-command
        // objects.
        b.Freeze();
        return b;
    }

    private static System.Windows.Media.Pen PenOf(Color c, float alpha, double thickness)
    {
        var p = new System.Windows.Media.Pen(BrushOf(c, alpha), thickness);
        p.Freeze();
        return p;
    }

    private static float Clamp01(float v) => v < 0 ? 0 : (v > 1 ? 1 : v);

    /// <summary>C 端 char text[] → 当前 C 字符串（无 \0 退全长）。</summary>
    private static string TextOf(byte[]? text)
    {
        // Decodes as UTF-8 up to the first zero byte; if there is none, the whole array is used.
        if (text is null) return string.Empty;
        int len = 0;
        while (len < text.Length && text[len] != 0) len++;
        if (len == 0) return string.Empty;
        return System.Text.Encoding.UTF8.GetString(text, 0, len);
    }
}
