/*
 * Switches three application-wide font resources between bundled pixel fonts and system font
 * stacks, following the standard-font setting. Init applies the saved value once and then follows
 * its Changed event. Apply re-runs itself on the UI thread when raised from elsewhere.
 */
using System.Windows;
using System.Windows.Media;

namespace PeldeNor.Util;

/// <summary>把 OS-main 字体的应用内字体资源随全局开关切到 Handtype v3.6 标准字体栈。</summary>
public static class AppFontResources
{
    /// <summary>
    /// The pack URI points at fonts embedded under Fonts, and the part after # selects the family
    /// name.
    /// </summary>
    private static readonly FontFamily PixelCn = new("pack://application:,,,/Fonts/#Zpix");
    private static readonly FontFamily PixelMono = new("pack://application:,,,/Fonts/#Pixel Operator Mono");
    private static readonly FontFamily PixelDisplay = new("pack://application:,,,/Fonts/#Silkscreen");
    /// <summary>
    /// A comma-separated family string is a fallback chain: glyphs missing from the first font come
    /// from the next.
    /// </summary>
    private static readonly FontFamily StdCn = new("Microsoft YaHei UI, Microsoft YaHei, Segoe UI");
    private static readonly FontFamily StdMono = new("Consolas, Microsoft YaHei UI");
    private static readonly FontFamily StdDisplay = new("Segoe UI Semibold, Segoe UI, Microsoft YaHei UI");

    public static void Init()
    {
        Apply(StandardFontStore.Enabled);
        StandardFontStore.Changed += Apply;
    }

    private static void Apply(bool std)
    {
        var app = System.Windows.Application.Current;
        // Does nothing if no Application exists yet.
        if (app is null) return;
        if (app.Dispatcher.CheckAccess())
        {
            app.Resources["AppFontCn"] = std ? StdCn : PixelCn;
            app.Resources["AppFontMono"] = std ? StdMono : PixelMono;
            app.Resources["AppFontDisplay"] = std ? StdDisplay : PixelDisplay;
        }
        else app.Dispatcher.Invoke(() => Apply(std));
    }
}
