/*
 * Hosts the settings web page inside a WPF control and connects it to native features through a
 * JSON message bridge. The first time the control is visible, it sets up WebView2 once, registers
 * a theme script and a bridge script, and loads a local bundle if one is ready, otherwise the
 * cloud page. Page calls on window.EchoSettingsBridge post settingsBridge messages.
 * OnWebMessageReceived checks the sender origin, DispatchAsync runs the method, and PostReply
 * returns a reply with the same id so the page's pending promise settles. RefreshCaps pushes
 * updated capability data after native changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PeldeNor.AppLifecycle;
using PeldeNor.Audio;
using PeldeNor.Globe;
using PeldeNor.Home;
using PeldeNor.Home.Onboarding;
using PeldeNor.Pet;
using PeldeNor.Util;
using Microsoft.Web.WebView2.Core;

namespace PeldeNor.Settings;

/// <summary>原生 Windows 设置 surface —— WebView2 托管设置页，
/// Bridge 提供账号/主题 + 副能力（麦克风/快捷键/权限/自启动/桌宠/更新/支付）。</summary>
public partial class SettingsWebView : UserControl
{
    /// <summary>
    /// Cloud fallback page, also passed to SurfaceLoader.PageOrigins and IsPageOrigin, so both the
    /// injected script's origin check and the incoming message filter are keyed to it.
    /// </summary>
    private const string SettingsUrl = "https://pages.dictation.example/settings/";

    public SettingsWebView()
    {
        InitializeComponent();
        // Both Loaded and IsVisibleChanged are hooked because the control can load while hidden;
        // setup waits until it is actually visible, and StartInitOnce turns the second trigger
        // into a no-op.
        Loaded += (_, _) => { if (IsVisible) StartInitOnce(); };
        IsVisibleChanged += (_, _) => { if (IsVisible) StartInitOnce(); };
    }

    /// <summary>
    /// Stays null until an update check reaches the success path, so installUpdate before any check
    /// opens the fixed downloads page.
    /// </summary>
    private string? _lastDownloadUrl;  // checkAppUpdate 写入 —— installUpdate 打开真实安装包链接
    /// <summary>
    /// Kept so otaRefreshAllSurfaces can remove the old registration before adding one with fresh
    /// values; otherwise both scripts would run on every new document.
    /// </summary>
    private string? _bridgeScriptId;
    /// <summary>
    /// Set before the await, so a visibility change during a pending setup does not start a second
    /// one; nothing resets it, so a failed setup is not retried.
    /// </summary>
    private bool _initStarted;

    /// <summary>
    /// async void because it is called from event handlers; InitAsync catches its own exceptions,
    /// so none escape to the dispatcher.
    /// </summary>
    private async void StartInitOnce()
    {
        if (_initStarted) return;
        _initStarted = true;
        await InitAsync();
    }
    private async Task InitAsync()
    {
        try
        {
            // CoreWebView2 stays null until this completes, which is why later handlers use
            // null-conditional access on it.
            await WebView.EnsureCoreWebView2Async(await WebViewEnvironment.GetAsync());
            var core = WebView.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            await core.AddScriptToExecuteOnDocumentCreatedAsync(ThemeBridge.DocumentStartScript());   // 先于首屏渲染消费快照主题
            // Token, theme, device id and caps are baked into this script string when it is
            // registered. otaRefreshAllSurfaces re-registers it with current values before reloading.
            // Other changes reach the page only through echo-token-refreshed messages or RefreshCaps.
            _bridgeScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(BuildBridgeScript());
            // Attached before navigation, so the page's first bridge call cannot arrive before a
            // handler exists.
            core.WebMessageReceived += OnWebMessageReceived;
            ThemeBridge.Attach(WebView, this);
            StandardFontBridge.Attach(WebView, this);

            // 本地 bundle 优先，否则加载云端页面
            if (SurfaceLoader.BundleReady("settings"))
            {
                var root = SurfaceLoader.ResolveServeRoot("settings");
                // Serves the bundle folder under an https virtual host, giving the local page a
                // web origin like the cloud page.
                core.SetVirtualHostNameToFolderMapping(SurfaceLoader.VirtualHost, root, CoreWebView2HostResourceAccessKind.Allow);
                core.Navigate($"https://{SurfaceLoader.VirtualHost}/settings/index.html");
                Logger.Info($"settings_webview_loaded_local root={root}");
                // 后台 OTA，不阻塞首屏
                _ = SurfaceLoader.CheckOtaAsync("settings");
            }
            else
            {
                core.Navigate(SettingsUrl);
                Logger.Info($"settings_webview_loaded_cloud url={SettingsUrl}");
            }
        }
        catch (Exception ex)
        {
            // Any failure in environment creation, script registration or navigation shows the
            // fallback text instead; if it happens before the handler is attached, the page has no
            // working bridge.
            FallbackText.Visibility = Visibility.Visible;
            Logger.Error($"settings_webview_init_failed {ex.Message}");
        }
    }

    /// <summary>
    /// Serializing produces a quoted, escaped JavaScript string literal, so a value containing a
    /// quote or newline cannot break the generated script; null becomes an empty literal.
    /// </summary>
    private static string JsString(string value) => JsonSerializer.Serialize(value ?? "");

    /// <summary>
    /// Builds the settingsCaps object the page reads. Both hotkey lists come from the single
    /// selected modifier option, and the panel list only adds "Alt", so changing that option
    /// changes both.
    /// </summary>
    private static string BuildCapsJson()
    {
        var opt = ModifierTriggerOptionStore.SelectedOption;
        return JsonSerializer.Serialize(new
        {
            sectionIds = new[] { "membership", "account", "permission", "recording", "commands", "pet", "general", "update" },
            platform = "windows",
            buildType = "web_alipay",
            capsAreAuthoritative = true,
            hostPermissions = new[] { "mic", "clipboard" },
            globeModifierKeys = new[] { opt.ShortDisplayName },
            echoPanelHotkeys = new[] { opt.ShortDisplayName, "Alt" },
            currentMicName = CurrentMicName(),
            appVersion = UpdateSettingsView.LocalVersion(),
        });
    }

    /// <summary>
    /// Returns the selected device's name if its id is still in the current enumeration, otherwise
    /// the system default's name, otherwise the fixed placeholder. For example, a stale id left
    /// after unplugging a mic falls through to the default. Any device API exception also yields
    /// the placeholder.
    /// </summary>
    private static string CurrentMicName()
    {
        try
        {
            var selected = AudioInputDeviceSelection.SelectedDeviceId;
            var devices = AudioInputDevices.Enumerate();
            if (!string.IsNullOrEmpty(selected))
            {
                foreach (var d in devices)
                    if (d.Id == selected) return d.Name;
            }
            return AudioInputDevices.GetDefault()?.Name ?? "默认输入设备";
        }
        catch
        {
            return "默认输入设备";
        }
    }

    /// <summary>
    /// Updates the live page without reloading, since the bridge script only captured caps when it
    /// was registered. Both steps are guarded, so the script does nothing before the page defines
    /// them. The ExecuteScriptAsync task is discarded.
    /// </summary>
    private void RefreshCaps()
    {
        try
        {
            var capsJson = BuildCapsJson();
            // Doubled braces are escapes in the interpolated string and emit single braces into
            // the JavaScript.
            var script = $"(function(){{if(window.EchoSettingsBridge){{window.EchoSettingsBridge.settingsCaps={capsJson};}}if(typeof window.EchoSettingsRefresh==='function')window.EchoSettingsRefresh();}})();";
            _ = WebView.CoreWebView2?.ExecuteScriptAsync(script);
        }
        catch (Exception ex) { Logger.Warn($"settings_refresh_caps_err {ex.Message}"); }
    }

    /// <summary>
    /// Opens the menu and returns at once, so the user's pick runs later through onPick rather than
    /// becoming the result of the bridge call that opened it.
    /// </summary>
    private void ShowPickerMenu<T>(IEnumerable<T> items, Func<T, string> label, Action<T> onPick)
    {
        var menu = new ContextMenu { PlacementTarget = WebView };
        foreach (var item in items)
        {
            var captured = item;
            var mi = new MenuItem { Header = label(captured) };
            mi.Click += (_, _) => onPick(captured);
            menu.Items.Add(mi);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Token, device id, theme and caps are read at call time. The $$ raw string keeps single
    /// JavaScript braces literal and uses double braces for holes.
    /// </summary>
    private string BuildBridgeScript()
    {
        // 注入 token/主题/设备 id/初始能力清单，页面通过 postMessage(JSON) 调用原生方法
        var token = AppServices.Coordinator?.Session?.AccessTokenOrNull ?? "";
        var deviceId = AppServices.Coordinator?.Device?.Id ?? "";
        var theme = GlobalThemeStore.Current;
        var initialCaps = BuildCapsJson();
        // The script runs only on origins from PageOrigins and exits early elsewhere. call()
        // numbers requests sb_1, sb_2, and so on, and keeps each resolve/reject in pending until
        // the reply with that id arrives. Replies with unknown ids are ignored, and a failed reply
        // without an error text rejects with 'settings_bridge_error'.
        return $$"""

(function(){
  if ({{JsonSerializer.Serialize(SurfaceLoader.PageOrigins(SettingsUrl))}}.indexOf(window.location.origin) < 0) return;
  var pending = {}; var seq = 0;
  function call(method, args){
    return new Promise(function(resolve, reject){
      var id = 'sb_' + (++seq);
      pending[id] = { resolve: resolve, reject: reject };
      window.chrome.webview.postMessage(JSON.stringify({ kind: 'settingsBridge', id: id, method: method, args: args || [] }));
    });
  }
  window.chrome.webview.addEventListener('message', function(ev){
    var d = ev.data; if (typeof d === 'string') { try { d = JSON.parse(d); } catch(e){ return; } }
    if (!d) return;
    if (d.kind === 'settingsBridgeReply') {
      var p = pending[d.id]; if (!p) return; delete pending[d.id];
      if (d.ok) p.resolve(d.result); else p.reject(new Error(d.error || 'settings_bridge_error'));
      return;
    }
    if (d.kind === 'echo-token-refreshed' && window.EchoSettingsBridge) { window.EchoSettingsBridge.accountToken = d.token; return; }
    if (d.kind === 'echo-settings-caps-changed') { if (typeof window.EchoSettingsRefresh === 'function') window.EchoSettingsRefresh(); return; }
  });
  function m(name){ return function(){ return call(name, Array.prototype.slice.call(arguments)); }; }
  window.EchoSettingsBridge = {
    accountToken: {{JsString(token)}},
    account: null,
    theme: {{JsString(theme)}},
    deviceId: {{JsString(deviceId)}},
    settingsCaps: {{initialCaps}},
    setGlobalTheme: m('setGlobalTheme'),
    requestLogin: m('requestLogin'),
    requestLogout: m('requestLogout'),
    notifyTokenExpired: m('notifyTokenExpired'),
    getPermissionStatus: m('getPermissionStatus'),
    openSystemSettings: m('openSystemSettings'),
    rebindHotkey: m('rebindHotkey'),
    rebindEchoPanelHotkey: m('rebindEchoPanelHotkey'),
    listMicDevices: m('listMicDevices'),
    selectMic: m('selectMic'),
    refreshDevices: m('refreshDevices'),
    setAutostart: m('setAutostart'),
    checkAppUpdate: m('checkAppUpdate'),
    installUpdate: m('installUpdate'),
    otaRefreshAllSurfaces: m('otaRefreshAllSurfaces'),
    petSetVisible: m('petSetVisible'),
    petStartPlacement: m('petStartPlacement'),
    petConfirmPlacement: m('petConfirmPlacement'),
    openExternalUrl: m('openExternalUrl'),
    openPaymentForm: m('openPaymentForm'),
    openMailFeedback: m('openMailFeedback'),
    replayOnboarding: m('replayOnboarding'),
    setStandardFont: m('setStandardFont')
  };
})();
""";
    }

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Declared outside try so the catch can still reply once the id was parsed; failures
        // before that are only logged, leaving the page's promise pending.
        var id = "";  // 空 id 表示调用方只需副作用不需 reply
        // Messages from any other origin are dropped without a reply.
        if (!SurfaceLoader.IsPageOrigin(e.Source, SettingsUrl)) return;
        try
        {
            // TryGetWebMessageAsString throws if the message was posted as a non-string; the
            // injected call() always stringifies, and any throw lands in the catch.
            using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
            var root = doc.RootElement;
            if (!root.TryGetProperty("kind", out var kindEl) || kindEl.GetString() != "settingsBridge") return;
            id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
            var method = root.TryGetProperty("method", out var mEl) ? mEl.GetString() ?? "" : "";
            // A missing or non-array args becomes default(JsonElement), which Arg and BoolArg turn
            // into null and false.
            var args = root.TryGetProperty("args", out var aEl) && aEl.ValueKind == JsonValueKind.Array
                ? aEl : default;

            var (ok, result, error) = await DispatchAsync(method, args);
            PostReply(id, ok, result, error);
        }
        catch (Exception ex)
        {
            Logger.Warn($"settings_web_message_err {ex.Message}");
            if (id.Length > 0) PostReply(id, false, null, ex.Message);
        }
    }

    /// <summary>
    /// Only JSON true or the string "true" in any case yields true; 1, "yes", null or a missing
    /// index yield false.
    /// </summary>
    private static bool BoolArg(JsonElement args, int i)
    {
        if (args.ValueKind != JsonValueKind.Array || args.GetArrayLength() <= i) return false;
        var e = args[i];
        return e.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => string.Equals(e.GetString(), "true", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }
    /// <summary>
    /// Strings are returned unquoted; other kinds return their JSON text, so 5 becomes "5". A
    /// missing index gives null.
    /// </summary>
    private static string? Arg(JsonElement args, int i)
    {
        if (args.ValueKind != JsonValueKind.Array || args.GetArrayLength() <= i) return null;
        return args[i].ValueKind == JsonValueKind.String ? args[i].GetString() : args[i].ToString();
    }

    /// <summary>(ok, result, error)</summary>
    private async Task<(bool ok, object? result, string? error)> DispatchAsync(string method, JsonElement args)
    {
        // Only the default case reports ok=false. Exceptions thrown by a case propagate to
        // OnWebMessageReceived, which replies with the exception message.
        switch (method)
        {
            case "setGlobalTheme":
                Logger.Info($"settings_set_global_theme arg={Arg(args, 0)}");
                GlobalThemeStore.SetTheme(Arg(args, 0));
                return (true, null, null);

            case "setStandardFont":
                Logger.Info($"settings_set_standard_font arg={BoolArg(args, 0)}");
                StandardFontStore.SetStandardFont(BoolArg(args, 0));
                return (true, null, null);

            case "requestLogin":
                HomeNavigationCoordinator.Shared.ShowSettingsAccount();
                return (true, null, null);

            case "requestLogout":
                AppServices.AccountState?.SignOut();
                Logger.Info("settings_request_logout signed_out");
                return (true, null, null);

            case "notifyTokenExpired":
                await RefreshTokenAndReinjectAsync();
                return (true, null, null);

            case "getPermissionStatus":
            {
                var micAllowed = MicPermissionService.GetStatus() == MicPermissionStatus.Allowed;
                return (true, new { voice = micAllowed, recording = micAllowed }, null);
            }

            case "openSystemSettings":
                OpenSystemSettings(Arg(args, 0));
                return (true, null, null);

            case "openExternalUrl":
                // ok mirrors OpenUrl, so a rejected scheme or a failed launch rejects the page's
                // promise.
                return (OpenUrl(Arg(args, 0)), null, null);

            case "openMailFeedback":
            {
                // A missing address passes null, so OpenUrl returns false and the call fails.
                var email = Arg(args, 0);
                // 走用户默认邮件客户端 mailto:
                return (OpenUrl(string.IsNullOrEmpty(email) ? null : $"mailto:{email}"), null, null);
            }

            case "setAutostart":
                if (BoolArg(args, 0)) AppLifecycle.AutoLaunchService.Enable();
                else AppLifecycle.AutoLaunchService.Disable();
                // BoolArg is read again only for the log; it yields the same value as the branch
                // above.
                Logger.Info($"settings_set_autostart enabled={BoolArg(args, 0)}");
                return (true, null, null);

            case "petSetVisible":
                PetVisibilityStore.Shared.IsPetVisible = BoolArg(args, 0);
                return (true, null, null);

            case "petStartPlacement":
                // Placement forces the pet visible first, so a hidden pet can still be placed.
                PetVisibilityStore.Shared.IsPetVisible = true;
                PetPlacementStore.Shared.SetPlacementMode(true);
                return (true, null, null);

            case "petConfirmPlacement":
                PetPlacementStore.Shared.SetPlacementMode(false);  // 确认即退出放置
                return (true, null, null);

            case "replayOnboarding":
                OnboardingWebView.PendingReplay = true;
                OnboardingCoordinator.Shared.Restart();
                return (true, null, null);

            case "listMicDevices":  // 原生 WPF 上下文菜单，选中后回写 selectMic
            {
                // The reply is sent while the menu is open. The choice is applied later, and
                // RefreshCaps then updates currentMicName.
                ShowPickerMenu(AudioInputDevices.Enumerate(), d => d.Name,
                    d => { AudioInputDeviceSelection.SelectedDeviceId = d.Id; RefreshCaps(); });
                return (true, null, null);
            }

            case "selectMic":
            {
                var deviceId = Arg(args, 0);
                if (!string.IsNullOrEmpty(deviceId)) { AudioInputDeviceSelection.SelectedDeviceId = deviceId; RefreshCaps(); }
                return (true, null, null);
            }

            case "refreshDevices":
                // The result is discarded; RefreshCaps enumerates again through CurrentMicName to
                // compute the name.
                AudioInputDevices.Enumerate();  // 刷新输入设备枚举 + 回写 settingsCaps.currentMicName
                RefreshCaps();
                return (true, null, null);

            case "rebindHotkey":
            // Both methods open the same picker and write the same option, which BuildCapsJson
            // uses for both the globe key and panel hotkey lists.
            case "rebindEchoPanelHotkey":
            {
                ShowPickerMenu(ModifierTriggerOption.All, o => o.DisplayName,
                    o => { ModifierTriggerOptionStore.SelectedOption = o; RefreshCaps(); });
                return (true, null, null);
            }

            case "checkAppUpdate":
                // Update failures come back inside the result object with ok=true, not as a
                // rejected call.
                return (true, await CheckAppUpdateAsync(), null);

            case "installUpdate":
                // Falls back to the fixed downloads page when no check has stored a link.
                OpenUrl(_lastDownloadUrl ?? "https://www.dictation.example/downloads/");
                return (true, null, null);

            case "otaRefreshAllSurfaces":
            {
                var core = WebView.CoreWebView2;
                if (core != null)
                {
                    // Order matters: remove the old registration, add one carrying the current
                    // token, theme and caps, then reload so the new document runs only the fresh
                    // script.
                    if (_bridgeScriptId != null) core.RemoveScriptToExecuteOnDocumentCreated(_bridgeScriptId);
                    _bridgeScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(BuildBridgeScript());
                    core.Reload();  // 整页刷新（用户按钮触发）
                }
                return (true, null, null);
            }

            case "openPaymentForm":
            {
                // The first three args go to TryOpen; ok stays true even when nothing opened, and
                // the page must read opened.
                var opened = PaymentWindow.TryOpen(Window.GetWindow(this), Arg(args, 0), Arg(args, 1), Arg(args, 2));
                return (true, new { opened }, null);
            }

            default:
                Logger.Warn($"settings_bridge_unknown method={method}");
                return (false, null, "unknown_method");
        }
    }

    /// <summary>token 过期被动 refresh：走 Coordinator.RefreshAllAsync → 回灌 Bridge.accountToken。</summary>
    private async Task RefreshTokenAndReinjectAsync()
    {
        try
        {
            // With no coordinator nothing is posted, and the page keeps its old token.
            var coord = AppServices.Coordinator; if (coord == null) return;
            await coord.RefreshAllAsync();
            var token = coord.Session?.AccessTokenOrNull ?? "";
            // Matches the bridge script listener, which copies token into
            // EchoSettingsBridge.accountToken without a reload.
            var reply = JsonSerializer.Serialize(new { kind = "echo-token-refreshed", token });
            WebView.CoreWebView2?.PostWebMessageAsString(reply);
        }
        catch (Exception ex) { Logger.Warn($"settings_token_refresh_err {ex.Message}"); }
    }

    /// <summary>checkAppUpdate → /v1/app-version-check。404 时返回结构化结果而不是 http_404。</summary>
    private async Task<object> CheckAppUpdateAsync()
    {
        // Result cases: 404 gives available=false and upToDate=false; another failure status gives
        // error "http_<code>", e.g. "http_500"; any exception, including unparsable JSON, gives
        // error "network". Only the success path sets _lastDownloadUrl.
        var local = UpdateSettingsView.LocalVersion();
        try
        {
            // An environment variable can override the API base URL; otherwise the built-in
            // default is used.
            var baseUrl = System.Environment.GetEnvironmentVariable("LORMETRO_API_BASE_URL") ?? "https://api.dictation.example";
            var url = $"{baseUrl}/v1/app-version-check?platform=windows&version={Uri.EscapeDataString(local)}";
            using var resp = await AppServices.SharedHttp.GetAsync(url);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new { current = local, available = false, upToDate = false };
            if (!resp.IsSuccessStatusCode) return new { current = local, available = false, error = $"http_{(int)resp.StatusCode}" };
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var latest = doc.RootElement.TryGetProperty("latest", out var lEl) && lEl.ValueKind == JsonValueKind.String ? lEl.GetString() ?? "" : "";
            var downloadUrl = doc.RootElement.TryGetProperty("downloadUrl", out var dEl) && dEl.ValueKind == JsonValueKind.String ? dEl.GetString() : null;
            // available needs a non-empty latest that IsNewer ranks above the local version; a
            // missing latest field always yields false.
            var available = latest.Length > 0 && UpdateSettingsView.IsNewer(latest, local);
            // A missing download link, or one that IsTrustedDownloadUrl rejects, is replaced by
            // the fixed downloads page.
            _lastDownloadUrl = downloadUrl is not null && UpdateSettingsView.IsTrustedDownloadUrl(downloadUrl) ? downloadUrl : "https://www.dictation.example/downloads/";
            return new { current = local, latest, available, downloadUrl = _lastDownloadUrl };
        }
        catch (Exception ex)
        {
            Logger.Warn($"settings_check_update_err {ex.Message}");
            return new { current = local, available = false, error = "network" };
        }
    }

    private static void OpenSystemSettings(string? which)
    {
        // null or any unrecognized key opens the general privacy page.
        var uri = which switch
        {
            "mic" => "ms-settings:privacy-microphone",
            "clipboard" => "ms-settings:privacy-clipboard",
            _ => "ms-settings:privacy",
        };
        OpenUrl(uri);
    }

    /// <summary>
    /// Returns false for null or empty input, for a URL that fails IsOpenableUrl, and when the
    /// shell launch throws. Otherwise the URL goes to the system's default handler.
    /// </summary>
    private static bool OpenUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        if (!IsOpenableUrl(url))
        {
            Logger.Warn($"settings_open_url_rejected url={url}");
            return false;
        }
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); return true; }
        catch (Exception ex) { Logger.Warn($"settings_open_url_err url={url} {ex.Message}"); return false; }
    }

    private static bool IsOpenableUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttp
            || uri.Scheme == Uri.UriSchemeHttps
            || uri.Scheme == Uri.UriSchemeMailto
            || string.Equals(uri.Scheme, "ms-settings", StringComparison.OrdinalIgnoreCase);
    }

    private void PostReply(string id, bool ok, object? result, string? error)
    {
        // An empty id means the caller wants no reply; serialization or posting errors are logged
        // and not rethrown.
        if (id.Length == 0) return;
        try
        {
            var payload = JsonSerializer.Serialize(new { kind = "settingsBridgeReply", id, ok, result, error });
            WebView.CoreWebView2?.PostWebMessageAsString(payload);
        }
        catch (Exception ex) { Logger.Warn($"settings_post_reply_err {ex.Message}"); }
    }
}
