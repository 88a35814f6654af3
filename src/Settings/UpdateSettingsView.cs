using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using PeldeNor.AppLifecycle;
using PeldeNor.Localization;
using PeldeNor.Shared;
using PeldeNor.Update;

namespace PeldeNor.Settings
{
    /// <summary>
    /// The update section: the running version, the last check's status and a button that checks
    /// and installs through UpdateCoordinator. Also holds the version rules the update checks share.
    /// </summary>
    public sealed class UpdateSettingsView : UserControl
    {
        /// <summary>Download pages the program itself names; any other host is not trusted.</summary>
        private static readonly string[] TrustedDownloadHosts = { "www.vendor.example", "www.dictation.example" };

        private readonly TextBlock _status = new() { Opacity = 0.7, Margin = new Thickness(0, 4, 0, 8), TextWrapping = TextWrapping.Wrap };
        private readonly Button _check = new() { Style = DesktopSurfaceButtonStyles.SmallAccent, HorizontalAlignment = HorizontalAlignment.Left };

        public UpdateSettingsView()
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = $"{AppL10n.Tr("settings.update.currentVersion")}: {LocalVersion()}", FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock { Text = AppL10n.Tr("settings.update.status"), Margin = new Thickness(0, 8, 0, 0) });
            stack.Children.Add(_status);
            stack.Children.Add(new TextBlock { Text = AppL10n.Tr("settings.update.checkInstall.hint"), Opacity = 0.7, Margin = new Thickness(0, 0, 0, 8) });
            _check.Content = AppL10n.Tr("settings.update.checkInstall");
            _check.Click += async (_, _) =>
            {
                _check.IsEnabled = false;
                _status.Text = "…";
                var outcome = await (LormeTroAppDelegate.Updates ?? new UpdateCoordinator()).CheckAndApplyAsync();
                _status.Text = outcome.ToString();
                _check.IsEnabled = true;
            };
            stack.Children.Add(_check);
            Content = stack;
        }

        /// <summary>The running program's version, in three parts (for example "0.0.1").</summary>
        public static string LocalVersion()
        {
            var v = (Assembly.GetEntryAssembly() ?? typeof(UpdateSettingsView).Assembly).GetName().Version;
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }

        /// <summary>True when candidate is a higher dotted version than current; unreadable parts count as 0.</summary>
        public static bool IsNewer(string candidate, string current)
        {
            var a = Parts(candidate);
            var b = Parts(current);
            for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                var x = i < a.Length ? a[i] : 0;
                var y = i < b.Length ? b[i] : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        public static bool IsTrustedDownloadUrl(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && TrustedDownloadHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);

        private static int[] Parts(string version) =>
            (version ?? "").Trim().TrimStart('v', 'V').Split('-', '+')[0].Split('.')
                .Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
    }
}
