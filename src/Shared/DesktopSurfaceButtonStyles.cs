using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PeldeNor.Shared;

/// <summary>
/// Button styles of the desktop surfaces, built from DesktopSurfacePalette the way
/// DesktopDarkFormStyle builds its form styles: a filled accent, a quiet secondary, the small
/// settings-row variants and the Quick Echo slot-grid pair.
/// </summary>
public static class DesktopSurfaceButtonStyles
{
    public static readonly Style Primary = Create(DesktopSurfacePalette.Accent, DesktopSurfacePalette.TextInverse, DesktopSurfacePalette.Accent, 14, new Thickness(18, 8, 18, 8));
    public static readonly Style Secondary = Create(DesktopSurfacePalette.ButtonSurface, DesktopSurfacePalette.TextPrimary, DesktopSurfacePalette.BorderMedium, 14, new Thickness(18, 8, 18, 8));
    public static readonly Style SmallAccent = Create(DesktopSurfacePalette.AccentSoft, DesktopSurfacePalette.Accent, DesktopSurfacePalette.BorderStrong, 12, new Thickness(12, 4, 12, 4));
    public static readonly Style SmallRegular = Create(DesktopSurfacePalette.ButtonSurface, DesktopSurfacePalette.TextSecondary, DesktopSurfacePalette.Border, 12, new Thickness(12, 4, 12, 4));
    public static readonly Style SmallDanger = Create(DesktopSurfacePalette.Rgba(255, 141, 152, 0.14), DesktopSurfacePalette.Negative, DesktopSurfacePalette.Rgba(255, 141, 152, 0.55), 12, new Thickness(12, 4, 12, 4));
    public static readonly Style GridSlotPrimary = Create(DesktopSurfacePalette.AccentSoft, DesktopSurfacePalette.TextPrimary, DesktopSurfacePalette.BorderStrong, 13, new Thickness(10, 8, 10, 8));
    public static readonly Style GridSlotSecondary = Create(DesktopSurfacePalette.PanelRaised, DesktopSurfacePalette.TextSecondary, DesktopSurfacePalette.Border, 13, new Thickness(10, 8, 10, 8));

    private static Style Create(Color fill, Color content, Color border, double fontSize, Thickness padding)
    {
        var style = new Style(typeof(Button))
        {
            Setters =
            {
                new Setter(Control.BackgroundProperty, Brush(fill)),
                new Setter(Control.ForegroundProperty, Brush(content)),
                new Setter(Control.BorderBrushProperty, Brush(border)),
                new Setter(Control.BorderThicknessProperty, new Thickness(1)),
                new Setter(Control.PaddingProperty, padding),
                new Setter(Control.FontFamilyProperty, PixelType.SystemFont),
                new Setter(Control.FontSizeProperty, fontSize),
                new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand),
            },
        };
        style.Seal();
        return style;
    }

    private static SolidColorBrush Brush(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
