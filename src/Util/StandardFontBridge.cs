/*
 * Pushes the standard-font setting into a WebView2 page by calling window.EchoSetStdFont, but only
 * if the page defines it. Attach reapplies the setting after each successful navigation and on
 * each setting change while the owner is loaded.
 */
using System;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace PeldeNor.Util;

internal static class StandardFontBridge
{
    public static void Attach(WebView2 web, FrameworkElement owner)
    {
        Action<bool> onChanged = enabled =>
        {
            try { web.Dispatcher.Invoke(() => Apply(web, enabled)); }
            catch { }
        };
        StandardFontStore.Changed += onChanged;
        owner.Unloaded += (_, _) => StandardFontStore.Changed -= onChanged;
        // Removing before adding keeps exactly one subscription, both on the first Loaded after
        // the initial add and when Loaded fires again after Unloaded.
        owner.Loaded += (_, _) => { StandardFontStore.Changed -= onChanged; StandardFontStore.Changed += onChanged; };
        var core = web.CoreWebView2;
        // If CoreWebView2 is not initialized when Attach runs, no navigation hook is added, so
        // only setting changes reach the page.
        if (core is not null)
        {
            core.NavigationCompleted += (_, e) =>
            {
                if (e.IsSuccess) Apply(web, StandardFontStore.Enabled);
            };
        }
    }

    private static void Apply(WebView2 web, bool enabled)
    {
        var json = enabled ? "true" : "false";
        var script = "(function(){if(typeof window.EchoSetStdFont==='function')window.EchoSetStdFont(" + json + ");})();";
        // The script result is not awaited, so errors inside the page never reach this catch.
        try { web.CoreWebView2?.ExecuteScriptAsync(script); }
        catch (Exception ex) { Logger.Warn("std_font_apply_err " + ex.Message); }
    }
}
