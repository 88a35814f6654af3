/*
 * Asks the app's version endpoint whether the running build must be replaced. When it must, it
 * raises ForceUpgradeRequired on the UI thread with the local and latest versions, the notes and a
 * download link. Start runs one check at once and then one every four hours on a pool thread. Each
 * CheckOnceAsync reads the local version, fetches and parses the response in FetchRemoteAsync,
 * decides through the pure Evaluate, and only then notifies. A missing endpoint, HTTP error,
 * timeout or malformed body yields null, so a failed fetch never raises the event.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PeldeNor.AppLifecycle;
using PeldeNor.Settings;
using PeldeNor.Util;

namespace PeldeNor.Update
{
    /// <summary>
    /// 客户端版本检测. 进程内 4h 周期:
    ///   GET {baseUrl}/v1/app-version-check?platform=windows&amp;version={local}
    /// 响应字段: { latest, downloadUrl, releaseNotes, minSupported?, mandatory? }。判定规则:
    ///   - 强制升级 ← minSupported &gt; local, 或 mandatory 且 latest &gt; local。
    ///   - 404/非 200/网络异常/非 JSON → 降级不弹(fail-open, 不误拉升级)。
    /// </summary>
    public sealed class VersionCheckService
    {
        private readonly HttpClient _http;
        private readonly string _baseUrl;
        private readonly Func<string> _localVersion;

        /// <summary>检测判定需强制升级时通知 UI 层弹窗。</summary>
        public event Action<ForceUpdateInfo>? ForceUpgradeRequired;

        public VersionCheckService(
            HttpClient? http = null,
            string? baseUrl = null,
            Func<string>? localVersion = null)
        {
            // Defaults are the shared HttpClient, an environment variable and then a built-in host
            // for the base URL, and the settings view's local version reader.
            _http = http ?? AppServices.SharedHttp;
            _baseUrl = baseUrl
                ?? Environment.GetEnvironmentVariable("LORMETRO_API_BASE_URL")
                ?? "https://api.vendor.example";
            _localVersion = localVersion ?? UpdateSettingsView.LocalVersion;
        }

        /// <summary>启动后台轮询(4h)。调用方在启动装配时调一次, ct 取消即停。</summary>
        public void Start(CancellationToken ct)
        {
            // Passing ct to Task.Run also skips the whole loop when the token is already
            // cancelled.
            _ = Task.Run(async () =>
            {
                try
                {
                    // 启动立即查一次, 再进 4h 周期。
                    await CheckOnceAsync(ct).ConfigureAwait(false);
                    while (!ct.IsCancellationRequested)
                    {
                        // Cancelling during this delay throws OperationCanceledException, which is
                        // the normal way the loop ends.
                        await Task.Delay(TimeSpan.FromHours(4), ct).ConfigureAwait(false);
                        await CheckOnceAsync(ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // 关停路径: 调用方取消后台轮询, 静默结束。
                }
                catch (Exception ex)
                {
                    Logger.Error("version_check_schedule_crashed err=" + ex.Message);
                }
            }, ct);
        }

        /// <summary>单次检测: 网络/协议失败降级不弹; 需强制升级时通知弹窗。</summary>
        public async Task<VersionVerdict?> CheckOnceAsync(CancellationToken ct = default)
        {
            var local = _localVersion();
            // Cancellation during the request surfaces as TaskCanceledException, which
            // FetchRemoteAsync turns into null, so this method returns null instead of throwing.
            var remote = await FetchRemoteAsync(local, ct).ConfigureAwait(false);
            if (remote == null)
            {
                // 协议失败 / 端缺失 / 网络异常 → 降级(不强制升级)。
                Logger.Info("version_check_remote_unavailable (degraded · no force)");
                return null;
            }

            // 判定见 Evaluate: minSupported>local, 或 mandatory 且有新版本 → 强制升级。
            var verdict = Evaluate(
                local: local,
                latest: remote.Latest,
                minSupported: remote.MinSupported ?? "",
                mandatory: remote.Mandatory);
            Logger.Info($"version_check_done current={local} latest={remote.Latest} min={remote.MinSupported ?? "-"} mandatory={(remote.Mandatory ? 1 : 0)} force={(verdict.ForceUpgradeRequired ? 1 : 0)} soft={(verdict.UpdateAvailable && !verdict.ForceUpgradeRequired ? 1 : 0)}");

            // Example: if IsNewer reports 1.3.0 newer than 1.2.0, then local 1.2.0 with
            // minSupported 1.3.0 forces an upgrade. With minSupported 1.1.0, mandatory false and a
            // newer latest, only a soft update is logged (soft=1) and nothing is raised.
            if (verdict.ForceUpgradeRequired)
            {
                // 下载地址若非受信 host, 退回官网下载页。
                var downloadUrl = UpdateSettingsView.IsTrustedDownloadUrl(remote.DownloadUrl ?? "")
                    ? remote.DownloadUrl!
                    : "https://www.vendor.example/downloads/";

                // 订阅方会弹窗(操作 Application.MainWindow), 须回到 UI 线程通知。
                var payload = new ForceUpdateInfo(
                    Local: local,
                    Latest: remote.Latest,
                    DownloadUrl: downloadUrl,
                    ReleaseNotes: remote.ReleaseNotes ?? "");
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null)
                {
                    // Invoke is synchronous, so this background check waits until every handler
                    // returns; a handler that shows a modal dialog holds the polling loop until
                    // that dialog closes.
                    dispatcher.Invoke(() => ForceUpgradeRequired?.Invoke(payload));
                }
                else
                {
                    // 单元测试 / headless 环境无 Dispatcher → 直接 invoke。
                    ForceUpgradeRequired?.Invoke(payload);
                }
            }
            return verdict;
        }

        // 拉服务端响应。404 / 非 200 / 解析错误 / 网络异常 → 返 null(呼叫方降级不弹)。
        private async Task<RemoteVersionInfo?> FetchRemoteAsync(string local, CancellationToken ct)
        {
            try
            {
                // The version is escaped so characters such as + or spaces in a prerelease tag
                // stay inside the query value.
                var url = _baseUrl + "/v1/app-version-check?platform=windows&version=" + Uri.EscapeDataString(local);
                using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
                // 404 is tested before the generic success check so that it gets its own log
                // reason.
                if (resp.StatusCode == HttpStatusCode.NotFound)
                {
                    // 服务端未注册 windows 通道前的优雅降级信号。
                    Logger.Info("version_check_skip reason=windows_channel_404");
                    return null;
                }
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Info($"version_check_skip reason=non_200 status={(int)resp.StatusCode}");
                    return null;
                }
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                string latestRaw;
                if (!root.TryGetProperty("latest", out var latEl) || latEl.ValueKind != JsonValueKind.String)
                {
                    latestRaw = "";
                }
                else
                {
                    latestRaw = latEl.GetString() ?? "";
                }
                var latest = latestRaw;
                // A missing or non-string latest ends the fetch with null, the same result as a
                // failed request.
                if (latest.Length == 0) return null;
                // Optional fields are read only when their JSON type matches, and a wrong type
                // becomes null. Mandatory is false unless it is a JSON boolean, so GetBoolean
                // never sees another kind.
                return new RemoteVersionInfo(
                    Latest: latest,
                    MinSupported: root.TryGetProperty("minSupported", out var min) && min.ValueKind == JsonValueKind.String ? min.GetString() : null,
                    Mandatory: root.TryGetProperty("mandatory", out var man) && (man.ValueKind == JsonValueKind.True || man.ValueKind == JsonValueKind.False) && man.GetBoolean(),
                    DownloadUrl: root.TryGetProperty("downloadUrl", out var dl) && dl.ValueKind == JsonValueKind.String ? dl.GetString() : null,
                    ReleaseNotes: root.TryGetProperty("releaseNotes", out var rn) && rn.ValueKind == JsonValueKind.String ? rn.GetString() : null);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // 网络不可达 / 超时 / 非 JSON 响应 → 降级不弹(fail-open, 不误拉升级)。
                Logger.Info("version_check_skip reason=network_error detail=" + ex.Message);
                // Only these three exception types are absorbed. Any other exception reaches the
                // caller, and in the polling loop it is logged as a schedule crash, which ends
                // polling.
                return null;
            }
        }

        /// <summary>
        /// 规则判定(纯函数): minSupported &gt; local, 或 mandatory 且 latest &gt; local → 强制升级;
        /// 否则 latest &gt; local → 可选更新。
        /// </summary>
        internal static VersionVerdict Evaluate(
            string local,
            string latest,
            string minSupported,
            bool mandatory)
        {
            // An empty minSupported, which CheckOnceAsync passes when the field is absent,
            // disables the minimum-version rule.
            var forceUpgrade = !string.IsNullOrEmpty(minSupported)
                && UpdateSettingsView.IsNewer(minSupported, local);
            var updateAvailable = UpdateSettingsView.IsNewer(latest, local);
            // Example: mandatory true with a latest newer than local forces an upgrade; mandatory
            // true with a latest equal to local forces nothing, since updateAvailable is false.
            var shouldForce = forceUpgrade || (mandatory && updateAvailable);
            // Soft and forced are exclusive, so a forced verdict reports UpdateAvailable as false.
            var shouldSoft = updateAvailable && !shouldForce;
            return new VersionVerdict(shouldForce, shouldSoft, latest);
        }

        private sealed record RemoteVersionInfo(string Latest, string? MinSupported, bool Mandatory, string? DownloadUrl, string? ReleaseNotes);
    }

    /// <summary>Evaluate 判定结果: 是否强制升级 / 是否有可选更新 / 最新版本号。</summary>
    public sealed record VersionVerdict(
        bool ForceUpgradeRequired,
        bool UpdateAvailable,
        string Latest);
}
