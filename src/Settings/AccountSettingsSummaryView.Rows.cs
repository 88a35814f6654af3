/*
 * Turns the row records from the settings model into fresh WPF elements on each call. A metric row
 * becomes a vertical stack holding its text and, when present, a hint, both in the shared caption
 * style and secondary text brush. A quota row becomes a two-column grid: the title sits in a
 * fixed-width left column and the value, with an optional smaller hint beneath it, in a column
 * that takes the rest of the width. Quota rows use the PixelType.CnFont family with literal sizes
 * and colors parsed from ARGB hex strings, not the caption style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PeldeNor.Shared;

namespace PeldeNor.Settings;

internal static class AccountSettingsMetricRowViewFactory
{
    public static UIElement Create(AccountSettingsMetricRow row)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical };
        panel.Children.Add(new TextBlock
        {
            Text = row.Text,
            FontFamily = PixelType.Caption.Family,
            FontSize = PixelType.Caption.SizePt,
            FontWeight = PixelType.Caption.Weight,
            Foreground = DesktopSurfacePalette.Brush(DesktopSurfacePalette.TextSecondary),
            TextWrapping = TextWrapping.Wrap
        });
        // A null or empty hint adds nothing, leaving the panel with a single text block.
        var hint = row.Hint;
        if (hint is { Length: > 0 })
        {
            panel.Children.Add(new TextBlock
            {
                Text = hint,
                FontFamily = PixelType.Caption.Family,
                FontSize = PixelType.Caption.SizePt,
                FontWeight = PixelType.Caption.Weight,
                Foreground = DesktopSurfacePalette.Brush(DesktopSurfacePalette.TextSecondary),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }
        return panel;
    }
}

internal static class AccountSettingsQuotaRowViewFactory
{
    public static UIElement Create(AccountSettingsQuotaRow row)
    {
        // The 6-unit bottom margin spaces stacked quota rows apart.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // The title column stays 96 units wide regardless of text length, so long titles wrap onto
        // more lines instead of pushing the value column right.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var title = new TextBlock
        {
            Text = row.Title,
            FontFamily = PixelFont(),
            FontSize = 12,
            Foreground = BrushFrom("#8099A8B5"),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(title, 0);
        grid.Children.Add(title);

        var valuePanel = new StackPanel { Orientation = Orientation.Vertical };
        valuePanel.Children.Add(new TextBlock
        {
            Text = row.Value,
            FontFamily = PixelFont(),
            FontSize = 12,
            Foreground = BrushFrom("#B8E3E8EF"),
            TextWrapping = TextWrapping.Wrap
        });
        var hint = row.Hint;
        // The hint is one point smaller than the value and shares the title's color string.
        if (hint is { Length: > 0 })
        {
            valuePanel.Children.Add(new TextBlock
            {
                Text = hint,
                FontFamily = PixelFont(),
                FontSize = 11,
                Foreground = BrushFrom("#8099A8B5"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }
        Grid.SetColumn(valuePanel, 1);
        grid.Children.Add(valuePanel);
        return grid;
    }

    private static System.Windows.Media.FontFamily PixelFont() => PixelType.CnFont;

    /// <summary>
    /// Each call parses the hex string anew, so every text block gets its own brush instance.
    /// </summary>
    private static Brush BrushFrom(string value) =>
        (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value)!;
}
