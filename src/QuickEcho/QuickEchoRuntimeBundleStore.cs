/*
 * Holds the latest runtime bundle in memory and mirrored to a JSON file, with the last sync time
 * kept apart in a meta file. CurrentBundle loads the disk copy once, lazily, and then serves from
 * memory. EnsureFreshInBackground does a cold fetch when no bundle exists and a hash-based probe
 * when the sync time is missing or at least 300 s old; otherwise it logs a cache hit. Concurrent
 * callers share one in-flight fetch task. A full reply updates memory, file and sync time, a
 * not-modified reply updates only the sync time, and failures are logged with the cache left as it
 * was. _lock guards the cached bundle, the loaded flag and the in-flight task.
 */
using System.IO;
using System.Text.Json;
using PeldeNor.Network;
using PeldeNor.Util;

namespace PeldeNor.QuickEcho;

/// <summary>运行时 bundle 缓存 store：内存镜像 + 本地落盘，后台按需刷新。</summary>
public sealed class QuickEchoRuntimeBundleStore
{
    /// <summary>全局共享实例。</summary>
    public static QuickEchoRuntimeBundleStore Shared { get; } = new QuickEchoRuntimeBundleStore(null, null);

    /// 缓存距上次同步超过 300s 后，下一次调用触发一次 ETag 探测，刷新 syncedAt。
    private const long ProbeCacheAgeThresholdMs = 300000L;

    /// 落盘文件路径：`%LOCALAPPDATA%\LormeTro\quick-echo-runtime-bundle.json`
    private readonly string _bundleFilePath;
    /// 元数据文件路径：`%LOCALAPPDATA%\LormeTro\quick-echo-runtime-bundle-meta.json`
    private readonly string _metaFilePath;
    /// <summary>
    /// Returns Unix milliseconds; tests can inject a fake clock to control the 300 s probe age.
    /// </summary>
    private readonly Func<long> _nowMs;

    /// 内存镜像（进程级缓存）。
    private QuickEchoRuntimeBundle? _cachedBundle;
    /// 标记已尝试加载过磁盘缓存，避免每次 CurrentBundle() 都做 file IO。
    private bool _loadedFromDisk;
    /// <summary>
    /// Non-null while a fetch runs; PerformFetchAsync clears it in its finally block.
    /// </summary>
    private Task? _refreshInflight;
    private readonly object _lock = new object();

