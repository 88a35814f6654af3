using System.Diagnostics;
using System.IO;
using PeldeNor.Util;

namespace PeldeNor.Notes;

/// <summary>Echolaude Sidecar(后端:持久化+AI运行)的单例生命周期:启动子进程、
/// 取回其随机回环端口、关闭时清理。
///
/// node 可执行:优先使用输出目录下 terminal-remote/node-bin/node.exe, 缺失时回退 PATH 上的 node。
/// mjs 位于输出目录的 echolaude/echolaude-sidecar.mjs。
/// </summary>
public sealed class EchoLaudeSidecar
{
    /// <summary>宿主进程级单例。</summary>
    public static readonly EchoLaudeSidecar Shared = new();

    readonly object _lock = new();
    Process? _process;
    /// <summary>
    /// Guarded by _lock, like _process and _startTask.
    /// </summary>
    int _port = -1;   // -1 = 未知/未启动; >0 = 已知端口(读写于 _lock 内)
    Task<int>? _startTask; // 并发调用合并到同一个 Task

    EchoLaudeSidecar() { }

    /// <summary>确保 sidecar 已启动并返回其端口。失败返回 -1。
    /// 并发调用合并: StartAsync 只在第一次(或上一次已处理失败时)启动,后续调用复用同一 Task。</summary>
    public Task<int> EnsureStartedAsync()
    {
        lock (_lock)
        {
            // Once a port is known, callers get it right away with no new start.
            if (_port > 0) return Task.FromResult(_port);
            // The first caller starts the process; concurrent callers share that Task until it is
            // cleared after a failure or exit.
            return _startTask ??= StartAsync();
        }
    }

    static string NodeExePath()
    {
        // 优先随包拷贝的 node;缺失时回退 PATH。
        var bundled = Path.Combine(AppContext.BaseDirectory, "terminal-remote", "node-bin", "node.exe");
        return File.Exists(bundled) ? bundled : "node"; // "node" -> 走 PATH
    }

    static string SidecarMjsPath() =>
        Path.Combine(AppContext.BaseDirectory, "echolaude", "echolaude-sidecar.mjs");

    async Task<int> StartAsync()
    {
        var node = NodeExePath();
        var mjs = SidecarMjsPath();
        // A missing script returns -1 without clearing _startTask, so later calls keep getting the
        // same failed Task.
        if (!File.Exists(mjs)) { Logger.Warn("echolaude_sidecar_missing_mjs " + mjs); return -1; }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = node,                     // .exe 有扩展名:UseShellExecute=false 可直接启动
                WorkingDirectory = Path.GetDirectoryName(mjs),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                // 捕获 STDERR 以便诊断 sidecar 启动失败。
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add(mjs);

            var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Continuations run asynchronously so completing from the output or exit handler does
            // not run StartAsync's remainder on that event thread.
            var portTcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

            proc.OutputDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                var idx = e.Data.IndexOf("ECHOLAUDE_PORT=", StringComparison.Ordinal);
                // Any output line containing ECHOLAUDE_PORT= followed by an integer completes the
                // wait; later matches are ignored by TrySetResult.
                if (idx >= 0 && int.TryParse(e.Data[(idx + "ECHOLAUDE_PORT=".Length)..].Trim(), out var p))
                    portTcs.TrySetResult(p);
            };
            proc.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data)) Logger.Info("echolaude_sidecar_stderr " + e.Data);
            };
            proc.Exited += (_, _) =>
            {
                // While this is still the current process, reset all state so the next
                // EnsureStartedAsync starts a new process, even if a port had been known.
                lock (_lock) { if (_process == proc) { _process = null; _port = -1; _startTask = null; } }
                Logger.Warn("echolaude_sidecar_exit");
                portTcs.TrySetResult(-1); // 子进程提前退出视为失败,解除等待
            };

            proc.Start();
            // Async line reading must begin after Start, or the OutputDataReceived handler never
            // sees the port line.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            lock (_lock) { _process = proc; }
            Logger.Info($"echolaude_sidecar_started pid={proc.Id} node={node}");

            // 等端口就绪/超时:8s 给足 Node 冷启动+HTTP 绑定。
            // 不用 WaitAsync(只放弃等待、漏映射成功结果)——Register 时映射 -1 并释放 CTS。
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var reg = cts.Token.Register(() => portTcs.TrySetResult(-1));
            var port = await portTcs.Task.ConfigureAwait(false);
            lock (_lock)
            {
                // Only a positive port is stored; -1 from timeout or early exit clears the Task so
                // the next call retries.
                if (port > 0) _port = port; else { _startTask = null; if (_process == proc) _process = null; } // 失败/超时 -> 下次 EnsureStartedAsync 重试
            }
            if (port <= 0)
            {
                try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); }
                catch { /* best effort */ }
                proc.Dispose();
            }
            if (port > 0)
                Logger.Info($"echolaude_sidecar_ready port={port}");
            else
                Logger.Warn("echolaude_sidecar_no_port_8s");
            return port;
        }
        catch (Exception ex)
        {
            Logger.Warn("echolaude_sidecar_spawn_failed " + ex.Message);
            lock (_lock) { _startTask = null; } // 清空 startTask 让下次重试
            return -1;
        }
    }

    /// <summary>关闭宿主时杀掉 sidecar 子进程。</summary>
    public void Stop()
    {
        lock (_lock)
        {
            // Kills the whole tree so the Node child's own children do not outlive the host.
            try { if (_process is { HasExited: false } p) p.Kill(entireProcessTree: true); }
            catch { /* best effort */ }
            _process = null; _port = -1; _startTask = null;
        }
    }
}
