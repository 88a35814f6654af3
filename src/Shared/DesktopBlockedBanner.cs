/*
 * Shows a message in a rounded card tinted in the Negative tone, with a warning glyph beside
 * wrapping text. Every change of Message throws away the card and builds a new one through
 * UpdateContent. The constructor runs that build once, so the card appears even before Message is
 * set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PeldeNor.Shared;

public class DesktopBlockedBanner : UserControl
{
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(
            nameof(Message),
            typeof(string),
            typeof(DesktopBlockedBanner),
            new PropertyMetadata(null, OnMessageChanged));

    public string? Message
    {
        get => (string?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public DesktopBlockedBanner()
    {
        InitializeContent();
    }

    /// <summary>
    /// Sends each Message change into a full rebuild. The old card is simply replaced when Content
    /// is assigned.
    /// </summary>
    private static void OnMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DesktopBlockedBanner banner)
        {
            banner.UpdateContent();
        }
    }

    private void InitializeContent()
    {
        UpdateContent();
    }

    private void UpdateContent()
    {
        // Both tints use the Negative RGB values at different alphas. Rgba rounds 0.14 × 255 =
        // 35.7 to 36, and 0.55 × 255 = 140.25 to 140.
        var background = DesktopSurfacePalette.Rgba(255, 141, 152, 0.14);
        var border = DesktopSurfacePalette.Rgba(255, 141, 152, 0.55);

        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = Brush(background),
            BorderBrush = Brush(border),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14)
        };

        var row = new SpacedStack
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };

        var glyph = new TextBlock
        {
            Text = "⚠",
            Foreground = Brush(DesktopSurfacePalette.Negative),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Top
        };

        // A null Message leaves this block empty, so only the glyph shows inside the card.
        var text = new TextBlock
        {
            Text = Message,
            Foreground = Brush(DesktopSurfacePalette.TextPrimary),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Top
        };
        text.FontFamily = PixelType.Ui.Family;
        text.FontSize = PixelType.Ui.SizePt;
        text.FontWeight = PixelType.Ui.Weight;

        row.Children.Add(glyph);
        row.Children.Add(text);
        card.Child = row;

        Content = card;
    }

    /// <summary>
    /// Freezing makes the brush read-only, which lets WPF skip change tracking on it.
    /// </summary>
    private static SolidColorBrush Brush(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
