/*
 * Hosts the calendar web page in WebView2. Setup is deferred until the control is visible, and
 * then runs only once. Setup registers a theme script and a bridge script, hooks message handling
 * and theme and font following, then loads the local bundle if it is ready, or the cloud page if
 * not. The bridge script gives the page the account token and theme and a way to post theme
 * changes back. Messages from the page are parsed as JSON and read for a "cmd" field.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PeldeNor.AppLifecycle;
using PeldeNor.Settings;
using PeldeNor.Util;
using Microsoft.Web.WebView2.Core;

namespace PeldeNor.Calendar;

/// <summary>
/// 日历壳 WebView2 壳。对齐 Swift macOS CalendarWebView：
/// loadLocal(calendar) → 本地 bundle · 否则 https://pages.lormetro.cn/calendar/。
/// 导入本地日历的请求目前只记日志。
/// </summary>
public partial class CalendarWebView : UserControl
{
    /// <summary>
    /// The cloud page loaded when no local bundle is ready. Its origins also make up the allow-list
    /// inside the bridge script.
    /// </summary>
    private const string CloudUrl = "https://pages.lormetro.cn/calendar/";
    /// <summary>
    /// Set before the first await, so later Loaded or visibility events cannot start a second
    /// setup.
    /// </summary>
    private bool _initStarted;

    public CalendarWebView()
    {
        InitializeComponent();
        // 不在构造时 init：预实例化 UserControl 时视频背景还没 z-order 到底，
        // WebView2 HWND 在预实例化时抢到底会让视频背景全程不可见。
        // WebView 只在控件真进视觉树 (Loaded) 或可见时才初始化。
        Loaded += (_, _) => { if (IsVisible) StartInitOnce(); };
        // Both events lead to setup, so a control that loads hidden still sets up when it first
        // becomes visible.
        IsVisibleChanged += (_, _) => { if (IsVisible) StartInitOnce(); };
    }

    private async void StartInitOnce()
    {
        if (_initStarted) return;
        _initStarted = true;
        // ConfigureAwait(true) keeps the rest of setup on the UI thread, which the WebView2 calls
        // need.
        await InitAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Any failure in this sequence shows the fallback text and logs the message. The page is then
    /// left unloaded.
    /// </summary>
    private async Task InitAsync()
    {
        try
        {
            var env = await WebViewEnvironment.GetAsync().ConfigureAwait(true);
            await WebView.EnsureCoreWebView2Async(env).ConfigureAwait(true);
            var core = WebView.CoreWebView2;

            // 日历 WebView2 第一幅就跟随全局 theme / style / fontScale：
            // ThemeBridge.DocumentStartScript 注入 + theme 消息监听（不刷新页面）；
            // StandardFontBridge 挂载字体跟随。
            await core.AddScriptToExecuteOnDocumentCreatedAsync(ThemeBridge.DocumentStartScript()).ConfigureAwait(true);
            // Both scripts are registered before Navigate, so they run on the first document as
            // well as on every later one.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(BuildBridgeScript()).ConfigureAwait(true);
            core.WebMessageReceived += OnWebMessageReceived;
            ThemeBridge.Attach(WebView, this);
            StandardFontBridge.Attach(WebView, this);

            // When a local bundle is ready, its folder is mapped to the virtual host with Allow
            // access and the page is served from there.
            if (SurfaceLoader.BundleReady("calendar"))
            {
                var root = SurfaceLoader.ResolveServeRoot("calendar");
                core.SetVirtualHostNameToFolderMapping(
                    SurfaceLoader.VirtualHost,
                    root,
                    CoreWebView2HostResourceAccessKind.Allow);
                core.Navigate($"https://{SurfaceLoader.VirtualHost}/calendar/index.html");
                Logger.Info($"calendar_webview_loaded_local root={root}");
                // 已装离线包照常加载：后台静默探测 OTA 版本。
                SurfaceLoader.CheckOtaAsync("calendar");
            }
            else
            {
                core.Navigate(CloudUrl);
                Logger.Info("calendar_webview_loaded_cloud");
            }
        }
        catch (Exception err)
        {
            FallbackText.Visibility = Visibility.Visible;
            Logger.Error($"calendar_webview_init_failed {err.Message}");
        }
    }

    /// <summary>
    /// JSON-serializing a string gives a quoted, escaped JavaScript string literal. Null becomes an
    /// empty literal.
    /// </summary>
    private static string JsString(string value) => JsonSerializer.Serialize(value ?? "");

    private static string BuildBridgeScript()
    {
        // The token and theme are fixed when the script is built. A new token later reaches the
        // page only through an "echo-token-refreshed" message.
        var token = AppServices.Coordinator?.Session?.AccessTokenOrNull ?? "";
        var theme = GlobalThemeStore.Current;
        // The script does nothing on pages whose origin is not in the allowed list. Otherwise it
        // merges the token, theme and setGlobalTheme into any existing bridge object, and
        // setGlobalTheme posts an "echo-theme-changed" message.
        return $@"
(function(){{
  if ({JsonSerializer.Serialize(SurfaceLoader.PageOrigins(CloudUrl))}.indexOf(location.origin) < 0) return;
  window.LormeTroNativeBridge = Object.assign(window.LormeTroNativeBridge || {{}}, {{ accountToken: {JsString(token)}, theme: {JsString(theme)}, setGlobalTheme: function(t){{ try{{window.chrome.webview.postMessage(JSON.stringify({{kind:'echo-theme-changed',theme:t}}));}}catch(e){{}} }} }});
  window.chrome.webview.addEventListener('message', function(ev){{
    var d = ev.data; if (typeof d === 'string') {{ try {{ d = JSON.parse(d); }} catch(e){{ return; }} }}
    if (d && d.kind === 'echo-token-refreshed' && window.LormeTroNativeBridge) window.LormeTroNativeBridge.accountToken = d.token;
  }});
}})();";
    }

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // A message that is not a string, or is not valid JSON, throws here and is logged as a
            // warning.
            using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
            var root = doc.RootElement;
            // A missing "cmd" property gives null, which matches no command.
            var cmd = root.TryGetProperty("cmd", out var c) ? c.GetString() : null;
            if (cmd == "requestLocalCalendarImport")
            {
                // 只记日志，不实质导入
                Logger.Info("calendar_local_import_requested (stub · AppointmentStore 导入待装)");
            }
        }
        catch (Exception err)
        {
            Logger.Warn($"calendar_web_message_err {err.Message}");
        }
    }
}
