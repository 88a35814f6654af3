/*
 * Draws a fixed decorative page background as a UserControl whose Content is a Grid built once in
 * the constructor. The Grid holds a diagonal gradient rectangle, a heavily blurred cyan-to-magenta
 * rectangle, a Canvas with a blurred ellipse pushed past the bottom-right corner, and a faint
 * tinted overlay. Panel.ZIndex and the order of Children decide which layer paints over which.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace PeldeNor.Shared;

/// <summary>
/// Layered page background: a diagonal page gradient, a blurred
/// cyan-to-magenta bloom, a soft magenta accent glow in the bottom-right
/// corner and a faint cyan surface overlay.
/// </summary>
public class DesktopSurfaceBackground : UserControl
{
    public DesktopSurfaceBackground()
    {
        var grid = BuildBackgroundGrid();
        Content = grid;
    }

    private Grid BuildBackgroundGrid()
    {
        var grid = new Grid
        {
            Background = Brushes.Transparent,
        };

        var gradientRect = new Rectangle();
        // Start (0,0) and end (1,1) are relative to the rectangle's bounds, so the gradient runs
        // corner to corner and stretches to any size without being rebuilt.
        var gradient = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
        };
        gradient.GradientStops.Add(new GradientStop(DesktopSurfacePalette.PageTop, 0.0));
        gradient.GradientStops.Add(new GradientStop(DesktopSurfacePalette.PageCanvas, 1.0));
        gradient.Freeze();
        gradientRect.Fill = gradient;
        Panel.SetZIndex(gradientRect, 0);
        grid.Children.Add(gradientRect);

        var bloomRect = new Rectangle();
        var bloomBrush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
        };

        // rgba(19, 221, 236, 0.45)
        Color cyanColor = Rgba(19, 221, 236, 0.45);
        // rgba(255, 0, 122, 0.28)
        Color magentaColor = Rgba(255, 0, 122, 0.28);
        // A fully transparent stop at 0.5 makes the bloom fade out of cyan and back into magenta,
        // leaving the middle of the diagonal untinted.
        Color buffer = System.Windows.Media.Color.FromArgb(0, 0, 0, 0);

        bloomBrush.GradientStops.Add(new GradientStop(cyanColor, 0.0));
        bloomBrush.GradientStops.Add(new GradientStop(buffer, 0.5));
        bloomBrush.GradientStops.Add(new GradientStop(magentaColor, 1.0));
        bloomBrush.Freeze();
        bloomRect.Fill = bloomBrush;
        var bloomBlur = new BlurEffect { Radius = 90 };
        bloomRect.Effect = bloomBlur;
        Panel.SetZIndex(bloomRect, 1);
        grid.Children.Add(bloomRect);

        // rgba(255, 0, 122, 0.08)
        var accentEllipse = new Ellipse
        {
            Width = 300,
            Height = 300,
            Fill = Brush(Rgba(255, 0, 122, 0.08)),
            Effect = new BlurEffect { Radius = 100 },
        };
        Panel.SetZIndex(accentEllipse, 2);

        var accentCanvas = new Canvas
        {
            Background = Brushes.Transparent,
        };
        // The ellipse is 300 px, so an offset of -150 from the right and bottom puts its centre
        // exactly on the Canvas's bottom-right corner, leaving a quarter of it inside.
        Canvas.SetRight(accentEllipse, -150);
        Canvas.SetBottom(accentEllipse, -150);
        accentCanvas.Children.Add(accentEllipse);
        grid.Children.Add(accentCanvas);

        var surfaceOverlay = new Rectangle
        {
            Fill = Brush(Rgba(19, 221, 236, 0.04)),
        };
        Panel.SetZIndex(surfaceOverlay, 3);
        grid.Children.Add(surfaceOverlay);

        return grid;
    }

    /// <summary>
    /// Uses the same conversion as DesktopDarkFormStyle: 0.45 × 255 = 114.75, which rounds to alpha
    /// 115.
    /// </summary>
    private static Color Rgba(byte r, byte g, byte b, double alpha)
        => Color.FromArgb((byte)Math.Round(alpha * 255), r, g, b);

    private static SolidColorBrush Brush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
