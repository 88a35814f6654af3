/*
 * Each call creates a new 6×6 ellipse. All dots share the single frozen AccentSecondary brush.
 */
using System.Windows.Controls;
using System.Windows.Shapes;

namespace PeldeNor.Shared;

public static class NotificationDot
{
    public static Ellipse Create()
    {
        return new Ellipse
        {
            Width = 6,
            Height = 6,
            Fill = DesktopSurfacePalette.AccentSecondaryBrush
        };
    }
}
