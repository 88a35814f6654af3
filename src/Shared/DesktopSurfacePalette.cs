/*
 * Holds the app's color tokens as Color values built from RGB bytes and a fractional alpha. It
 * also offers helpers that turn colors into frozen SolidColorBrush objects. Several tokens simply
 * reuse another token's value: BrandRed equals AccentSecondary, and Info equals Accent. A few
 * commonly used brushes are built once and kept in static fields so they can be reused.
 */
using System;
using System.Windows.Media;

namespace PeldeNor.Shared;

public static class DesktopSurfacePalette
{
    private static Color Rgb(byte r, byte g, byte b)
    {
        return Color.FromRgb(r, g, b);
    }

    /// <summary>
    /// Turns a 0–1 alpha into a byte by rounding alpha × 255. For example, 0.72 gives 183.6,
    /// rounded to 184, and 0.58 gives 147.9, rounded to 148.
    /// </summary>
    public static Color Rgba(byte r, byte g, byte b, double alpha)
    {
        return Color.FromArgb(
            (byte)Math.Round(alpha * 255.0),
            r, g, b);
    }

    /// <summary>
    /// Static readonly fields initialize in the order they appear. Any alias, such as BrandRed,
    /// must come after the field it copies; otherwise it would get the default transparent color.
    /// </summary>
    public static readonly Color Accent = Rgb(19, 221, 236);
    public static readonly Color AccentSecondary = Rgb(255, 0, 122);
    public static readonly Color BrandRed = AccentSecondary;
    public static readonly Color Positive = Rgb(98, 214, 143);
    public static readonly Color Warning = Rgb(255, 201, 87);
    public static readonly Color Negative = Rgb(255, 141, 152);
    public static readonly Color Info = Accent;

    public static readonly Color TextPrimary = Rgb(247, 248, 250);
    public static readonly Color TextSecondary = Rgba(227, 232, 239, 0.72);
    public static readonly Color TextMuted = Rgba(169, 178, 191, 0.58);
    public static readonly Color TextSoft = Rgba(169, 178, 191, 0.48);
    public static readonly Color TextInverse = Rgb(5, 7, 10);
    public static readonly Color TextBrand = Rgb(165, 243, 252);
    public static readonly Color OnAccent = TextPrimary;

    public static readonly Color PageBottom = Rgb(5, 7, 10);
    public static readonly Color PageTop = PageBottom;
    public static readonly Color PageSide = PageBottom;
    public static readonly Color PageCanvas = Rgb(7, 9, 13);

    public static readonly Color Panel = Rgba(14, 19, 26, 0.98);
    public static readonly Color PanelRaised = Rgba(18, 23, 32, 0.94);
    public static readonly Color PanelMuted = Rgba(7, 11, 17, 0.96);
    public static readonly Color AccentTinted = Rgba(19, 221, 236, 0.07);
    public static readonly Color Backdrop = Rgba(3, 7, 12, 0.58);
    public static readonly Color Scrim = Backdrop;

    public static readonly Color Border = Rgba(88, 103, 132, 0.18);
    public static readonly Color BorderMedium = Rgba(88, 103, 132, 0.55);
    public static readonly Color ButtonSurface = Rgb(30, 38, 56);
    public static readonly Color ButtonHighlight = Rgba(255, 255, 255, 0.08);
    public static readonly Color BorderStrong = Rgba(19, 221, 236, 0.22);
    public static readonly Color BorderSecondary = Rgba(255, 0, 122, 0.28);
    public static readonly Color Divider = Rgba(255, 255, 255, 0.06);

    public static readonly Color AccentSoft = Rgba(19, 221, 236, 0.14);
    public static readonly Color AccentSecondarySoft = Rgba(255, 0, 122, 0.14);
    public static readonly Color Glow = Rgba(19, 221, 236, 0.12);
    public static readonly Color GlowSecondary = Rgba(255, 0, 122, 0.12);
    public static readonly Color BrandRedSoft = Rgba(255, 0, 122, 0.14);
    public static readonly Color BrandRedGlow = Rgba(255, 0, 122, 0.12);
    public static readonly Color Neutral = TextMuted;

    public static readonly Color DotIdle = Rgb(16, 185, 129);
    public static readonly Color DotRecording = Rgb(239, 68, 68);
    public static readonly Color DotBusy = Rgb(14, 165, 233);
    public static readonly Color DotError = Rgb(245, 158, 11);

    /// <summary>
    /// Returns a new frozen brush on every call. The prebuilt brush fields at the end avoid that
    /// allocation for the most used colors.
    /// </summary>
    public static SolidColorBrush Brush(Color c)
    {
        return Frozen(c);
    }

    /// <summary>
    /// Scales the color's existing alpha instead of replacing it, after clamping opacity to 0–1.
    /// For example, TextSecondary has alpha 184, so opacity 0.5 gives round(92) = 92. An opacity of
    /// 1.5 clamps to 1 and leaves 184 unchanged.
    /// </summary>
    public static SolidColorBrush Brush(Color c, double opacity)
    {
        var alpha = (byte)Math.Round(Math.Clamp(opacity, 0, 1) * c.A);
        return Frozen(Color.FromArgb(alpha, c.R, c.G, c.B));
    }

    private static SolidColorBrush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// These fields are declared after the colors on purpose. If they moved above them, they would
    /// read colors that are not set yet and freeze transparent black.
    /// </summary>
    public static readonly SolidColorBrush AccentBrush = Frozen(Accent);
    public static readonly SolidColorBrush AccentSecondaryBrush = Frozen(AccentSecondary);
    public static readonly SolidColorBrush PageCanvasBrush = Frozen(PageCanvas);
    public static readonly SolidColorBrush PanelBrush = Frozen(Panel);
    public static readonly SolidColorBrush TextPrimaryBrush = Frozen(TextPrimary);
    public static readonly SolidColorBrush BorderBrush = Frozen(Border);
}
