/*
 * Keeps the host theme and the theme inside each WebView2 page in step in both directions.
 * DocumentStartScript builds a script that sets data-theme and four localStorage keys before the
 * page paints, then watches the attribute. Attach subscribes a WebView to GlobalThemeStore
 * changes, reapplies the current theme after each successful navigation and forwards page
 * messages. Apply pushes a theme by script, and OnThemeWebMessage stores the themes the page
 * reports back.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PeldeNor.Util
{
    /// <summary>
    /// App theme transport for WebView content. 通过 WebView2 的
    /// `ExecuteScriptAsync` 写 `data-theme` + 同步各 WebView preload 的 localStorage pref;
    /// Web 侧 data-theme 变化经 chrome.webview.postMessage 回传并保存到 GlobalThemeStore。
    /// </summary>
    internal static class ThemeBridge
    {
        /// <summary>
        /// WebView document start script。首帧前写入 data-theme 并同步各 localStorage 主题键,
        /// 之后监听 data-theme 变化(light/dark)回传宿主。
        /// theme 只来自 GlobalThemeStore.Current；该值插入前经 JSON escape。
        /// </summary>
        public static string DocumentStartScript()
        {
            // Serializing yields a quoted JSON string literal, so dark becomes "dark" and quotes
            // or backslashes in the value cannot break out of the script.
            string theme = System.Text.Json.JsonSerializer.Serialize(
                Util.GlobalThemeStore.Current);
            // s runs once at once and again at DOMContentLoaded, because documentElement may not
            // exist yet when a document-start script runs. Writes by Apply also fire the observer,
            // so themes pushed by the host echo back through postMessage.
            return
                "(function(){var t=" + theme + ";" +
                "try{localStorage.setItem('echo_settings_theme',t);}catch(e){}" +
                "try{localStorage.setItem('echo_notes_theme',t);}catch(e){}" +
                "try{localStorage.setItem('echo_calendar_theme',t);}catch(e){}" +
                "try{localStorage.setItem('echo_pet_theme',t);}catch(e){}" +
                "function s(){try{if(document.documentElement)" +
                "document.documentElement.setAttribute('data-theme',t);}catch(e){}}" +
                "s();" +
                "try{document.addEventListener('DOMContentLoaded',s);}catch(e){}" +
                "try{var __mo=new MutationObserver(function(){" +
                "var th=document.documentElement.getAttribute('data-theme');" +
                "if((th==='light'||th==='dark')&&window.chrome&&window.chrome.webview){" +
                "window.chrome.webview.postMessage(JSON.stringify({kind:'echo-theme-changed',theme:th}));}});" +
                "__mo.observe(document.documentElement,{attributes:true,attributeFilter:['data-theme']});" +
                "}catch(e){}" +
                "})();";
        }

        public static void Attach(
            Microsoft.Web.WebView2.Wpf.WebView2 web,
            FrameworkElement owner)
        {
            Action<string>? handler = null;
            // Dispatcher.Invoke runs Apply on the WebView's thread whichever thread raises
            // Changed, and blocks the raising thread until it finishes.
            handler = theme =>
            {
                try
                {
                    web.Dispatcher.Invoke(() => ThemeBridge.Apply(web, theme));
                }
                catch
                {
                    // 宿主正在关闭时忽略。
                }
            };
            GlobalThemeStore.Changed += handler;
            // Unloaded drops the subscription so a detached view stops receiving themes; Loaded
            // removes before adding, so repeated loads leave exactly one subscription.
            owner.Unloaded += (_, _) => GlobalThemeStore.Changed -= handler;
            owner.Loaded += (_, _) => { GlobalThemeStore.Changed -= handler; GlobalThemeStore.Changed += handler; };

            // These page hooks are added only when CoreWebView2 already exists at the moment
            // Attach is called.
            var core = web.CoreWebView2;
            if (core != null)
            {
                core.NavigationCompleted += (_, e) =>
                {
                    // Reapplying after every successful navigation gives each newly loaded page
                    // the current theme and sets its bridge objects.
                    if (e.IsSuccess)
                    {
                        ThemeBridge.Apply(web, GlobalThemeStore.Current);
                    }
                };
                core.WebMessageReceived += OnThemeWebMessage;
            }
        }

        /// <summary>
        /// Web 侧主题变化（document start script 的 MutationObserver 经 postMessage 回传）
        /// → 同步到 GlobalThemeStore 保存。
        /// </summary>
        private static void OnThemeWebMessage(
            object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // TryGetWebMessageAsString throws for non-string messages, and GetString throws
                // for a non-string kind or theme; the catch below turns each case into a silent
                // skip.
                using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
                var root = doc.RootElement;
                if (root.TryGetProperty("kind", out var k)
                    && k.GetString() == "echo-theme-changed"
                    && root.TryGetProperty("theme", out var t))
                {
                    Util.GlobalThemeStore.SetTheme(t.GetString());
                }
            }
            catch
            {
                // 非 theme 消息 / 解析异常 → 忽略, 不影响其他 message handler。
            }
        }

        private static void Apply(Microsoft.Web.WebView2.Wpf.WebView2 web, string theme)
        {
            // JSON-encoded for the same reason as in DocumentStartScript.
            string literal = System.Text.Json.JsonSerializer.Serialize(theme);
            // 通过 `ExecuteScriptAsync` 写入 data-theme + 同步 localStorage 与各页面 bridge。
            string script =
                "(function(){" +
                "var t=" + literal + ";" +
                "document.documentElement.setAttribute('data-theme',t);" +
                // 同步 preload scripts 读取的主题键（WebView2 reload 后首帧）。
                "try{localStorage.setItem('echo_settings_theme',t);}catch(e){}" +
                "try{localStorage.setItem('echo_notes_theme',t);}catch(e){}" +
                "try{localStorage.setItem('echo_calendar_theme',t);}catch(e){}" +
                "try{localStorage.setItem('echo_pet_theme',t);}catch(e){}" +
                "if(typeof window.LormeTroSetTheme==='function')" +
                "window.LormeTroSetTheme(t);" +
                "if(window.EchoSettingsBridge)window.EchoSettingsBridge.theme=t;" +
                "if(window.LormeTroNativeBridge)window.LormeTroNativeBridge.theme=t;" +
                "if(window.EchoNotesBridge)window.EchoNotesBridge.theme=t;" +
                "try{window.postMessage({type:'echo-theme',theme:t},'*');}catch(e){}" +
                "})();";
            try
            {
                // FromCurrentSynchronizationContext below needs a synchronization context, so
                // Apply must run on the dispatcher thread; if it doesn't, the catch turns the
                // throw into a warning.
                var core = web.CoreWebView2;
                if (core == null)
                {
                    return;   // WebView2 未就绪。
                }
                // 写入完成后回到 UI 线程读回 data-theme 记录日志。
                _ = core.ExecuteScriptAsync(script).ContinueWith(_ =>
                {
                    web.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            // ExecuteScriptAsync returns its result JSON-encoded, so the log shows
                            // the theme in quotes, or null when the attribute is missing.
                            core.ExecuteScriptAsync(
                                "document.documentElement.getAttribute('data-theme')")
                                .ContinueWith(r => Util.Logger.Info(
                                    "theme_applied want=" + theme + " actual=" + r.Result),
                                    TaskScheduler.FromCurrentSynchronizationContext());
                        }
                        catch { /* WebView2 teardown guard */ }
                    });
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                // 同步调用错误（WebView disposing）落日志, 不打爆 UI 线程。
                Util.Logger.Warn("theme_apply_err " + ex.Message);
            }
        }
    }
}
