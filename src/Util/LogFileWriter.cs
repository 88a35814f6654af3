using System;
using System.IO;

namespace PeldeNor.Util;

/// <summary>
/// File-backed app log under %LOCALAPPDATA%\LormeTro\logs.
/// 单文件 10MB 滚动 ×5；启动时清理一次：删除遗留 .bak，并把日志目录总量压到 150MB 以内。
/// </summary>
public sealed class LogFileWriter
{
    public static readonly LogFileWriter Shared = new();

    private readonly string _logDir;
    private const long MaxFileBytes = 10L * 1024L * 1024L;   // 10MB
    private const int MaxRolledFiles = 5;                    // 当日滚动 *.log.1 ~ *.log.5
    private const long MaxTotalDirBytes = 150L * 1024L * 1024L; // 150MB 全日志目录硬上限
    private readonly object _lock = new();

    public LogFileWriter()
    {
        _logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LormeTro", "logs");
        try { Directory.CreateDirectory(_logDir); } catch { }
        OneTimeHousekeeping();
    }

    /// <summary>启动时一次清理：① 遗留 .bak ② 总占用 > 150MB 时按老到新删。</summary>
    private void OneTimeHousekeeping()
    {
        lock (_lock)
        {
            try
            {
                var dir = new DirectoryInfo(_logDir);
                // The list is taken before the .bak files are deleted and only counts
                // lormetro-*.log* files, so other files in the folder do not count toward the
                // 150MB.
                var allLogs = dir.GetFiles("lormetro-*.log*");

                // ① 遗留 .bak
                foreach (var bak in dir.GetFiles("*.bak"))
                {
                    try { bak.Delete(); } catch { }
                }

                // ② 150MB 总额上限：按 LastWriteTimeUtc 新到旧排序，从最旧的删起
                long total = 0;
                foreach (var f in allLogs) total += f.Length;
                if (total <= MaxTotalDirBytes) return;

                // Sorted newest first, so walking from the end deletes the oldest files first
                // until the total is back under 150MB.
                Array.Sort(allLogs, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                for (int i = allLogs.Length - 1; i >= 0 && total > MaxTotalDirBytes; i--)
                {
                    long sz = allLogs[i].Length;
                    // A file that cannot be deleted is not subtracted, so the loop goes on to the
                    // next oldest.
                    try { allLogs[i].Delete(); total -= sz; } catch { }
                }
            }
            catch { /* best-effort housekeeping */ }
        }
    }

    public void Append(string line)
    {
        // Timestamps and file dates are both UTC, so files switch at UTC midnight, not local
        // midnight.
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        var entry = $"{timestamp} {line}{Environment.NewLine}";
        lock (_lock)
        {
            try
            {
                var path = CurrentLogPath();
                // Rotation runs before each write under the same lock, so a file grows past 10MB
                // by at most one entry.
                RotateIfNeeded(path);
                File.AppendAllText(path, entry);
            }
            catch
            {
                // logging must never break the app
            }
        }
    }

    private string CurrentLogPath()
    {
        var date = DateTime.UtcNow.ToString("yyyyMMdd");
        return Path.Combine(_logDir, $"lormetro-{date}.log");
    }

    /// <summary>单文件 10MB 滚动 × 5。</summary>
    private void RotateIfNeeded(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < MaxFileBytes)
                return;

            // Shifts run from the highest index down, .4→.5 first, so nothing is overwritten
            // before it has moved; the old .5 is overwritten and lost.
            for (int i = MaxRolledFiles - 1; i >= 1; i--)
            {
                var srcRolled = path + "." + i;
                var dstRolled = path + "." + (i + 1);
                if (File.Exists(srcRolled))
                    File.Move(srcRolled, dstRolled, overwrite: true);
            }
            // 当前 .log → .log.1
            File.Move(path, path + ".1", overwrite: true);
        }
        catch
        {
            // best-effort
        }
    }
}
