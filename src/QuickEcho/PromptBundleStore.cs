/*
 * Keeps the Quick Echo prompt bundle in memory, backed by a bundle JSON file and a small meta file
 * that holds the bundle hash and the last sync time. The constructor fills the cache from disk
 * when the meta hash is non-empty, and otherwise from a seed loader. When it falls back to the
 * seed, or finds a disk bundle with no scene2 text, it clears the hash and sync time so the next
 * check goes to the backend. CheckAndSyncAsync asks the backend only once the cache is older than
 * the staleness window, while ForceSyncAsync always asks, and both store new bundles through
 * Accept. After construction, reads and writes of the cached bundle, hash and sync time go through
 * _lock.
 */
using PeldeNor.Account;
using PeldeNor.Network;
using PeldeNor.Util;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace PeldeNor.QuickEcho
{
    /// <summary>
    /// Quick Echo prompt bundle synced from the backend and cached on disk.
    /// </summary>
    public sealed class PromptBundleStore
    {
        public static PromptBundleStore Shared { get; } = new PromptBundleStore();
        /// <summary>
        /// Five minutes (5 × 60,000 = 300,000 ms); a bundle synced more recently than this is
        /// returned without a network call.
        /// </summary>
        private const long StalenessTtlMs = 5L * 60_000;
        private readonly string _bundleFilePath;
        private readonly string _metaFilePath;
        private readonly Func<long> _nowMs;
        private readonly object _lock = new();
        /// <summary>
        /// Hash of the bundle last accepted or read from meta; it stays empty while only a seed, or
        /// a disk bundle rejected for missing scene2 text, is cached.
        /// </summary>
        private string _localHash = "";
        private PromptBundle _cachedBundle;
        /// <summary>
        /// Unix milliseconds of the last accepted bundle or unchanged check; 0 makes the cache
        /// count as stale on the next CheckAndSyncAsync.
        /// </summary>
        private long _syncedAtMs;

        /// <summary>
        /// All parameters are optional. A null dirPath uses LocalApplicationData\LormeTro, a null
        /// nowMs uses the UTC wall clock, and a null seedLoader reads the embedded seed resource.
        /// </summary>
        public PromptBundleStore(string dirPath = null, Func<long> nowMs = null, Func<PromptBundle> seedLoader = null)
        {
            var baseDir = dirPath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeTro");
            try { Directory.CreateDirectory(baseDir); } catch { }
            _bundleFilePath = Path.Combine(baseDir, "prompt-bundle.json");
            _metaFilePath = Path.Combine(baseDir, "prompt-bundle-meta.json");
            _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Meta must load first, because LoadFromDisk skips the bundle file unless this set a
            // non-empty hash.
            LoadMeta();
            _cachedBundle = LoadFromDisk();
            if (_cachedBundle == null)
            {
                // No usable disk bundle, so any hash and time read from meta are dropped; a seed
                // is then never treated as fresh, and no stale hash is sent.
                _localHash = "";
                _syncedAtMs = 0;
                var seed = seedLoader ?? LoadSeedFromEmbeddedResource;
                var bundled = seed();
                // A seed that loads as null leaves the cache empty, so StandardPrompt returns null
                // until a sync succeeds.
                if (bundled != null)
                {
                    _cachedBundle = bundled;
                    Logger.Info($"prompt_bundle_seed_loaded version={bundled.OmniStandard?.PromptVersion ?? "-"} " +
                                $"hash_prefix={Prefix12(bundled.BundleHash)}");
                }
            }
            else if (string.IsNullOrEmpty(_cachedBundle.EchoBundle?.Scene2PromptText))
            {
                // Disk bundle without the echo lane — treat as a cache miss so the next sync refetches it.
                _localHash = "";
                _syncedAtMs = 0;
            }
        }

        /// <summary>
        /// Takes the bundle reference under the lock and converts it outside the lock; null when
        /// nothing is cached.
        /// </summary>
        public PromptSyncResult? StandardPrompt()
            => WithLock(() => _cachedBundle)?.ToPromptSyncResult();

        /// <summary>Quick Echo scene2 prompt text, or null when the cached bundle has none.</summary>
        public string Scene2PromptText()
            => WithLock(() => _cachedBundle)?.EchoBundle?.Scene2PromptText is { Length: > 0 } text ? text : null;

        /// <summary>
        /// Both version getters read the standard lane's version, falling back to "bundle" when the
        /// cache or that lane is missing.
        /// </summary>
        public string Scene2PromptVersion() =>
            WithLock(() => _cachedBundle)?.OmniStandard?.PromptVersion ?? "bundle";

        /// <summary>
        /// Empty default text is reported as null, the same way Scene2PromptText does it.
        /// </summary>
        public string EchoGeneralPromptText()
            => WithLock(() => _cachedBundle)?.EchoBundle?.DefaultPromptText is { Length: > 0 } t ? t : null;

        public string EchoGeneralPromptVersion() =>
            WithLock(() => _cachedBundle)?.OmniStandard?.PromptVersion ?? "bundle";

        public async Task<PromptSyncResult> CheckAndSyncAsync(
            ApiClient api, string deviceId, string trigger, CancellationToken ct = default)
        {
            var current = StandardPrompt();
            // Example: synced at 1,000,000 with now at 1,200,000 gives 200,000 < 300,000, so the
            // cache is returned. After a seed load the sync time is 0, so the difference is the
            // whole clock value and the backend is asked.
            if (current != null && _nowMs() - WithLock(() => _syncedAtMs) < StalenessTtlMs)
            {
                return current; // fresh — Quick Echo opens fast from the warm cache
            }
            try
            {
                var localHash = WithLock(() => _localHash);
                var result = await api.PromptBundleCheckAsync(deviceId, localHash, ct).ConfigureAwait(false);
                // A Changed reply without a bundle falls through to the unchanged path and keeps
                // the cached bundle.
                if (result.Changed && result.Bundle != null)
                {
                    Accept(result.Bundle);
                    var fresh = result.Bundle.ToPromptSyncResult();
                    Logger.Info($"prompt_bundle_check_updated trigger={trigger} version={fresh.PromptVersion} " +
                                $"hash_prefix={Prefix12(result.BundleHash)}");
                    return fresh;
                }
                Logger.Info($"prompt_bundle_check_unchanged trigger={trigger} hash_prefix={Prefix12(result.BundleHash)}");
                // Restarts the staleness window, so opens in the next five minutes skip the
                // network.
                BumpSyncedAt();
                return StandardPrompt();
            }
            catch (Exception ex)
            {
                // Any failure, cancellation included, is logged and the cached prompt is returned.
                // The sync time is not bumped, so the next call tries again.
                Logger.Warn($"prompt_bundle_check_degraded trigger={trigger} reason={ex.Message}");
                return StandardPrompt(); // last-known-good backend prompt
            }
        }

        public async Task<PromptSyncResult> ForceSyncAsync(
            ApiClient api, string deviceId, string trigger, CancellationToken ct = default)
        {
            // Passes an empty hash instead of the local one and ignores freshness. Unlike
            // CheckAndSyncAsync, request errors reach the caller, and a reply without a bundle
            // throws.
            var result = await api.PromptBundleCheckAsync(deviceId, "", ct).ConfigureAwait(false);
            var bundle = result.Bundle ?? throw new ApiError(
                "prompt bundle force sync 返回空 bundle", ApiErrorKind.ServerError5xx, null, null);
            Accept(bundle);
            var sync = bundle.ToPromptSyncResult();
            Logger.Info($"prompt_bundle_force_sync trigger={trigger} version={sync.PromptVersion} " +
                        $"hash_prefix={Prefix12(result.BundleHash)}");
            return sync;
        }

        private void Accept(PromptBundle bundle)
        {
            // Updating memory and writing files under one lock keeps these disk writes ordered
            // with BumpSyncedAt's meta write. The meta file gets its own clock reading, which may
            // be slightly later than _syncedAtMs.
            lock (_lock)
            {
                _cachedBundle = bundle;
                _localHash = bundle.BundleHash ?? "";
                _syncedAtMs = _nowMs();
                SaveToDisk(bundle);
            }
        }

        private T WithLock<T>(Func<T> body)
        {
            lock (_lock)
            {
                return body();
            }
        }

        private void BumpSyncedAt()
        {
            lock (_lock)
            {
                _syncedAtMs = _nowMs();
                try
                {
                    // Rewrites meta with the unchanged hash. If this write fails, only the
                    // in-memory time advances, so a restart reads back the older time.
                    AtomicFile.WriteAllText(
                        _metaFilePath,
                        JsonSerializer.Serialize(new { bundleHash = _localHash, syncedAtMs = _syncedAtMs }));
                }
                catch (Exception ex)
                {
                    Logger.Warn($"prompt_bundle_meta_bump_fail error={ex.Message}");
                }
            }
        }

        private void LoadMeta()
        {
            try
            {
                if (!File.Exists(_metaFilePath)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(_metaFilePath));
                var root = doc.RootElement;
                // A missing or null hash becomes "", and a missing or non-integer time becomes 0;
                // any read or parse error resets both.
                _localHash = root.TryGetProperty("bundleHash", out var h) ? h.GetString() ?? "" : "";
                _syncedAtMs = root.TryGetProperty("syncedAtMs", out var s) && s.TryGetInt64(out var v) ? v : 0;
            }
            catch
            {
                _localHash = "";
                _syncedAtMs = 0;
            }
        }

        private PromptBundle LoadFromDisk()
        {
            // Without a meta hash the bundle file is ignored, even if it exists.
            if (string.IsNullOrEmpty(_localHash) || !File.Exists(_bundleFilePath)) return null;
            try
            {
                var data = File.ReadAllText(_bundleFilePath);
                // Case-insensitive matching accepts property names in any casing, including the
                // output of SaveToDisk's default options.
                var bundle = JsonSerializer.Deserialize<PromptBundle>(
                    data, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (bundle == null) return null;
                Logger.Info($"prompt_bundle_disk_loaded version={bundle.OmniStandard?.PromptVersion ?? "-"} " +
                            $"hash_prefix={Prefix12(_localHash)}");
                return bundle;
            }
            catch
            {
                return null;
            }
        }

        private void SaveToDisk(PromptBundle bundle)
        {
            try
            {
                // The bundle is written before meta, so a failure between the two leaves the old
                // meta hash beside the new bundle; either failure is only logged.
                AtomicFile.WriteAllText(
                    _bundleFilePath,
                    JsonSerializer.Serialize(bundle));
                AtomicFile.WriteAllText(
                    _metaFilePath,
                    JsonSerializer.Serialize(new { bundleHash = bundle.BundleHash ?? "", syncedAtMs = _nowMs() }));
            }
            catch (Exception ex)
            {
                Logger.Warn($"prompt_bundle_save_fail error={ex.Message}");
            }
        }

        private static PromptBundle LoadSeedFromEmbeddedResource()
        {
            const string name = "PeldeNor.QuickEcho.Resources.prompt-bundle-seed.json";
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using var stream = assembly.GetManifestResourceStream(name);
                // A missing resource, or a read or parse error, yields null instead of an
                // exception.
                if (stream == null) return null;
                using var reader = new StreamReader(stream);
                return JsonSerializer.Deserialize<PromptBundle>(
                    reader.ReadToEnd(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch
            {
                return null;
            }
        }

        private static string Prefix12(string value)
        {
            // Shortens hashes for logs, so a 16-character "abcdef0123456789" becomes
            // "abcdef012345"; null logs as empty.
            var v = value ?? "";
            return v.Length > 12 ? v.Substring(0, 12) : v;
        }
    }
}