    /// 默认构造：LocalApplicationData 落盘；测试用构造参数注入临时目录和时钟。
    public QuickEchoRuntimeBundleStore(string? dirPath = null, Func<long>? nowMs = null)
    {
        var dir = dirPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeTro");
        try
        {
            // Errors here are ignored; later file reads and writes then fail inside their own try
            // blocks and are logged or treated as missing.
            Directory.CreateDirectory(dir);
        }
        catch
        {
        }
        _bundleFilePath = Path.Combine(dir, "quick-echo-runtime-bundle.json");
        _metaFilePath = Path.Combine(dir, "quick-echo-runtime-bundle-meta.json");
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// 当前最近已知的 bundle；首次调用先惰性加载磁盘缓存。
    public QuickEchoRuntimeBundle? CurrentBundle()
    {
        EnsureLoadedFromDisk();
        lock (_lock)
        {
            return _cachedBundle;
        }
    }

    /// 背景 fetch（仅成功时写缓存；失败静默降级，缓存保持不变）。
    public Task EnsureFreshInBackground(ApiClient api, string trigger)
    {
        EnsureLoadedFromDisk();
        lock (_lock)
        {
            // Returns the running task so every caller can await the same fetch instead of
            // starting another.
            if (_refreshInflight != null)
                return _refreshInflight;
        }

        // A missing or unreadable meta file makes the probe due even when a bundle was loaded from
        // disk.
        var ageProbeDue = CurrentBundleNeedsProbe();
        var isColdFetch = CurrentBundle() == null;
        if (!ageProbeDue && !isColdFetch)
        {
            Logger.Info("win_quick_echo_runtime_bundle_cache_hit trigger=" + trigger);
            return Task.CompletedTask;
        }

        // The reason only appears in log lines.
        var fetchReason = isColdFetch ? "cold" : "etag_probe";
        lock (_lock)
        {
            // Checked again under the lock because another caller may have started a fetch while
            // the age and bundle checks ran outside it.
            if (_refreshInflight != null)
                return _refreshInflight;
            _refreshInflight = Task.Run(() => PerformFetchAsync(api, trigger, fetchReason));
            return _refreshInflight;
        }
    }

    private bool CurrentBundleNeedsProbe()
    {
        var syncedAtMs = LoadSyncedAtMs();
        if (syncedAtMs <= 0L)
            return true;
        return _nowMs() - syncedAtMs >= ProbeCacheAgeThresholdMs;
    }

    // Disk

    private void EnsureLoadedFromDisk()
    {
        lock (_lock)
        {
            if (_loadedFromDisk)
                return;
            // The flag is set before the read, so a concurrent caller returns at once and may
            // still see a null bundle. A failed load is never retried.
            _loadedFromDisk = true;
        }

        try
        {
            if (!File.Exists(_bundleFilePath))
                return;
            var decoded = JsonSerializer.Deserialize<QuickEchoRuntimeBundle>(
                File.ReadAllText(_bundleFilePath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (decoded == null)
                return;
            lock (_lock)
            {
                _cachedBundle = decoded;
            }
            Logger.Info($"win_quick_echo_runtime_bundle_loaded_from_disk bundle_hash={decoded.BundleHash} revision={decoded.Revision}");
        }
        catch (Exception ex)
        {
            Logger.Warn("win_quick_echo_runtime_bundle_disk_decode_fail err=" + ex.Message);
        }
    }

    private async Task PerformFetchAsync(ApiClient api, string trigger, string reason)
    {
        try
        {
            // 已存在旧 bundle 时把 hash 传给服务端。
            string? existingHash;
            lock (_lock)
            {
                existingHash = _cachedBundle?.BundleHash;
            }
            // The default token means this fetch cannot be cancelled from here.
            var outcome = await api.FetchQuickEchoRuntimeBundleAsync(existingHash, default).ConfigureAwait(false);
            if (outcome.NotModified)
            {
                // 304 时不写盘，但刷新 syncedAt。
                SaveSyncedAtMs();
                Logger.Info("win_quick_echo_runtime_bundle_304 etag_matched_304=1 trigger=" + trigger + " bundle_hash=" + (existingHash ?? "-"));
                return;
            }
            // A reply that is neither not-modified nor carries a bundle changes nothing, sync time
            // included, so the next call probes again.
            if (outcome.Bundle != null)
            {
                Persist(outcome.Bundle);
                Logger.Info($"win_quick_echo_runtime_bundle_fetched trigger={trigger} reason={reason} " +
                            $"bundle_hash={outcome.Bundle.BundleHash} revision={outcome.Bundle.Revision} " +
                            $"model={outcome.Bundle.ModelRuntime.Model}");
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the shared task still completes
            // successfully.
            Logger.Warn($"win_quick_echo_runtime_bundle_fetch_fail trigger={trigger} reason={reason} err={ex.Message}");
        }
        finally
        {
            lock (_lock)
            {
                // Clearing in finally lets later calls start a new fetch even after a failure.
                _refreshInflight = null;
            }
        }
    }

    private void Persist(QuickEchoRuntimeBundle bundle)
    {
        lock (_lock)
        {
            // Memory is updated before the write, so a failed disk write still leaves the new
            // bundle in use for this process.
            _cachedBundle = bundle;
            try
            {
                AtomicFile.WriteAllText(_bundleFilePath, JsonSerializer.Serialize(bundle));
            }
            catch (Exception ex)
            {
                Logger.Warn("win_quick_echo_runtime_bundle_disk_write_fail err=" + ex.Message);
            }
        }
        SaveSyncedAtMs();
    }

    // Synced at meta

    private long LoadSyncedAtMs()
    {
        try
        {
            if (!File.Exists(_metaFilePath))
                return 0L;
            using var doc = JsonDocument.Parse(File.ReadAllText(_metaFilePath));
            // Anything other than a readable integer "syncedAtMs" gives 0, which
            // CurrentBundleNeedsProbe treats as due.
            return doc.RootElement.TryGetProperty("syncedAtMs", out var v) && v.TryGetInt64(out var ms) ? ms : 0L;
        }
        catch
        {
            return 0L;
        }
    }

    private void SaveSyncedAtMs()
    {
        try
        {
            // Example: saved at 1,000,000 ms and checked at 1,300,000 ms gives an age of 300,000,
            // which reaches the threshold and triggers a probe.
            AtomicFile.WriteAllText(_metaFilePath, JsonSerializer.Serialize(new { syncedAtMs = _nowMs() }));
        }
        catch (Exception ex)
        {
            Logger.Warn("win_quick_echo_runtime_bundle_meta_write_fail err=" + ex.Message);
        }
    }
}
