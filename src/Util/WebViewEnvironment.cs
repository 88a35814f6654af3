/*
 * Creates one WebView2 environment on the first request and hands every later caller the same
 * task. All WebViews therefore share one user-data folder under local application data and the
 * same browser switches.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace PeldeNor.Util
{
    internal static class WebViewEnvironment
    {
        private static Task<CoreWebView2Environment>? _env;

        public static Task<CoreWebView2Environment> GetAsync()
        {
            // 所有 WebView 共享一个 UserDataFolder；不走代理服务器并隐藏滚动条。
            _env ??= CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: System.IO.Path.Combine(
                    System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.LocalApplicationData),
                    "LormeTro",
                    "webview2"),
                options: new CoreWebView2EnvironmentOptions(
                    additionalBrowserArguments: "--no-proxy-server --hide-scrollbars"));
            return _env;
        }
    }
}
