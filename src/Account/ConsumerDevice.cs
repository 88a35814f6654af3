using System;
using System.IO;

namespace PeldeNor.Account;

/// <summary>
/// Generates and persists a per-install device_id used as X-Device-Id on consumer calls.
/// Ids are device-prefixed (e.g. "win-a1b2c3...").
/// </summary>
public sealed class ConsumerDevice
{
    private readonly string _path;
    private string? _id;
    private readonly object _lock = new();

    public ConsumerDevice(string? path = null)
    {
        // An explicit path skips creating the directory; the caller is responsible for it.
        if (path is not null)
        {
            _path = path;
            return;
        }
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeTro");
        try { Directory.CreateDirectory(dir); } catch { /* best effort */ }
        _path = Path.Combine(dir, "device-id.txt");
    }

    public string Id
    {
        get
        {
            lock (_lock)
            {
                // The id is cached after the first read so every caller in the process sees the
                // same value.
                if (!string.IsNullOrEmpty(_id)) return _id!;
                _id = LoadOrCreate();
                return _id!;
            }
        }
    }

    public string DeviceName => Environment.MachineName;

    private string LoadOrCreate()
    {
        try
        {
            if (File.Exists(_path))
            {
                var existing = File.ReadAllText(_path).Trim();
                // An empty or whitespace-only file is treated like a missing one and gets a new
                // id.
                if (!string.IsNullOrEmpty(existing)) return existing;
            }
        }
        catch { /* fall through to regenerate */ }

        // Sixteen hex characters from a random Guid, prefixed "win-", giving 20 characters in all.
        var fresh = "win-" + Guid.NewGuid().ToString("N")[..16];
        // If the write fails, this process keeps the id in memory but the next launch generates a
        // different one.
        try { File.WriteAllText(_path, fresh); } catch { /* caller still gets a live id */ }
        return fresh;
    }
}
