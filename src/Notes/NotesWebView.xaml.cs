/*
 * Hosts the notes web page in a WebView2 control and connects it to native services. Setup runs
 * once, on first visibility. It registers the theme and account bridge scripts as document-start
 * scripts and hooks the message and navigation handlers. It then loads the bundled copy through a
 * virtual host, or the cloud page when no bundle is ready. After each successful navigation to an
 * allowed origin, a script for the local sidecar is injected. Messages from the page trigger a
 * token refresh, whose new token is posted back, or a global theme change.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using PeldeNor.AppLifecycle;
using PeldeNor.Account;
using PeldeNor.Settings;
using PeldeNor.Util;

namespace PeldeNor.Notes;

/// <summary>
/// Notes 管理器：WebView2 加载打包的 cloud-surfaces/notes（离线快路径 +
/// 云端兜底），注入与 Echolaude 同款桥接 —— accountToken / themeMode / agents /
/// runAgentStream / cancelAgent / notifyTokenExpired / setGlobalTheme。
///
/// Notes 是彻底网页化的管理器：笔记数据走账号（accountToken 直连云端页面），
/// agent（记问/编辑）复用本机探测的 CLI 子进程。需求见 cloud-surfaces/docs/NOTES_SPEC.md，
/// 契约见 EchoLaude cloud-surfaces/common api CONTRACTS.md。
///
/// 未登录时 accountToken 为空串，由页面自行处理未登录/离线。
/// </summary>
public partial class NotesWebView : UserControl
{
    private const string CloudUrl = "https://pages.example/notes/";
    /// <summary>
    /// Set before the first await, so Loaded and IsVisibleChanged firing close together still start
    /// InitAsync only once. It is never reset, so a failed setup is not retried.
    /// </summary>
    private bool _initStarted;

    public NotesWebView()
    {
        InitializeComponent();
        // Loaded can fire while the control is hidden, which is why both handlers check IsVisible.
        Loaded += (_, _) => { if (IsVisible) StartInitOnce(); };
        IsVisibleChanged += (_, _) => { if (IsVisible) StartInitOnce(); };
    }

    private async void StartInitOnce()
    {
        if (_initStarted) return;
        _initStarted = true;
        await InitAsync().ConfigureAwait(true);
    }

    private async System.Threading.Tasks.Task InitAsync()
    {
        try
        {
            await WebView.EnsureCoreWebView2Async(await WebViewEnvironment.GetAsync().ConfigureAwait(true)).ConfigureAwait(true);
            var core = WebView.CoreWebView2;
            // Both scripts are registered before any Navigate call, so they run at the start of
            // the first document and of every later one.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                ThemeBridge.DocumentStartScript()).ConfigureAwait(true);
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                BuildBridgeScript()).ConfigureAwait(true);
            core.WebMessageReceived += OnWebMessageReceived;
            core.NavigationCompleted += OnNavigationCompleted;
            ThemeBridge.Attach(WebView, this);
            StandardFontBridge.Attach(WebView, this);

            // Local path: the bundle folder is served under SurfaceLoader.VirtualHost. The OTA
            // check is started without being awaited, so it does not delay the page.
            if (SurfaceLoader.BundleReady("notes"))
            {
                var root = SurfaceLoader.ResolveServeRoot("notes");
                core.SetVirtualHostNameToFolderMapping(
                    SurfaceLoader.VirtualHost, root,
                    CoreWebView2HostResourceAccessKind.Allow);
                core.Navigate($"https://{SurfaceLoader.VirtualHost}/notes/index.html");
                Logger.Info($"notes_webview_loaded_local root={root}");
                _ = SurfaceLoader.CheckOtaAsync("notes");
            }
            else
            {
                // Cloud fallback. The bridge script's origin check accepts this page because its
                // allowed list comes from PageOrigins(CloudUrl).
                core.Navigate(CloudUrl);
                Logger.Info("notes_webview_loaded_cloud");
            }
        }
        catch (Exception ex)
        {
            FallbackText.Visibility = Visibility.Visible;
            Logger.Error("notes_webview_init_failed " + ex.Message);
        }
    }

    /// <summary>JS 字符串字面量转义（JSON 编码即合法 JS 字符串）。</summary>
    private static string JsString(string value) => JsonSerializer.Serialize(value ?? "");

    /// <summary>document-start 注入：暴露 accountToken / themeMode 常量 + 回调通道。
    /// Notes 外壳读 EchoNotesBridge（兼容 LormeTroNativeBridge）。accountToken 未登录时
    /// 为空串。token 刷新后 native 发送 echo-token-refreshed，页面 bridge 据此更新 accountToken。</summary>
    private static string BuildBridgeScript()
    {
        // The token and theme are read once, when setup builds the script. Later tokens reach the
        // page only through the echo-token-refreshed message, and an empty string means signed
        // out.
        var token = AppServices.Coordinator?.Session?.AccessTokenOrNull ?? "";
        var theme = GlobalThemeStore.Current;
        // The script returns at once unless location.origin is in the allowed list, so pages from
        // other origins never receive the token. Object.assign adds the fields to both bridge
        // objects while keeping any other properties a page already set.
        return $$"""
(function(){
  if ({{JsonSerializer.Serialize(SurfaceLoader.PageOrigins(CloudUrl))}}.indexOf(location.origin) < 0) return;
  var fields = { accountToken: {{JsString(token)}}, theme: {{JsString(theme)}} };
  function setGlobalTheme(t){ window.chrome.webview.postMessage(JSON.stringify({ kind: 'notes', method: 'setGlobalTheme', args: [t] })); }
  window.EchoNotesBridge = Object.assign(window.EchoNotesBridge || {}, fields, {
    notifyTokenExpired: function(){ window.chrome.webview.postMessage(JSON.stringify({ kind: 'notes', method: 'notifyTokenExpired' })); },
    setGlobalTheme: setGlobalTheme
  });
  window.LormeTroNativeBridge = Object.assign(window.LormeTroNativeBridge || {}, fields, { setGlobalTheme: setGlobalTheme });
  window.chrome.webview.addEventListener('message', function(ev){
    var d = ev.data; if (typeof d === 'string') { try { d = JSON.parse(d); } catch(e){ return; } }
    if (d && d.kind === 'echo-token-refreshed') {
      if (window.EchoNotesBridge) window.EchoNotesBridge.accountToken = d.token;
      if (window.LormeTroNativeBridge) window.LormeTroNativeBridge.accountToken = d.token;
    }
  });
})();
""";
    }

    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Runs after every successful navigation to the notes page, so the sidecar bridge is
        // injected again on each page load and reload.
        if (!e.IsSuccess || !SurfaceLoader.IsPageOrigin(WebView.CoreWebView2?.Source, CloudUrl)) return;
        try
        {
            // A port of zero or less means no sidecar is running, and this page load then gets no
            // EchoLaudeBridge.
            int port = await EchoLaudeSidecar.Shared.EnsureStartedAsync().ConfigureAwait(true);
            if (port <= 0)
            {
                Logger.Info("echolaude_bridge_skip_no_sidecar");
                return;
            }
            // The port is only known once the sidecar has started, so this script cannot be one of
            // the document-start scripts registered in InitAsync.
            await WebView.CoreWebView2.ExecuteScriptAsync(BuildEchoLaudeBridgeScript(port)).ConfigureAwait(true);
            Logger.Info($"echolaude_bridge_injected port={port}");
        }
        catch (Exception ex) { Logger.Warn("echolaude_bridge_inject_err " + ex.Message); }
    }

    /// <summary>同 EchoLaude 注入形状的 `window.EchoLaudeBridge`（本机 sidecar）。</summary>
    private static string BuildEchoLaudeBridgeScript(int port)
    {
        string baseUrl = $"http://127.0.0.1:{port}";
        // The agent, model, effort and permission options become x-agent-* headers only when they
        // are set. runAgentStream calls onDelta with each chunk and the text so far, ignores
        // errors thrown by onDelta, and resolves to the full text. The agent list starts empty and
        // is filled from /api/detect.
        return $$"""
(function(){
  var BASE = {{JsString(baseUrl)}};
  function hdrs(opts){ var h={}; if(opts){ if(opts.agent)h['x-agent-id']=opts.agent; if(opts.model)h['x-agent-model']=opts.model; if(opts.effort)h['x-agent-effort']=opts.effort; if(opts.permission)h['x-agent-permission']=opts.permission; } return h; }
  var bridge = {
    agents: [],
    defaultAgent: 'Claude Code',
    runAgent: function(p,opts){ return fetch(BASE+'/api/agent',{method:'POST',headers:hdrs(opts),body:p}).then(function(r){return r.text();}); },
    runAgentStream: function(p,opts,onDelta){ return fetch(BASE+'/api/agent/stream',{method:'POST',headers:hdrs(opts),body:p}).then(function(r){var rd=r.body.getReader(),dec=new TextDecoder(),full='';function pump(){return rd.read().then(function(s){if(s.done)return full;var t=dec.decode(s.value,{stream:true});full+=t;if(onDelta){try{onDelta(t,full);}catch(e){} }return pump();});}return pump();}); },
    cancelAgent: function(){ return fetch(BASE+'/api/agent/cancel',{method:'POST'}).catch(function(){}); },
    pickFile: function(){ return fetch(BASE+'/api/pickfile').then(function(r){return r.json();}).then(function(d){return (d&&d.paths)||[];}); }
  };
  window.EchoLaudeBridge = bridge;
  fetch(BASE+'/api/detect').then(function(r){return r.json();}).then(function(d){
    bridge.agents = (d&&d.agents)||[];
    bridge.defaultAgent = (bridge.agents[0]&&bridge.agents[0].name)||'Claude Code';
    if (typeof window.EchoLaudeRefresh==='function') window.EchoLaudeRefresh();
  }).catch(function(e){});
})();
""";
    }

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // An outside page could otherwise ask for a token refresh and receive the new token.
        if (!SurfaceLoader.IsPageOrigin(e.Source, CloudUrl)) return;
        try
        {
            // The bridge posts JSON.stringify output, so the message is parsed as JSON text; a
            // parse failure falls into the catch and is only logged.
            using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
            var root = doc.RootElement;
            if (!root.TryGetProperty("kind", out var kind) || kind.GetString() != "notes") return;
            var method = root.TryGetProperty("method", out var m) ? m.GetString() : null;
            Logger.Info($"notes_web_msg method={method}");
            if (method == "notifyTokenExpired")
            {
                // 主动刷新账号 token，再回灌给 WebView。
                await RefreshTokenAndReinjectAsync().ConfigureAwait(true);
            }
            else if (method == "setGlobalTheme")
            {
                var args = root.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Array && a.GetArrayLength() > 0
                    ? a[0].GetString() : null;
                GlobalThemeStore.SetTheme(args);
            }
        }
        catch (Exception ex) { Logger.Warn("notes_web_message_err " + ex.Message); }
    }

    /// <summary>主动触发账号刷新，并把最新 accessToken 推回 WebView 的 bridge。
    /// 刷新失败静默，不阻断用户当前操作。</summary>
    private async System.Threading.Tasks.Task RefreshTokenAndReinjectAsync()
    {
        try
        {
            var coordinator = AppServices.Coordinator;
            // Without a coordinator, no message is posted, so the page keeps its old token.
            if (coordinator is null)
            {
                return;
            }
            // The session token is read only after the refresh finishes, so the page gets the
            // newest one, or an empty string if there is no session.
            await coordinator.RefreshAllAsync().ConfigureAwait(true);
            var token = coordinator.Session?.AccessTokenOrNull ?? "";
            // The kind name and the token field are exactly what the listener in BuildBridgeScript
            // matches, so renaming either one stops the page from updating.
            WebView.CoreWebView2?.PostWebMessageAsString(
                JsonSerializer.Serialize(new { kind = "echo-token-refreshed", token }));
        }
        catch (Exception ex)
        {
            Logger.Warn("notes_token_refresh_err " + ex.Message);
        }
    }
}
