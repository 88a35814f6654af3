/*
 * Opens a separate window that submits a payment form through WebView2. TryOpen checks that the
 * action URL is an absolute https URL and that the optional fields JSON parses, then builds the
 * window with a normalised method and shows it. Loading starts later, on Loaded. InitAsync
 * attaches the shared WebView2 environment and navigates to an HTML string holding a form of
 * hidden inputs and a script that submits it at once, so the page itself sends the request to the
 * action URL. After TryOpen has returned true, failures are only logged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using PeldeNor.Shared;
using PeldeNor.Util;
using Microsoft.Web.WebView2.Core;

namespace PeldeNor.Settings
{
    /// <summary>
    /// 应用内 WebView2 支付：在独立窗口中生成带 hidden 字段的表单并自动提交。
    /// </summary>
    public partial class PaymentWindow : Window
    {
        private readonly string _actionUrl;
        private readonly string _method;
        private readonly Dictionary<string, string> _fields;

        private PaymentWindow(string actionUrl, string method, Dictionary<string, string> fields)
        {
            InitializeComponent();
            _actionUrl = actionUrl;
            _method = method;
            _fields = fields;
            // Loaded fires after Show, so WebView2 setup starts only once the window is on screen;
            // InitAsync catches its own exceptions.
            Loaded += async (_, _) => await InitAsync();
        }

        /// <summary>返回 false 表示 URL / fields 非法（拒绝 http:// 等不安全 URL）；返回 true 表示已开始打开窗口（异步加载）。</summary>
        public static bool TryOpen(Window? owner, string actionUrl, string? formFieldsJson, string method)
        {
            if (string.IsNullOrEmpty(actionUrl) || !Uri.TryCreate(actionUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                Logger.Warn($"payment_form_bad_action_url url={actionUrl}");
                return false;
            }
            var fields = new Dictionary<string, string>();
            try
            {
                if (!string.IsNullOrEmpty(formFieldsJson))
                {
                    using var doc = JsonDocument.Parse(formFieldsJson);
                    // EnumerateObject throws when the root is not a JSON object, which the catch
                    // turns into false. For {"a":"x","b":5} the fields become a=x and b=5, with
                    // non-strings kept as their raw JSON text; a repeated name keeps its last
                    // value.
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        fields[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? (prop.Value.GetString() ?? "") : prop.Value.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"payment_form_bad_fields {ex.Message}");
                return false;
            }

            // An empty method becomes POST; any other value is upper-cased, so "post" becomes
            // "POST".
            var win = new PaymentWindow(actionUrl, string.IsNullOrEmpty(method) ? "POST" : method.ToUpperInvariant(), fields);
            win.Owner = owner;
            win.Show();
            return true;
        }

        private async Task InitAsync()
        {
            try
            {
                await WebView.EnsureCoreWebView2Async(await WebViewEnvironment.GetAsync());
                WebView.CoreWebView2.Navigate("about:blank");
                WebView.CoreWebView2.NavigateToString(BuildAutoSubmitHtml());
                Logger.Info($"payment_form_opened action={_actionUrl}");
            }
            catch (Exception ex)
            {
                Logger.Error($"payment_form_init_failed {ex.Message}");
            }
        }

        private string BuildAutoSubmitHtml()
        {
            var sbFields = new StringBuilder();
            sbFields.Append("<!doctype html><html><head><meta charset=\"utf-8\"></head><body>");
            sbFields.Append($"<form id=\"f\" action=\"{HtmlAttr(_actionUrl)}\" method=\"{HtmlAttr(_method)}\">");
            foreach (var kv in _fields)
            {
                sbFields.Append($"<input type=\"hidden\" name=\"{HtmlAttr(kv.Key)}\" value=\"{HtmlAttr(kv.Value)}\"/>");
            }
            sbFields.Append("</form><script>document.getElementById('f').submit();</script></body></html>");
            return sbFields.ToString();
        }

        /// <summary>
        /// Ampersands are replaced first, so the entities added by the later replacements are not
        /// escaped a second time.
        /// </summary>
        private static string HtmlAttr(string s) => s.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
