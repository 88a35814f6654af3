using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PeldeNor.Shared;

/// <summary>
/// Wraps the account panel's auth sections: first in a clipped, rounded surface, then in a
/// scrollable one with an optional header above it.
/// </summary>
public static class DesktopAuthComponents
{
    public static FrameworkElement Create(UIElement content) => new Border
    {
        CornerRadius = new CornerRadius(18),
        Background = new SolidColorBrush(DesktopSurfacePalette.Panel),
        BorderBrush = new SolidColorBrush(DesktopSurfacePalette.Border),
        BorderThickness = new Thickness(1),
        Padding = new Thickness(24),
        ClipToBounds = true,
        MaxWidth = 520,
        Child = content,
    };

    public static FrameworkElement Create(UIElement? header, UIElement body)
    {
        var stack = new StackPanel { Margin = new Thickness(24) };
        if (header != null) stack.Children.Add(header);
        stack.Children.Add(body);
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(DesktopSurfacePalette.PageCanvas),
            Content = stack,
        };
    }
}
