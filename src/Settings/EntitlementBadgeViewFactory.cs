/*
 * Builds a horizontal row for an entitlement badge: a rounded capsule tinted with the badge colour
 * and holding the capsule text, then a billing sentence in secondary text colour, added only when
 * the projection asks for it. Each call builds new controls and returns them to the caller to
 * place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PeldeNor.Account;
using PeldeNor.Shared;

namespace PeldeNor.Settings
{
    /// <summary>
    /// 生成账户主档区权益徽章视觉：
    /// 套餐胶囊 + 订阅计费文案（单独一句）。
    /// </summary>
    internal static class EntitlementBadgeViewFactory
    {
        public static UIElement Create(EntitlementBadgeProjection badge)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            // A corner radius of 999 is far more than half the capsule's height, so WPF rounds the
            // ends into full semicircles and the border reads as a pill.
            var capsuleBg = new Border
            {
                CornerRadius = new CornerRadius(999),
                Background = DesktopSurfacePalette.Brush(badge.Tint, 0.16),
                Padding = new Thickness(10, 6, 10, 6),
                VerticalAlignment = VerticalAlignment.Center,
            };
            capsuleBg.Child = new TextBlock
            {
                Text = badge.CapsuleText,
                FontFamily = PixelType.Badge.Family,
                FontSize = PixelType.Badge.SizePt,
                Foreground = DesktopSurfacePalette.Brush(badge.Tint),
            };
            panel.Children.Add(capsuleBg);
            if (badge.ShowBillingText)
            {
                // The 8-unit left margin separates the billing text from the capsule; when
                // ShowBillingText is false the panel holds only the capsule.
                panel.Children.Add(new TextBlock
                {
                    Text = badge.BillingText,
                    FontFamily = PixelType.Badge.Family,
                    FontSize = PixelType.Badge.SizePt,
                    Foreground = DesktopSurfacePalette.Brush(DesktopSurfacePalette.TextSecondary),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                });
            }
            return panel;
        }
    }
}
