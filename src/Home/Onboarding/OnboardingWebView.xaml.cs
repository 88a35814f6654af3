/*
 * Hosts the onboarding pages in WebView2 and links them to native state through a promise-based
 * message bridge. Init runs once, when the control is both loaded and visible. It sets up the
 * events client, creates the WebView2 core, injects the bridge script before any page script,
 * hooks the message and navigation handlers, then loads either a local virtual-host bundle or a
 * remote page, and finally subscribes to recording and trigger-option changes. Page calls come in
 * as JSON messages, go through DispatchAsync, and are answered by PostReply with the same id.
 * Native changes are pushed by calling optional window functions, and Unloaded stops the mic poll
 * and drops the subscriptions.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using PeldeNor.Audio;
using PeldeNor.Util;

namespace PeldeNor.Home.Onboarding;

/// <summary>
/// WebView-engine onboarding surface. Renders the onboarding pages (local
/// bundle when staged, cloud page otherwise) and injects
/// window.EchoOnboardingBridge for permissions, trigger option, mic devices,
/// pet visibility, completion and event reporting. This view never navigates
/// away itself.
/// </summary>
public partial class OnboardingWebView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Set just before opening onboarding in replay mode; captured and cleared
    /// by the next instance.
    /// </summary>
    public static bool PendingReplay;

    /// <summary>
    /// Replay flag taken from PendingReplay; only used in the bridge caps and the load log.
    /// </summary>
    private readonly bool _replay;

    /// <summary>
    /// Page loaded when the local onboarding bundle is not staged.
    /// </summary>
    private const string CloudUrl = "https://pages.voiceapp.example/onboarding/";

    /// <summary>
    /// Non-null means already subscribed to the recording bus; Teardown disposes it and sets it
    /// back to null.
    /// </summary>
    private IDisposable? _recordingObserver;
    private bool _hotkeySubscribed;
    private bool _initStarted;
    /// <summary>
    /// Stays null when InitTelemetry fails, and then forwarded events are dropped.
    /// </summary>
    private Network.ApiClient? _eventsApi;
    /// <summary>
    /// Mic-permission poll timer, created after the first successful navigation.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _micPoll;
    /// <summary>
    /// Added to every forwarded event; stays "" if telemetry init failed.
    /// </summary>
    private string _deviceId = "";
    /// <summary>
    /// Last mic state seen by the poll, so only transitions are pushed to the page.
    /// </summary>
    private string _lastMicState = "";

    public OnboardingWebView()
    {
        InitializeComponent();
        // Capture + consume the replay flag at construction.
        _replay = PendingReplay;
        // Clearing the static flag means a later instance opens in normal mode unless the flag is
        // set again.
        PendingReplay = false;
        // Init is deferred until the control is loaded and visible.
        Loaded += (_, _) => { if (IsVisible) StartInitOnce(); };
        // Also start when visibility arrives after Loaded.
        IsVisibleChanged += (_, _) => { if (IsVisible) StartInitOnce(); };
        // Teardown only stops the poll and removes the native subscriptions; the WebView itself is
        // left as is.
        Unloaded += (_, _) => Teardown();
    }

    // ── Bridge (window.EchoOnboardingBridge) ────────────────────────────────

    private async void StartInitOnce()
    {
        if (_initStarted) return;
        // Set before the await, so Loaded and IsVisibleChanged firing close together start init
        // only once.
        _initStarted = true;
        // async void caller: InitAsync catches its own exceptions, so nothing escapes here.
        await InitAsync();
    }

    private async System.Threading.Tasks.Task InitAsync()
    {
        // Any failure shows FallbackText and logs; the steps after the failing one do not run.
        try
        {
            // One shared authed client for all onboarding telemetry.
            InitTelemetry();

            // Must finish before CoreWebView2 is touched below.
            await WebView.EnsureCoreWebView2Async(await Util.WebViewEnvironment.GetAsync());
            CoreWebView2Settings settings = WebView.CoreWebView2.Settings;
            // Turns off the browser's own right-click menu on the pages.
            settings.AreDefaultContextMenusEnabled = false;

            // Awaited before any Navigate, so the bridge exists when page scripts run; the caps
            // inside it are a snapshot taken at this moment.
            await WebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildBridgeScript());
            // Both handlers are attached before navigation, so the first NavigationCompleted is
            // not missed.
            WebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            WebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

            // Local bundle when staged; cloud page otherwise.
            if (Settings.SurfaceLoader.BundleReady("onboarding"))
            {
                string root = Settings.SurfaceLoader.ResolveServeRoot("onboarding");
                // Maps the served folder under the virtual host, so the bundle loads over an https
                // URL like a normal site.
                WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    Settings.SurfaceLoader.VirtualHost, root,
                    CoreWebView2HostResourceAccessKind.Allow);
                WebView.CoreWebView2.Navigate(
                    $"https://{Settings.SurfaceLoader.VirtualHost}/onboarding/index.html");
                Logger.Info($"onboarding_webview_loaded_local root={root} replay={_replay}");
                // The returned task is not awaited; navigation and subscriptions go on without it.
                Settings.SurfaceLoader.CheckOtaAsync("onboarding");
            }
            else
            {
                WebView.CoreWebView2.Navigate(CloudUrl);
                Logger.Info("onboarding_webview_loaded_cloud");
            }

            // Native state → page push channels (recording lifecycle, hotkey).
            SubscribeRecordingBus();
            // Each subscribe helper guards against subscribing twice.
            SubscribeHotkey();
        }
        catch (Exception ex)
        {
            FallbackText.Visibility = Visibility.Visible;
            Logger.Error("onboarding_webview_init_failed " + ex.Message);
        }
    }

    /// <summary>
    /// Serializes to a quoted, escaped JSON string literal, with null treated as ""; e.g. a"b
    /// becomes "a\"b".
    /// </summary>
    private static string JsString(string value) =>
        JsonSerializer.Serialize(value ?? "");

    /// <summary>The onboarding-owned bridge surface, installed before page scripts.</summary>
    private string BuildBridgeScript()
    {
        // Serialized once; the page reads it as onboardingCaps, and later changes arrive only
        // through the push functions.
        string capsJson = JsonSerializer.Serialize(new
        {
            platform = "windows",
            replay = _replay,
            triggerOption = Globe.ModifierTriggerOptionStore.SelectedOption.RawValue,
            permissions = new[] { new { id = "mic", state = MicStateString() } },
            supportsMicDevicePicker = false,
        });
        // call() gives each request an id 'ob_' + seq, stores its resolve/reject, and posts the
        // JSON. The listener settles the entry with the matching id and deletes it, ignoring
        // unknown ids. The same methods are merged into both globals with Object.assign, keeping
        // any other properties already there.
        return @"
(function(){
  var pending = {}; var seq = 0;
  function call(method, args){
    return new Promise(function(resolve, reject){
      var id = 'ob_' + (++seq);
      pending[id] = { resolve: resolve, reject: reject };
      window.chrome.webview.postMessage(JSON.stringify({ kind: 'onboardingBridge', id: id, method: method, args: args || [] }));
    });
  }
  window.chrome.webview.addEventListener('message', function(ev){
    var d = ev.data; if (typeof d === 'string') { try { d = JSON.parse(d); } catch(e){ return; } }
    if (!d) return;
    if (d.kind === 'onboardingBridgeReply') {
      var p = pending[d.id]; if (!p) return; delete pending[d.id];
      if (d.ok) p.resolve(d.result); else p.reject(new Error(d.error || 'onboarding_bridge_error'));
    }
  });
  function m(name){ return function(){ return call(name, Array.prototype.slice.call(arguments)); }; }
  var b = {
    onboardingCaps: " + capsJson + @",
    getPermissionStatus: m('getPermissionStatus'),
    requestPermission: m('requestPermission'),
    openSystemSettings: m('openSystemSettings'),
    setTriggerOption: m('setTriggerOption'),
    listMicDevices: m('listMicDevices'),
    setMicDevice: m('setMicDevice'),
    setPetVisible: m('setPetVisible'),
    markOnboardingDone: m('markOnboardingDone'),
    skipOnboarding: m('skipOnboarding'),
    reportOnboardingEvent: m('reportOnboardingEvent')
  };
  window.EchoOnboardingBridge = Object.assign(window.EchoOnboardingBridge || {}, b);
  window.LormeTroNativeBridge = Object.assign(window.LormeTroNativeBridge || {}, b);
})();";
    }

    /// <summary>
    /// async void event handler, so every exception is caught inside.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Declared outside the try so the catch can still send an error reply once the id is
        // known.
        string id = "";
        try
        {
            // A non-string message makes this throw; the catch then only logs, because id is still
            // empty.
            using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
            var root = doc.RootElement;
            // Messages of any other kind are ignored without a reply.
            if (!root.TryGetProperty("kind", out var kind) || kind.GetString() != "onboardingBridge") return;
            id = root.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? "") : "";
            string method = root.TryGetProperty("method", out var mEl) ? (mEl.GetString() ?? "") : "";
            // When args is missing or not an array, this is the default element, and Arg and
            // BoolArg then return null and false.
            JsonElement args = root.TryGetProperty("args", out var aEl) && aEl.ValueKind == JsonValueKind.Array
                ? aEl : default;

            var (ok, result, error) = await DispatchAsync(method, args);
            // Unknown methods also get a reply, with ok false.
            PostReply(id, ok, result, error);
        }
        catch (Exception ex)
        {
            Logger.Warn("onboarding_web_message_err " + ex.Message);
            // Only replies if the id was already read; failing earlier leaves the page's promise
            // pending.
            if (id.Length > 0) PostReply(id, false, null, ex.Message);
        }
    }

    /// <summary>
    /// String values come back as is and others as their JSON text (5 gives "5"); an index out of
    /// range gives null.
    /// </summary>
    private static string? Arg(JsonElement args, int i) =>
        args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > i
            ? (args[i].ValueKind == JsonValueKind.String ? args[i].GetString() : args[i].ToString())
            : null;

    /// <summary>
    /// Only JSON true, or the string "true" in any case, is true; 1, "yes" or a missing argument
    /// give false.
    /// </summary>
    private static bool BoolArg(JsonElement args, int i)
    {
        if (args.ValueKind != JsonValueKind.Array || args.GetArrayLength() <= i) return false;
        return args[i].ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => string.Equals(args[i].GetString(), "true", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    private static object MicSnapshot() =>
        new { permissions = new[] { new { id = "mic", state = MicStateString() } } };

    /// <summary>
    /// Any status other than Allowed or Denied is reported as undetermined.
    /// </summary>
    private static string MicStateString() => MicPermissionService.GetStatus() switch
    {
        Audio.MicPermissionStatus.Allowed => "granted",
        Audio.MicPermissionStatus.Denied => "denied",
        _ => "undetermined",
    };

    /// <summary>
    /// Every branch finishes synchronously and returns a completed task; the tuple is what
    /// PostReply serializes.
    /// </summary>
    private System.Threading.Tasks.Task<(bool ok, object? result, string? error)> DispatchAsync(string method, JsonElement args)
    {
        switch (method)
        {
            case "getPermissionStatus":
                return Ok(MicSnapshot());
            case "requestPermission":
                // No programmatic mic prompt here — open the OS privacy page instead.
                OpenSystemSettings(Arg(args, 0) ?? "mic");
                // The snapshot is taken right after opening Settings; a change the user makes
                // later reaches the page through the poll.
                return Ok(MicSnapshot());
            case "openSystemSettings":
                OpenSystemSettings(Arg(args, 0));
                return Ok(null);
            case "setTriggerOption":
                Globe.ModifierTriggerOptionStore.SelectedOption =
                    Globe.ModifierTriggerOption.FromRawValue(Arg(args, 0));
                return Ok(null);
            case "listMicDevices":
                return Ok(ListRealMicDevices());
            case "setMicDevice":
                string deviceId = Arg(args, 0) ?? "";
                // A missing or empty id keeps the current selection.
                if (!string.IsNullOrEmpty(deviceId)) AudioInputDeviceSelection.SelectedDeviceId = deviceId;
                return Ok(null);
            case "setPetVisible":
                // A missing argument reads as false and hides the pet.
                Pet.PetVisibilityStore.Shared.IsPetVisible = BoolArg(args, 0);
                return Ok(null);
            case "markOnboardingDone":
            case "skipOnboarding":
                // Done and skip end onboarding the same way; the page receives {ok:true}.
                OnboardingCoordinator.Shared.FinishNow();
                Logger.Info("onboarding_web_" + method);
                return Ok(new { ok = true });
            case "reportOnboardingEvent":
                // Not awaited, so the page gets its reply at once; errors are swallowed inside.
                ForwardOnboardingEventAsync(Arg(args, 0));
                return Ok(null);
            default:
                Logger.Warn("onboarding_bridge_unknown method=" + method);
                // The page promise rejects with "unknown_method".
                return System.Threading.Tasks.Task.FromResult<(bool, object?, string?)>((false, null, "unknown_method"));
        }
    }

    private static System.Threading.Tasks.Task<(bool ok, object? result, string? error)> Ok(object? result) =>
        System.Threading.Tasks.Task.FromResult<(bool, object?, string?)>((true, result, null));

    /// <summary>
    /// Shared authed analytics client used to deliver onboarding events.
    /// </summary>
    private void InitTelemetry()
    {
        try
        {
            var coord = AppLifecycle.AppServices.EnsureCoordinator();
            // The environment variable overrides the default API base URL.
            string baseUrl = Environment.GetEnvironmentVariable("LORMETRO_API_BASE_URL") ?? "https://api.voiceapp.example";
            _deviceId = coord.Device.Id;
            // The token lambda reads the session's current token on each call rather than
            // capturing it once.
            _eventsApi = new Network.ApiClient(
                AppLifecycle.AppServices.SharedHttp,
                baseUrl,
                () => coord.Session.AccessTokenOrNull,
                ct => coord.ForceRefreshTokenAsync(ct));
        }
        catch (Exception ex) { Logger.Warn("onboarding_telemetry_init_err " + ex.Message); }
    }

    /// <summary>
    /// reportOnboardingEvent → one analytics event {event, ts(ms), params}.
    /// Without a client nothing is sent; any failure is swallowed — events are
    /// strictly best-effort, the onboarding page never sees an error.
    /// </summary>
    private async System.Threading.Tasks.Task ForwardOnboardingEventAsync(string? json)
    {
        // Empty or whitespace payloads are dropped before parsing.
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            if (_eventsApi == null) return; // not wired → fail closed
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            string evt = r.TryGetProperty("event", out var evElem) ? (evElem.GetString() ?? "") : "";
            if (evt.Length == 0) return; // no event name → drop
            var p = new System.Collections.Generic.Dictionary<string, object>();
            // Copies every top-level field except event; e.g. {"event":"step_view","step":3}
            // becomes event step_view with params {step:3, deviceId}. Clone keeps the values
            // usable after doc is disposed.
            foreach (var prop in r.EnumerateObject())
                if (prop.Name != "event") p[prop.Name] = prop.Value.Clone(); // preserve the JSON value's own type
            // Overwrites any deviceId the page sent.
            p["deviceId"] = _deviceId;
            // The timestamp is taken at native send time, not taken from the page.
            long ts = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await _eventsApi.TrackEventsAsync(
                new[] { new Network.AnalyticsEvent(evt, ts, p) });
        }
        catch (Exception ex) { Logger.Info("onboarding_event_forward_err " + ex.Message); }
    }

    /// <summary>
    /// Real microphone devices for the page, routed through the AudioInputDevices
    /// abstraction; this method only filters ghost virtual inputs before handing
    /// the list to the page.
    /// </summary>
    private static object ListRealMicDevices()
    {
        try
        {
            // The ghost filter runs before both the list and the default pick, so a filtered
            // device is never the default.
            var all = AudioInputDevices.Enumerate()
                .Where(d => !IsGhostMic(d.Name))
                .ToList();
            var devices = all
                .Select(d => new { id = d.Id, name = d.Name, isDefaultDevice = d.IsDefault })
                .ToList();
            string? defaultId = null;
            if (all.Count > 0)
            {
                var sysDefault = all.FirstOrDefault(d => d.IsDefault);
                // Uses the Id of the first device flagged IsDefault; an empty Id falls back to the
                // first remaining device.
                defaultId = string.IsNullOrEmpty(sysDefault.Id) ? all[0].Id : sysDefault.Id;
            }
            return new { devices, defaultId };
        }
        catch (Exception ex)
        {
            Logger.Warn("onboarding_list_mic_err " + ex.Message);
            // On error the page still gets a successful reply, with no devices and a null default.
            return new { devices = Array.Empty<object>(), defaultId = (string?)null };
        }
    }

    /// <summary>
    /// Heuristic virtual/ghost-mic filter: device names routinely include
    /// loopback/"what you hear" endpoints (Stereo Mix, 立体声混音, virtual
    /// cables) that are not real microphones.
    /// </summary>
    private static bool IsGhostMic(string? name)
    {
        // Lowercasing makes the English matches case-insensitive; "混音" also covers "立体声混音". E.g.
        // "Stereo Mix (USB)" is filtered out.
        string n = (name ?? "").ToLowerInvariant();
        return n.Contains("stereo mix") || n.Contains("立体声混音")
            || n.Contains("混音") || n.Contains("what u hear") || n.Contains("wave out")
            || n.Contains("loopback");
    }

    private static void OpenSystemSettings(string? which)
    {
        // Null or unknown values open the general privacy page.
        string uri = which switch
        {
            "mic" => "ms-settings:privacy-microphone",
            "clipboard" => "ms-settings:privacy-clipboard",
            _ => "ms-settings:privacy",
        };
        // UseShellExecute is needed so the ms-settings URI is passed to the shell instead of being
        // run as a file.
        try { Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true }); }
        catch (Exception ex) { Logger.Warn("onboarding_open_settings_err " + ex.Message); }
    }

    /// <summary>
    /// Replies to a bridge call by its id.
    /// </summary>
    private void PostReply(string id, bool ok, object? result, string? error)
    {
        // An empty id has no pending promise on the page to settle.
        if (id.Length == 0) return;
        try
        {
            // Sent as a string; the bridge script JSON-parses string messages before matching the
            // id.
            string json = JsonSerializer.Serialize(new
            {
                kind = "onboardingBridgeReply",
                id,
                ok,
                result,
                error,
            });
            // Skipped when the core has not been created.
            WebView.CoreWebView2?.PostWebMessageAsString(json);
        }
        catch (Exception ex) { Logger.Warn("onboarding_post_reply_err " + ex.Message); }
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Failed navigations push nothing. Each successful one pushes a fresh snapshot, but the
        // poll starts only once.
        if (!e.IsSuccess) return;
        // Initial mic snapshot, then a 1.2s poll pushes changes.
        PushPermissions();
        StartMicPoll();
    }

    private void StartMicPoll()
    {
        if (_micPoll != null) return;
        // The baseline stops the first tick from repeating the snapshot just pushed.
        _lastMicState = MicStateString();
        _micPoll = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1200),
        };
        // DispatcherTimer ticks on the UI thread, so the WebView can be called directly here.
        _micPoll.Tick += (_, _) =>
        {
            string state = MicStateString();
            if (state == _lastMicState) return;
            _lastMicState = state;
            PushPermissions();
        };
        _micPoll.Start();
    }

    private void PushPermissions()
    {
        string json = JsonSerializer.Serialize(MicSnapshot());
        // The JS guard means pages without this handler ignore the push instead of throwing.
        WebView.CoreWebView2?.ExecuteScriptAsync($"window.EchoOnboardingPermissions && window.EchoOnboardingPermissions({json})");
    }

    // ── Native state → page push: recording lifecycle ───────────────────────

    private void SubscribeRecordingBus()
    {
        if (_recordingObserver != null) return;
        _recordingObserver = Dictation.RecordingLifecycleBus.Shared.Subscribe(OnRecordingEvent);
    }

    /// <summary>
    /// Started maps to start; stopped and abort map to stop; a text insertion maps to committed
    /// unless its AppName is the "&lt;quick_echo_route&gt;" marker. All other events are dropped.
    /// </summary>
    private void OnRecordingEvent(Dictation.RecordingLifecycleEvent ev)
    {
        // Maps lifecycle events onto the page's start/stop/committed model;
        // quick-echo insertions are not forwarded.
        string? type = ev switch
        {
            Dictation.RecordingStartedEvent => "start",
            Dictation.RecordingStoppedEvent => "stop",
            Dictation.TextInsertedEvent t when t.Payload.AppName != "<quick_echo_route>" => "committed",
            Dictation.AbortEvent => "stop",
            _ => null,
        };
        if (type == null) return;
        PushRecordEvent(type);
    }

    private void PushRecordEvent(string type)
    {
        // Bus events may arrive off the UI thread, so the push is re-queued on the dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => PushRecordEvent(type));
            return;
        }
        // E.g. the page receives {"type":"committed"}.
        string json = JsonSerializer.Serialize(new { type });
        WebView.CoreWebView2?.ExecuteScriptAsync($"window.EchoOnboardingRecordEvent && window.EchoOnboardingRecordEvent({json})");
    }

    // ── Native state → page push: hotkey changes ────────────────────────────

    private void SubscribeHotkey()
    {
        if (_hotkeySubscribed) return;
        Globe.ModifierTriggerOptionStore.SelectedOptionChanged += OnHotkeyChanged;
        _hotkeySubscribed = true;
    }

    private void OnHotkeyChanged(Globe.ModifierTriggerOption opt)
    {
        // Same marshalling as PushRecordEvent, since the change event may be raised on any thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnHotkeyChanged(opt)); return; }
        // Sends only the option's raw value, e.g. {"raw": ...}, matching the triggerOption format
        // in the caps.
        string json = JsonSerializer.Serialize(new { raw = opt.RawValue });
        WebView.CoreWebView2?.ExecuteScriptAsync($"window.EchoOnboardingHotkey && window.EchoOnboardingHotkey({json})");
    }

    private void Teardown()
    {
        _micPoll?.Stop();
        _micPoll = null;
        _recordingObserver?.Dispose();
        _recordingObserver = null;
        if (_hotkeySubscribed)
        {
            // The static event would otherwise keep this control alive and keep pushing to it
            // after unload.
            Globe.ModifierTriggerOptionStore.SelectedOptionChanged -= OnHotkeyChanged;
            _hotkeySubscribed = false;
        }
    }
}
