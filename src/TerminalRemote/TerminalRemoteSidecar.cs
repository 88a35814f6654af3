/*
 * Runs one background Node server process and tracks its state. StartIfNeeded sets Starting, then
 * probes each remembered port's /health with the admin token and adopts the first one that answers
 * 200 with a matching version. If none does, it picks a free loopback port, launches node.exe with
 * server.js, and polls /health every 300 ms until it reaches Running or Failed. State, console
 * URL, failure reason and the process handle are shared across threads under _lock, and each state
 * change raises StateChanged. The admin token is kept in a DPAPI-protected file and the port
 * history in the HKCU registry. Stop kills only a process this instance spawned; an adopted server
 * keeps running.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PeldeNor.Util;

namespace PeldeNor.TerminalRemote;

/// <summary>
/// W2 slice 2 Windows App 侧 · terminal-remote Node sidecar 生命周期(移植自 TerminalRemoteSidecar.swift)。
///
/// 职责:
///   1. spawn 打包的 node-bin/node.exe + src/server.js · 端口优先复用注册表记录的近期端口
///      (探针通过即复用,否则取系统空闲端口)
///   2. ADMIN_TOKEN DPAPI 落盘(sidecar 跨进程要 exact Bearer)
///   3. 就绪探针 /health?admin={token} 200 即 Running
///   4. Stop 仅终止本进程拉起的 Process;失败兜底(资源缺失 / 6s 未就绪 / 退出) · App 不崩
///
/// 资源布局约定(1b 起):sidecar 随发版进 PeldeNor/bin/terminal-remote/(node-bin/node.exe + src/*)。
/// Debug 手动验收:AppContext.BaseDirectory 下 terminal-remote/node-bin/node.exe + src/server.js 存在即可测 spawn+healthcheck。
/// </summary>
public sealed class TerminalRemoteSidecar
{
    /// <summary>
    /// A shared client with a 2 s timeout; ProbeHealthAsync also cancels each request after 1.2 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

    public enum StateKind { Idle, Starting, Running, Failed }
    public event Action? StateChanged;
    /// <summary>
    /// The properties read under the lock, so callers on any thread get values the state machine
    /// has finished writing.
    /// </summary>
    public StateKind State { get { lock (_lock) return _state; } }
    public string? ConsoleUrl { get { lock (_lock) return _consoleUrl; } }
    public string? FailReason { get { lock (_lock) return _failReason; } }

    /// <summary>
    /// The constructor runs on first access to Shared, which loads or creates the token and reads
    /// the stored port.
    /// </summary>
    public static readonly TerminalRemoteSidecar Shared = new();

    /// <summary>sidecar admin token · SettingsWindow 复制链接 / Reset 凭证复用同一份。</summary>
    public string AdminToken => _adminToken;

    /// <summary>bundle 是否存在(spawn 前置)· 让 DebugMenu 一眼判尸。</summary>
    public static bool IsBundled
    {
        get
        {
            var dir = ResourceDir();
            // These are the same two files Spawn requires before it launches.
            return File.Exists(NodeExePath(dir))
                && File.Exists(Path.Combine(dir, "src", "server.js"));
        }
    }

    private readonly object _lock = new();
    private StateKind _state = StateKind.Idle;
    private string? _consoleUrl;
    private string? _failReason;
    private Process? _process;
    /// <summary>
    /// True when Running was reached by adopting an existing server; Stop then leaves that process
    /// alone. Written only by the probe path and Spawn.
    /// </summary>
    private bool _reused;
    private readonly string _adminToken;
    /// <summary>
    /// 0 when no port has been stored yet.
    /// </summary>
    private int _port;

    private const string RegistryKey = @"Software\LormeTro\TerminalRemote";
    private const string PortValue = "SidecarPort";
    private const string RecentPortsValue = "RecentPorts";
    private const int RecentPortsMax = 5;
    private const string TokenFileName = "terminal-remote-admin.bin";

    private TerminalRemoteSidecar()
    {
        // The token stays fixed for the instance; probes, the child environment and the console
        // URL all use it, so a server launched by an earlier run with the same token can be
        // adopted.
        _adminToken = LoadOrCreateToken();
        _port = LoadPort();
    }

    private static string ResourceDir() =>
        Path.Combine(AppContext.BaseDirectory, "terminal-remote");

    private static string NodeExePath(string dir) =>
        Path.Combine(dir, "node-bin", "node.exe");

    // === 生命周期 ===

    public void StartIfNeeded()
    {
        lock (_lock)
        {
            // Repeat calls are ignored while a start is in progress or done; the _process check
            // also blocks a second launch while a spawned process is still recorded.
            if (_state is StateKind.Starting or StateKind.Running) return;
            if (_process != null) return; // 残留进程保护
            _state = StateKind.Starting;
        }
        RaiseStateChanged();

        // 端口优先级:近期端口(优先可复用)→ 上次落盘端口 → 新 spawn
        var ports = LoadRecentPorts().ToList();
        // Example: no RecentPorts value but SidecarPort 50000 means only 50000 is probed; a stored
        // port of 0 (or below 1024) leaves the queue empty, so Spawn runs at once.
        if (ports.Count == 0 && _port >= 1024) ports.Add(_port);

        _ = ProbeQueueThenSpawnAsync(ports, 0);
    }

    private async Task ProbeQueueThenSpawnAsync(List<int> ports, int index)
    {
        // State is checked before and after each await, so a Stop during a probe abandons the
        // queue instead of overwriting Idle with Running.
        if (State != StateKind.Starting) return;
        if (index >= ports.Count)
        {
            // Every queued port failed the probe, so a new process is launched.
            Spawn();
            return;
        }

        int p = ports[index];
        bool ok = await ProbeHealthAsync(p).ConfigureAwait(false);
        if (State != StateKind.Starting) return;
        if (ok)
        {
            lock (_lock)
            {
                _port = p;
                _reused = true;
                _consoleUrl = ConsoleUrlFor(p);
                _state = StateKind.Running;
            }
            Logger.Info($"terminal_remote_sidecar_reused port={p}");
            RaiseStateChanged();
        }
        else
        {
            await ProbeQueueThenSpawnAsync(ports, index + 1).ConfigureAwait(false);
        }
    }

    private void Spawn()
    {
        _reused = false;
        // A null from FindFreePort falls back to a fixed port. The port is saved and pushed to the
        // front of the recent list before the bundle files are checked, so it is recorded even
        // when the launch then fails.
        _port = FindFreePort() ?? 47821;
        SavePort(_port);
        RecordSpawnedPort(_port);

        var dir = ResourceDir();
        var nodeExe = NodeExePath(dir);
        var serverJs = Path.Combine(dir, "src", "server.js");
        // With either file missing, the state goes straight to Failed without starting anything.
        if (!File.Exists(nodeExe) || !File.Exists(serverJs))
        {
            Fail($"node.exe 或 server.js 缺失 ({nodeExe}) · 待 slice 1c 打包");
            return;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = nodeExe,
                WorkingDirectory = dir,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add(serverJs);
            // The token and port are passed only through the child's environment; the health poll
            // succeeds only if the server listens on this port and accepts this token.
            psi.Environment["ADMIN_TOKEN"] = _adminToken;
            psi.Environment["PORT"] = _port.ToString();
            var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Clearing _process stops WaitForReadyThenRunAsync from polling further. Only Starting
            // or Running becomes Failed, so an exit after Stop has set Idle leaves Idle in place,
            // though the event still fires.
            proc.Exited += (_, _) =>
            {
                lock (_lock) _process = null;
                Logger.Warn("terminal_remote_sidecar_exit");
                lock (_lock)
                    if (_state is StateKind.Starting or StateKind.Running)
                    {
                        _state = StateKind.Failed;
                        _failReason = "sidecar 退出";
                    }
                RaiseStateChanged();
            };
            proc.Start();
            lock (_lock) _process = proc;
            Logger.Info($"terminal_remote_sidecar_started port={_port} pid={proc.Id}");
            // Readiness polling starts at attempt 0 and runs without being awaited.
            _ = WaitForReadyThenRunAsync(0);
        }
        catch (Exception ex)
        {
            Fail("spawn 失败: " + ex.Message);
        }
    }

    private async Task WaitForReadyThenRunAsync(int attempt)
    {
        // If Stop or the Exited handler already cleared the process, polling ends.
        lock (_lock) if (_process == null) return; // 被 Stop 或 Exited 清掉

        bool ok = await ProbeHealthAsync(_port).ConfigureAwait(false);
        // The check is repeated after the await, because the process may have exited or been
        // stopped during the probe.
        lock (_lock) { if (_process == null) return; }

        if (ok)
        {
            lock (_lock)
            {
                _consoleUrl = ConsoleUrlFor(_port);
                _state = StateKind.Running;
            }
            Logger.Info($"terminal_remote_sidecar_ready port={_port} attempt={attempt}");
            RaiseStateChanged();
        }
        else if (attempt < 20)
        {
            // Attempts 0 to 20 make 21 probes with 20 pauses of 300 ms, about 6 s of waiting plus
            // probe time.
            await Task.Delay(300).ConfigureAwait(false);
            await WaitForReadyThenRunAsync(attempt + 1).ConfigureAwait(false);
        }
        else
        {
            // The unresponsive process is killed before the state is marked Failed.
            KillProcess();
            Fail($"server 未就绪(端口 {_port} 6s 无响应)");
        }
    }

    public void Stop()
    {
        // An adopted server was not launched here, so only the local state goes to Idle; _reused
        // stays true until the next Spawn.
        if (_reused)
        {
            Logger.Info("terminal_remote_sidecar_stop_skip_reused");
            SetIdle();
            return;
        }
        // KillProcess clears _process first, so the Exited handler then sees Idle and does not
        // turn the stop into Failed.
        KillProcess();
        SetIdle();
    }

    private void KillProcess()
    {
        Process? p;
        lock (_lock)
        {
            p = _process;
            // The handle is taken and cleared under the lock, so concurrent callers kill the
            // process at most once.
            _process = null;
        }
        if (p == null) return;
        try
        {
            if (!p.HasExited)
            {
                Logger.Info($"terminal_remote_sidecar_stopping pid={p.Id}");
                // The argument true kills the whole process tree, not only node.exe.
                p.Kill(true);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("terminal_remote_sidecar_kill_err " + ex.Message);
        }
    }

    // === 端口记忆(HKCU\Software\LormeTro\TerminalRemote · DWORD SidecarPort + RecentPorts 列表) ===

    private static IEnumerable<int> LoadRecentPorts()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            // The value is a comma-separated string; non-numeric entries become 0 and are dropped
            // along with any port below 1024.
            if (key?.GetValue(RecentPortsValue) is string s)
                return s.Split(',').Select(x => int.TryParse(x, out var v) ? v : 0).Where(v => v >= 1024);
        }
        catch { }
        // A missing key or any registry error gives an empty list.
        return [];
    }

    private void RecordSpawnedPort(int p)
    {
        // Example: stored "5001,5002,5003" and p = 5002 gives "5002,5001,5003"; at most
        // RecentPortsMax entries are written.
        var list = LoadRecentPorts().Where(x => x != p).ToList();
        list.Insert(0, p);
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
            key.SetValue(RecentPortsValue, string.Join(",", list.Take(RecentPortsMax)));
        }
        catch { }
    }

    private static int LoadPort()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            // Only an int (DWORD) value is accepted; anything else, or an error, gives 0.
            if (key?.GetValue(PortValue) is int p) return p;
        }
        catch { }
        return 0;
    }

    private static void SavePort(int p)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
            key.SetValue(PortValue, p);
        }
        catch { }
    }

    /// <summary>
    /// The token is escaped because it sits in the query string.
    /// </summary>
    private string ConsoleUrlFor(int p) =>
        $"http://127.0.0.1:{p}/?admin={Uri.EscapeDataString(_adminToken)}";

    private static string BundledVersion()
    {
        // A missing or unreadable file returns an empty string, which turns off the version
        // comparison in ProbeHealthAsync.
        try { return File.ReadAllText(Path.Combine(ResourceDir(), "BUILD_VERSION")).Trim(); }
        catch { return ""; }
    }

    /// <summary>token 一致 + sidecar 代码版本 == bundle BUILD_VERSION 才复用 · 旧 sidecar 必须重起(pair/reset 修复/本地扫描依赖新代码)。
    /// BUILD_VERSION 缺失(旧 bundle)退化成只比 token,不锁死升级。</summary>
    private async Task<bool> ProbeHealthAsync(int p)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1200));
            var resp = await Http.GetAsync(
                $"http://127.0.0.1:{p}/health?admin={Uri.EscapeDataString(_adminToken)}", cts.Token).ConfigureAwait(false);
            // A non-200 status, including a rejected token, marks the port as not reusable.
            if (resp.StatusCode != System.Net.HttpStatusCode.OK) return false;
            var bundled = BundledVersion();
            // With no bundled version, a 200 answer to this token is enough to adopt the server.
            if (bundled.Length == 0) return true;
            try
            {
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false));
                var v = doc.RootElement.TryGetProperty("version", out var vEl) ? vEl.GetString() : null;
                // The comparison is ordinal; a missing version field gives null and fails it, and
                // a non-string value throws in GetString and is caught as false.
                if (!string.Equals(v, bundled, StringComparison.Ordinal))
                {
                    Logger.Info($"terminal_remote_sidecar_stale_version port={p} sidecar={v} bundled={bundled} skip_reuse");
                    return false;
                }
                return true;
            }
            catch { return false; }
        }
        catch { return false; }
    }

    private static int? FindFreePort()
    {
        try
        {
            // Binding port 0 lets the OS choose a free loopback port, which is read back and
            // released at once.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Ports below 1024 are reported as null so the caller falls back.
            return port >= 1024 ? port : null;
        }
        catch { return null; }
    }

    private void Fail(string reason)
    {
        // Only state and reason change; _process and _consoleUrl are left as they were.
        Logger.Error("terminal_remote_sidecar_fail reason=" + reason);
        lock (_lock)
        {
            _state = StateKind.Failed;
            _failReason = reason;
        }
        RaiseStateChanged();
    }

    private void SetIdle()
    {
        lock (_lock)
        {
            _state = StateKind.Idle;
            _consoleUrl = null;
            _failReason = null;
        }
        RaiseStateChanged();
    }

    private void RaiseStateChanged()
    {
        // A handler exception is logged and swallowed so it cannot break the transition that
        // raised it. Handlers may run on a background thread (probe continuations or the Exited
        // event).
        try { StateChanged?.Invoke(); }
        catch (Exception ex) { Logger.Warn("terminal_remote_state_changed_err " + ex.Message); }
    }

    // === ADMIN_TOKEN 跨进程显式传 + DPAPI 持久化(sidecar 1c.3 实测:WPF EnvironmentBlock 不透传,admin auth 必须 exact Bearer)===

    private static string TokenFilePath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeTro");
        try { Directory.CreateDirectory(dir); } catch { /* noop */ }
        return Path.Combine(dir, TokenFileName);
    }

    /// <summary>从 DPAPI(CurrentUser)加密文件加载 · 并删除旧注册表明文值。
    /// 读不到则新建 token 并 DPAPI 落盘(落盘失败仅 log,仍返回新 token)。</summary>
    private static string LoadOrCreateToken()
    {
        // 清旧明文 · 留则泄漏明文 token(注册表可被其他同用户进程读取)
        try
        {
            using var regKeyW = Registry.CurrentUser.OpenSubKey(RegistryKey, writable: true);
            // Removes a legacy plaintext value if present; the false argument keeps a missing
            // value from throwing.
            regKeyW?.DeleteValue("SidecarTokenPlain", false);
        }
        catch { }

        var path = TokenFilePath();

        // 1. 优先读 DPAPI-encrypted token · 读到非空 utf-8 串即用(token 非全 base64 字符集 · 不能 Base64-decode 验长度)
        try
        {
            // Any non-empty decrypted string is accepted as the token.
            if (File.Exists(path))
            {
                var blob = File.ReadAllBytes(path);
                var plain = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
                var s = Encoding.UTF8.GetString(plain);
                // An empty decrypted string falls through and a new token is made.
                if (!string.IsNullOrEmpty(s)) return s;
            }
        }
        catch { /* DPAPI 解失败 → recreate */ }

        // 2. 新建 + DPAPI 落盘
        var token = MakeToken();
        try
        {
            var protectedBlob = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
            // If this write fails, the token exists only in memory; the next launch makes a new
            // one, and a server still holding the old token then fails the health probe.
            File.WriteAllBytes(path, protectedBlob);
        }
        catch (Exception ex)
        {
            Logger.Warn($"terminal_remote_token_persist_err {ex.Message}");
        }
        return token;
    }

    private static string MakeToken()
    {
        // base64 url-safe 去 padding(同 Swift URL token 语义)
        var bytes = RandomNumberGenerator.GetBytes(24);
        // 24 random bytes encode to exactly 32 characters; swapping '+' and '/' keeps the token
        // usable in a URL query.
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}
