/*
 * Provides shared page chrome and spacing constants. CreatePageHeader stacks an optional
 * notification dot with an uppercased eyebrow, a title row and an optional subtitle.
 * CreateToolbarGroup wraps caller-supplied elements in a bordered horizontal row. Fonts come from
 * PixelType at the moment each element is built, so switching font mode later does not restyle
 * headers that already exist.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PeldeNor.Shared;

public static class DesktopSurfaceLayout
{
    public const double PageSidePadding = 18;
    public const double PageTopPadding = 18;
    public const double PageBottomPadding = 18;
    public const double PageSectionGap = 14;
    public const double SectionPadding = 16;
    public const double SectionGap = 14;

    /// <summary>
    /// Children go from top to bottom: the tag row, the title row, then the subtitle. For example,
    /// eyebrow "settings" becomes "SETTINGS"; ToUpperInvariant keeps that result the same in every
    /// culture. An empty subtitle is skipped, which leaves the header with two children. The
    /// returned object is a SpacedStack typed as StackPanel.
    /// </summary>
    public static StackPanel CreatePageHeader(
        string eyebrow,
        string title,
        string subtitle = "",
        bool showsNotificationDot = true)
    {
        var stack = new SpacedStack
        {
            Orientation = Orientation.Vertical,
            Spacing = 12
        };

        var tag = new SpacedStack
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        // When requested, the dot goes first in the tag row, 8 units left of the eyebrow text.
        if (showsNotificationDot)
        {
            tag.Children.Add(NotificationDot.Create());
        }

        var eyebrowBlock = new TextBlock
        {
            Text = eyebrow.ToUpperInvariant(),
            FontFamily = PixelType.EnFont,
            FontSize = 14,
            FontWeight = FontWeights.Regular,
            Foreground = Brush(DesktopSurfacePalette.Accent)
        };

        tag.Children.Add(eyebrowBlock);
        stack.Children.Add(tag);

        var titleRow = new SpacedStack
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom,
            Spacing = 18
        };

        var titleBlock = new TextBlock
        {
            Text = title,
            FontFamily = PixelType.CnFont,
            FontSize = 24,
            FontWeight = FontWeights.Regular,
            Foreground = Brush(DesktopSurfacePalette.TextPrimary)
        };
        titleRow.Children.Add(titleBlock);

        var filler = new Rectangle { HorizontalAlignment = HorizontalAlignment.Stretch };
        titleRow.Children.Add(filler);

        stack.Children.Add(titleRow);

        if (!string.IsNullOrEmpty(subtitle))
        {
            var subtitleBlock = new TextBlock
            {
                Text = subtitle,
                FontFamily = PixelType.CnFont,
                FontSize = 14,
                FontWeight = FontWeights.Regular,
                Foreground = Brush(DesktopSurfacePalette.TextSecondary),
                TextWrapping = TextWrapping.Wrap
            };
            stack.Children.Add(subtitleBlock);
        }

        return stack;
    }

    /// <summary>
    /// Items are added in the order given. An element that already has a parent cannot be added;
    /// WPF throws when a second parent is assigned. Calling with no items produces an empty
    /// bordered row.
    /// </summary>
    public static Border CreateToolbarGroup(params UIElement[] items)
    {
        var row = new SpacedStack
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Background = Brush(DesktopSurfacePalette.PanelMuted),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        foreach (var item in items)
        {
            row.Children.Add(item);
        }

        var container = new Border
        {
            Child = row,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush(DesktopSurfacePalette.Border),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        return container;
    }

    /// <summary>
    /// Builds a new frozen brush on every call, one per element styled.
    /// </summary>
    private static SolidColorBrush Brush(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
