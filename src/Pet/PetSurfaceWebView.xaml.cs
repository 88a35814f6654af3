/*
 * Hosts a WebView2 pet surface once the control first becomes visible. It loads a locally served
 * bundle when one is ready and otherwise loads the cloud address. Initialisation reuses a shared
 * environment and injects startup scripts, including a bridge object whose functions post JSON
 * back to the host. It then attaches the theme and font bridges before navigating. Incoming
 * messages of kind "pet" are parsed and written to PetVisibilityStore.Shared. Any initialisation
 * failure shows fallback text.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PeldeNor.Settings;
using PeldeNor.Util;
using Microsoft.Web.WebView2.Core;

namespace PeldeNor.Pet
{
    public partial class PetSurfaceWebView : UserControl
    {
        private const string CloudUrl = "https://surfaces.example/pet/";
        /// <summary>
        /// The flag is set before the first await, so a visibility event that arrives while
        /// initialisation is running returns at once. It is never reset, so a failed init is not
        /// retried.
        /// </summary>
        private bool _initStarted;

        public PetSurfaceWebView()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                // A control that is hidden when loaded defers initialisation until
                // IsVisibleChanged reports it visible.
                if (IsVisible) StartInitOnce();
            };
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible) StartInitOnce();
            };
        }

        private async void StartInitOnce()
        {
            if (_initStarted) return;
            _initStarted = true;
            // ConfigureAwait(true) keeps continuations on the UI thread, which WebView2 and the
            // WPF controls require.
            await InitAsync().ConfigureAwait(true);
        }

        private async Task InitAsync()
        {
            try
            {
                var env = await WebViewEnvironment.GetAsync().ConfigureAwait(true);
                await WebView.EnsureCoreWebView2Async(env).ConfigureAwait(true);
                var core = WebView.CoreWebView2;
                // The theme is serialised once here and embedded as a literal in the injected
                // script, so documents loaded later still receive this snapshot.
                var themeJson = JsonSerializer.Serialize(GlobalThemeStore.Current);
                // Startup scripts are registered before Navigate so that they run on the first
                // document loaded.
                await core!.AddScriptToExecuteOnDocumentCreatedAsync(ThemeBridge.DocumentStartScript()).ConfigureAwait(true);
                // Object.assign keeps members another script already put on LormeTroNativeBridge
                // and adds these; each call posts JSON back through WebMessageReceived.
                await core!.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.LormeTroNativeBridge=Object.assign(window.LormeTroNativeBridge||{},{" +
                    "theme:" + themeJson + "," +
                    "setGlobalTheme:function(t){try{window.chrome.webview.postMessage(JSON.stringify({kind:'echo-theme-changed',theme:t}));}catch(e){}}," +
                    "setPetLoadout:function(r){try{window.chrome.webview.postMessage(JSON.stringify({kind:'pet',method:'setPetLoadout',arg:r}));}catch(e){}}," +
                    "setPetVisible:function(v){try{window.chrome.webview.postMessage(JSON.stringify({kind:'pet',method:'setPetVisible',arg:!!v}));}catch(e){}}" +
                    "});").ConfigureAwait(true);
                // The handler is attached before navigation so that messages posted during page
                // startup are not missed.
                core.WebMessageReceived += OnWebMessageReceived;
                ThemeBridge.Attach(WebView, this);
                StandardFontBridge.Attach(WebView, this);

                if (SurfaceLoader.BundleReady("pet"))
                {
                    var root = SurfaceLoader.ResolveServeRoot("pet");
                    core.SetVirtualHostNameToFolderMapping(
                        SurfaceLoader.VirtualHost, root,
                        CoreWebView2HostResourceAccessKind.Allow);
                    core.Navigate($"https://{SurfaceLoader.VirtualHost}/pet/index.html");
                    Logger.Info($"pet_surface_loaded_local root={root}");
                    // The update check is started without being awaited, so the local page loads
                    // immediately.
                    SurfaceLoader.CheckOtaAsync("pet");
                }
                else
                {
                    core.Navigate(CloudUrl);
                    Logger.Info("pet_surface_loaded_cloud");
                }
            }
            catch (Exception ex)
            {
                FallbackText.Visibility = Visibility.Visible;
                Logger.Error("pet_surface_init_failed " + ex.Message);
            }
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // TryGetWebMessageAsString throws for non-string messages, and Parse throws on
                // invalid JSON. Both errors end in the warning below instead of escaping the
                // event.
                using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
                var root = doc.RootElement;
                // Messages such as 'echo-theme-changed' from the bridge are ignored here, and so
                // is any method not named below.
                if (!root.TryGetProperty("kind", out var kindEl) || kindEl.GetString() != "pet") return;
                var method = root.TryGetProperty("method", out var mEl) ? mEl.GetString() : null;
                if (method == "setPetLoadout")
                {
                    // A missing arg passes null to FromRawValue, while a non-string arg makes
                    // GetString throw and is only logged.
                    var arg = root.TryGetProperty("arg", out var aEl) ? aEl.GetString() : null;
                    PetVisibilityStore.Shared.SelectedLoadout = PetLoadoutOption.FromRawValue(arg);
                    Logger.Info($"pet_surface_set_loadout raw={arg}");
                    return;
                }
                if (method == "setPetVisible")
                {
                    // Only a JSON true shows the pet. A missing arg, false, or any other value
                    // hides it. The bridge sends !!v, so it normally posts a boolean.
                    var v = root.TryGetProperty("arg", out var aEl) && aEl.ValueKind == JsonValueKind.True;
                    PetVisibilityStore.Shared.IsPetVisible = v;
                    Logger.Info($"pet_surface_set_visible {v}");
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("pet_surface_web_msg_err " + ex.Message);
            }
        }
    }
}
