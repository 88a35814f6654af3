using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PeldeNor.Shared;

/// <summary>
/// The info-coloured sibling of DesktopBlockedBanner: the same card, rebuilt whenever Message
/// changes, in the palette's Info colour.
/// </summary>
public class DesktopInfoBanner : UserControl
{
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(
            nameof(Message),
            typeof(string),
            typeof(DesktopInfoBanner),
            new PropertyMetadata(null, (d, _) => ((DesktopInfoBanner)d).UpdateContent()));

    public string? Message
    {
        get => (string?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public DesktopInfoBanner()
    {
        UpdateContent();
    }

    private void UpdateContent()
    {
        var info = DesktopSurfacePalette.Info;
        var text = new TextBlock
        {
            Text = Message,
            Foreground = new SolidColorBrush(DesktopSurfacePalette.TextPrimary),
            TextWrapping = TextWrapping.Wrap,
            FontFamily = PixelType.Ui.Family,
            FontSize = PixelType.Ui.SizePt,
            FontWeight = PixelType.Ui.Weight,
        };
        var row = new SpacedStack { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(new TextBlock { Text = "ℹ", Foreground = new SolidColorBrush(info), FontSize = 14 });
        row.Children.Add(text);
        Content = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(DesktopSurfacePalette.Rgba(info.R, info.G, info.B, 0.14)),
            BorderBrush = new SolidColorBrush(DesktopSurfacePalette.Rgba(info.R, info.G, info.B, 0.55)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14),
            Child = row,
        };
    }
}
