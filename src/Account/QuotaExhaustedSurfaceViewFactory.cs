/*
 * Builds the WPF element for a quota-exhausted state. It first turns the state into copy, then
 * picks one of two layouts. The first is a compact banner row with a dismiss button. The second is
 * a card with a title header, a close button, optional supporting text, an optional action button
 * row and optional meta text. Both layouts call the supplied onDismiss callback from their close
 * controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using PeldeNor.Shared;
using PeldeNor.Util;

namespace PeldeNor.Account;

internal static class QuotaExhaustedSurfaceViewFactory
{
    public static UIElement Create(QuotaExhaustedState state, Action onDismiss)
    {
        var copy = QuotaExhaustedSurfaceCopy.From(state);
        // The choice depends only on IsRateLimitedBanner. A PremiumRateLimited tier gives the
        // banner; a FreeOrTrial or Standard tier gives the card. An unknown tier throws from From
        // before anything is built.
        return copy.IsRateLimitedBanner ? BuildBanner(onDismiss) : BuildCard(copy, onDismiss);
    }

    /// <summary>
    /// The banner takes no copy because its texts come from the QuotaExhaustedSurfaceCopy
    /// constants.
    /// </summary>
    private static UIElement BuildBanner(Action onDismiss)
    {
        // With LastChildFill off, the last child is not stretched to fill the leftover width. This
        // lets the dismiss button, docked right, keep its natural size while the icon and title
        // sit on the left.
        var row = new DockPanel { LastChildFill = false };

        var icon = new TextBlock
        {
            Text = "\uE9D9",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = DesktopSurfacePalette.Brush(DesktopSurfacePalette.Accent),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // The icon and title are both docked left, in insertion order, so the icon comes before
        // the text.
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);

        var title = new TextBlock
        {
            Text = QuotaExhaustedSurfaceCopy.RateLimitedBannerText,
            FontFamily = PixelType.Body.Family,
            FontSize = PixelType.Body.SizePt,
            Foreground = DesktopSurfacePalette.Brush(DesktopSurfacePalette.TextPrimary),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(title, Dock.Left);
        row.Children.Add(title);

        var dismiss = new Button
        {
            Content = QuotaExhaustedSurfaceCopy.RateLimitedDismissTitle,
            FontFamily = PixelType.Caption.Family,
            FontSize = PixelType.Caption.SizePt,
            Foreground = DesktopSurfacePalette.Brush(DesktopSurfacePalette.TextSecondary),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The button raises onDismiss and nothing else; removing the surface is left to the
        // caller.
        dismiss.Click += (_, _) => onDismiss();
        DockPanel.SetDock(dismiss, Dock.Right);
        row.Children.Add(dismiss);

        // The rounded border with padding is the element that is returned, and the row is its only
        // child.
        var border = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = DesktopSurfacePalette.Brush(DesktopSurfacePalette.PanelMuted),
            BorderBrush = DesktopSurfacePalette.Brush(DesktopSurfacePalette.Border),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 12),
            Child = row
        };

        return border;
    }

    /// <summary>
    /// Lays out the card top to bottom: header, supporting text, buttons, then meta text. Each
    /// optional part is added only when its copy is non-empty.
    /// </summary>
    private static UIElement BuildCard(QuotaExhaustedSurfaceCopy copy, Action onDismiss)
    {
        var column = new StackPanel { Orientation = Orientation.Vertical };

        var header = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        // The star column takes all remaining width for the title stack, and the auto column is
        // sized to the close button. This keeps the button at the right edge while long subtitles
        // wrap.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleStack = new StackPanel { Orientation = Orientation.Vertical };
        titleStack.Children.Add(new TextBlock
        {
            Text = copy.Title,
            FontFamily = PixelType.SectionTitle.Family,
            FontSize = PixelType.SectionTitle.SizePt,
            Foreground = DesktopSurfacePalette.Brush(DesktopSurfacePalette.TextPrimary),
        });
        // Only the subtitle wraps; the title is expected to fit on one line.
        titleStack.Children.Add(new TextBlock
        {
            Text = copy.Subtitle,
            FontFamily = PixelType.Body.Family,
            FontSize = PixelType.Body.SizePt,
            Foreground = DesktopSurfacePalette.Brush(DesktopSurfacePalette.TextSecondary),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        Grid.SetColumn(titleStack, 0);
        header.Children.Add(titleStack);

        // The close glyph comes from the Segoe MDL2 Assets icon font, so the Content string is a
        // character code in that font, not readable text.
        var closeButton = new Button
        {
            Content = "\uE711",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = DesktopSurfacePalette.Brush(DesktopSurfacePalette.TextSecondary),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
            Padding = new Thickness(6, 4, 6, 4),
        };
        // This close button does the same thing as the banner's dismiss button.
        closeButton.Click += (_, _) => onDismiss();
        Grid.SetColumn(closeButton, 1);
        header.Children.Add(closeButton);

        column.Children.Add(header);

        // A null or empty SupportingText adds nothing, so FreeOrTrial cards go straight from the
        // header to the buttons.
        if (copy.SupportingText is { Length: > 0 } supporting)
        {
            column.Children.Add(new TextBlock
            {
                Text = supporting,
                FontFamily = PixelType.Body.Family,
                FontSize = PixelType.Body.SizePt,
                Foreground = DesktopSurfacePalette.Brush(DesktopSurfacePalette.TextSecondary),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            });
        }

        // The row is built before it is known whether any buttons exist. It is attached further
        // down only if at least one was added.
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        if (copy.PrimaryButtonTitle is { Length: > 0 } primary)
        {
            var primaryButton = new Button
            {
                Content = primary,
                MinWidth = 140,
                Style = DesktopSurfaceButtonStyles.Primary
            };
            // The primary button's click handler only writes a log line.
            primaryButton.Click += (_, _) =>
            {
                Logger.Info("quota_exhausted_surface action=upgrade placeholder=true");
            };
            buttonRow.Children.Add(primaryButton);
        }
        if (copy.SecondaryButtonTitle is { Length: > 0 } secondary)
        {
            // The left margin of 10 separates this button from the primary button next to it.
            var secondaryButton = new Button
            {
                Content = secondary,
                MinWidth = 140,
                Margin = new Thickness(10, 0, 0, 0),
                Style = DesktopSurfaceButtonStyles.Secondary
            };
            secondaryButton.Click += (_, _) =>
            {
                Logger.Info("quota_exhausted_surface action=topup placeholder=true");
            };
            buttonRow.Children.Add(secondaryButton);
        }
        // Skipping an empty row avoids a blank 16-unit gap; for example, copy with no button
        // titles goes straight from the supporting text to the meta text.
        if (buttonRow.Children.Count > 0)
        {
            column.Children.Add(buttonRow);
        }

        // Meta text is last and uses the caption style in the muted colour. For Standard with a
        // null NextResetDisplay it is null and is skipped.
        if (copy.MetaText is { Length: > 0 } meta)
        {
            column.Children.Add(new TextBlock
            {
                Text = meta,
                FontFamily = PixelType.Caption.Family,
                FontSize = PixelType.Caption.SizePt,
                Foreground = DesktopSurfacePalette.Brush(DesktopSurfacePalette.TextMuted)
            });
        }

        // MaxWidth caps the card at 420 units however wide its host is.
        return new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = DesktopSurfacePalette.Brush(DesktopSurfacePalette.Panel),
            BorderBrush = DesktopSurfacePalette.Brush(DesktopSurfacePalette.Border),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18),
            MaxWidth = 420,
            Child = column
        };
    }
}
