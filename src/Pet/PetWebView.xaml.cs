/*
 * Loads a local pet engine page into WebView2 through a virtual HTTPS host mapped to an assets
 * folder. It relays each page message to subscribers as a string and sends strings back through
 * PostToWeb. Initialisation runs on Loaded and checks that the folder and host page exist before
 * creating the browser core. Fallback text is shown when the assets are missing or initialisation
 * throws.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using PeldeNor.Util;

namespace PeldeNor.Pet
{
    /// <summary>
    /// Hosts the pet engine via WebView2 + a virtual host mapped to the local
    /// assets folder. Raises WebMessageReceived for messages from the page and
    /// posts messages down via PostToWeb.
    /// </summary>
    public partial class PetWebView : UserControl
    {
        /// <summary>
        /// The payload is the raw string from the page. A non-string message makes
        /// TryGetWebMessageAsString throw, and that error is only logged.
        /// </summary>
        public event EventHandler<string>? WebMessageReceived;

        private const string VirtualHost = "petassets.lormetro.local";

        public PetWebView()
        {
            InitializeComponent();
            Loaded += async (_, _) => await InitAsync().ConfigureAwait(true);
        }

        private static string ResolveAssetsDir()
        {
            // Env override for the assets directory.
            var env = Environment.GetEnvironmentVariable("LORMETRO_PET_ASSETS_DIR");
            // A non-empty LORMETRO_PET_ASSETS_DIR takes precedence over the folder beside the
            // binaries.
            if (!string.IsNullOrEmpty(env)) return env;
            // Default: PetResources/ next to the app binaries.
            return Path.Combine(AppContext.BaseDirectory, "PetResources");
        }

        private async Task InitAsync()
        {
            var assetsDir = ResolveAssetsDir();
            var indexFile = Path.Combine(assetsDir, "PetEngineRuntime", "host", "pet.html");
            // Checking the files first shows the fallback without starting the browser when the
            // assets are not installed.
            if (!Directory.Exists(assetsDir) || !File.Exists(indexFile))
            {
                FallbackText.Visibility = Visibility.Visible;
                Logger.Warn($"pet_webview_assets_missing dir={assetsDir}");
                return;
            }

            try
            {
                var env = await WebViewEnvironment.GetAsync().ConfigureAwait(true);
                await WebView.EnsureCoreWebView2Async(env).ConfigureAwait(true);
                var core = WebView.CoreWebView2!;
                // Allow lets the mapped page load resources from any origin, not only from this
                // virtual host.
                core.SetVirtualHostNameToFolderMapping(
                    VirtualHost,
                    assetsDir,
                    CoreWebView2HostResourceAccessKind.Allow);
                core.WebMessageReceived += (_, e) =>
                {
                    try
                    {
                        WebMessageReceived?.Invoke(this, e.TryGetWebMessageAsString());
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("pet_web_message_error " + ex.Message);
                    }
                };
                core.Settings.AreDefaultContextMenusEnabled = false;
                // The path after the host matches indexFile relative to assetsDir, so the page
                // navigated to is the one checked above.
                core.Navigate($"https://{VirtualHost}/PetEngineRuntime/host/pet.html");
                Logger.Info($"pet_webview_loaded host={VirtualHost} dir={assetsDir}");
            }
            catch (Exception ex)
            {
                FallbackText.Visibility = Visibility.Visible;
                Logger.Error("pet_webview_init_failed " + ex.Message);
            }
        }

        public void PostToWeb(string json)
        {
            try
            {
                // Before initialisation completes, CoreWebView2 is null, so the message is
                // silently dropped.
                WebView.CoreWebView2?.PostWebMessageAsString(json);
            }
            catch (Exception ex)
            {
                Logger.Warn("pet_post_to_web_error " + ex.Message);
            }
        }
    }
}
