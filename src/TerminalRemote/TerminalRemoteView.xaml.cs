using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using PeldeNor.Util;

namespace PeldeNor.TerminalRemote;

/// <summary>
/// The terminal-remote page: starts the local sidecar the first time it becomes visible, shows
/// its state, and once it runs loads its console with a message bridge to the E2E primitives.
/// The console URL carries the admin token, so it is never logged.
/// </summary>
public partial class TerminalRemoteView : UserControl
{
    private readonly TerminalRemoteSecureBridge _bridge = new();
    private bool _started;
    private bool _navigated;

    public TerminalRemoteView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible || _started) return;
            _started = true;
            TerminalRemoteSidecar.Shared.StateChanged += OnStateChanged;
            TerminalRemoteSidecar.Shared.StartIfNeeded();
            Render();
        };
    }

    // StateChanged is raised off the UI thread.
    private void OnStateChanged() => Dispatcher.BeginInvoke(Render);

    private async void Render()
    {
        var sidecar = TerminalRemoteSidecar.Shared;
        switch (sidecar.State)
        {
            case TerminalRemoteSidecar.StateKind.Running when sidecar.ConsoleUrl is { } url:
                StatusText.Visibility = Visibility.Collapsed;
                WebView.Visibility = Visibility.Visible;
                if (_navigated) return;
                _navigated = true;
                try
                {
                    await WebView.EnsureCoreWebView2Async(await WebViewEnvironment.GetAsync());
                    WebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                    WebView.CoreWebView2.Navigate(url);
                    Logger.Info("terminal_remote_console_loaded");
                }
                catch (Exception ex)
                {
                    _navigated = false;
                    StatusText.Text = "远程终端页面加载失败：" + ex.Message;
                    StatusText.Visibility = Visibility.Visible;
                    Logger.Error("terminal_remote_webview_init_failed " + ex.Message);
                }
                break;
            case TerminalRemoteSidecar.StateKind.Failed:
                WebView.Visibility = Visibility.Collapsed;
                StatusText.Visibility = Visibility.Visible;
                StatusText.Text = "远程终端启动失败：" + sidecar.FailReason;
                _navigated = false;
                break;
            default:
                StatusText.Visibility = Visibility.Visible;
                StatusText.Text = "远程终端启动中…";
                break;
        }
    }

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
            var root = doc.RootElement;
            var id = root.TryGetProperty("id", out var idEl) ? idEl.ToString() : "";
            var method = root.TryGetProperty("method", out var mEl) ? mEl.GetString() ?? "" : "";
            var args = root.TryGetProperty("args", out var aEl) && aEl.ValueKind == JsonValueKind.Array
                ? aEl.EnumerateArray().Select(a => a.ValueKind == JsonValueKind.String ? a.GetString() ?? "" : a.ToString()).ToArray()
                : Array.Empty<string>();
            var reply = _bridge.Invoke(method, args);
            WebView.CoreWebView2?.PostWebMessageAsString(JsonSerializer.Serialize(
                new { id, ok = reply.Ok, result = reply.Result, error = reply.Error }));
        }
        catch (Exception ex)
        {
            Logger.Warn("terminal_remote_bridge_message_error " + ex.Message);
        }
    }
}
