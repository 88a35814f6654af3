/*
 * Wraps a native echobar engine handle. Create passes a host callback table to echobar_create and
 * returns null when the native library fails to load or the handle comes back zero. Each
 * forwarding method checks the handle first, so after Dispose or a failed create they do nothing
 * and Render returns an empty array. From the native side, haptic and sound calls are ignored, now
 * returns Unix milliseconds, and storage get/set go to EchobarStorage. Storage get hands back an
 * unmanaged UTF-8 buffer owned by this instance.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PeldeNor.Pet;

/// <summary>
/// echobar.dll 运行时封装。创建时把 EchoHost 回调注册进引擎，
/// 转发 tick/render/input/event/pet 调用；释放时 destroy 并释放 storage 缓冲。
///
/// host 回调：
///   - haptic / sound：no-op
///   - storage_get/set：→ EchobarStorage（按 key 分文件）
///   - now：UTC Unix 毫秒
/// </summary>
internal sealed class EchobarEngine : IDisposable
{
    /// <summary>
    /// The native side keeps function pointers made from these delegates, so the fields hold them
    /// reachable for the engine's whole lifetime.
    /// </summary>
    private readonly EchoHapticFn _cbHaptic;
    private readonly EchoSoundFn _cbSound;
    private readonly EchoNowFn _cbNow;
    private readonly EchoStorageGetFn _cbStorageGet;
    private readonly EchoStorageSetFn _cbStorageSet;
    private EchoHost _host;
    private bool _disposed;

    public bool IsAlive => _handle != 0;

    private EchobarEngine()
    {
        // host 回调 delegate 持有引用避免 GC（unmanaged 端会反复调用）
        _cbHaptic = OnHaptic;
        _cbSound = OnSound;
        _cbNow = OnNow;
        _cbStorageGet = OnStorageGet;
        _cbStorageSet = OnStorageSet;

        _host = new EchoHost
        {
            haptic = _cbHaptic,
            sound = _cbSound,
            now = _cbNow,
            storage_get = _cbStorageGet,
            storage_set = _cbStorageSet,
            ud = IntPtr.Zero,
        };
    }

    /// <summary>
    /// Only the latest get result stays valid. The previous buffer is freed by the next get or by
    /// Dispose.
    /// </summary>
    private nint _storageGetBuf = 0; // 单缓冲保留至下次 get（避免悬空指针）
    private nint _handle = 0;

    /// <summary>创建引擎（null 表示 id 未知或 DLL 加载失败）。</summary>
    public static EchobarEngine? Create(string id, int w, int h, uint seed = 0, int daySeed = 0)
    {
        var engine = new EchobarEngine();
        try
        {
            engine._handle = EchobarNative.echobar_create(
                id, in engine._host, seed, daySeed, w, h);
        }
        catch (Exception ex) when (
            ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            // 缺 DLL、位数错配或缺运行时依赖
            PeldeNor.Util.Logger.Warn(
                $"echobar_create_load_failed kind={ex.GetType().Name} · " +
                $"echobar.dll 加载失败 → 桌宠占位 · err={ex.Message}");
            return null;
        }
        if (engine._handle == 0)
        {
            PeldeNor.Util.Logger.Warn($"echobar_create returned null id={id} (未知 id 或 OOM)");
            return null;
        }
        PeldeNor.Util.Logger.Info($"echobar_engine_started id={id} w={w} h={h}");
        return engine;
    }

    public void Tick(double dtMs)
    {
        if (_handle == 0) return;
        EchobarNative.echobar_tick(_handle, dtMs);
    }

    public void Input(EchoInput type, double x, double y)
    {
        if (_handle == 0) return;
        EchobarNative.echobar_input(_handle, (int)type, x, y);
    }

    public void Event(string busEvent)
    {
        if (_handle == 0) return;
        EchobarNative.echobar_event(_handle, busEvent);
    }

    public EchoCmd[] Render()
    {
        if (_handle == 0) return Array.Empty<EchoCmd>();
        // n is the number of records. Each one is copied out at a stride of the marshalled EchoCmd
        // size, so the returned array no longer refers to native memory.
        var ptr = EchobarNative.echobar_render(_handle, out var n);
        if (ptr == 0 || n <= 0) return Array.Empty<EchoCmd>();
        int size = Marshal.SizeOf<EchoCmd>();
        var arr = new EchoCmd[n];
        for (int i = 0; i < n; i++)
            arr[i] = Marshal.PtrToStructure<EchoCmd>(ptr + i * size);
        return arr;
    }

    public bool PetSelect(string petId)
    {
        if (_handle == 0) return false;
        // Only a native result of 1 counts as success.
        return EchobarNative.echobar_pet_select(_handle, petId) == 1;
    }

    public void PetSetFun(bool on)
    {
        if (_handle == 0) return;
        EchobarNative.echobar_pet_set_fun(_handle, on ? 1 : 0);
    }

    public void PetVisualMode(string? mode, double timeoutMs = 0)
    {
        if (_handle == 0) return;
        EchobarNative.echobar_pet_visual_mode(_handle, mode, timeoutMs);
    }

    public void AudioLevel(double level01)
    {
        if (_handle == 0) return;
        EchobarNative.echobar_audio_level(_handle, level01);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so a second Dispose does nothing. Zeroing the handle turns every
        // forwarding method into a no-op.
        _disposed = true;
        if (_handle != 0)
        {
            EchobarNative.echobar_destroy(_handle);
            _handle = 0;
        }
        if (_storageGetBuf != 0)
        {
            Marshal.FreeCoTaskMem(_storageGetBuf);
            _storageGetBuf = 0;
        }
    }

    // ---- host 回调实现 ----

    private void OnHaptic(nint ud, int intent)
    {
        // 无触感反馈
    }

    private void OnSound(nint ud, string id)
    {
        // 无音效反馈
    }

    /// <summary>
    /// Milliseconds since the Unix epoch in UTC, as a double that keeps the fractional part.
    /// </summary>
    private double OnNow(nint ud)
        => (DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;

    private IntPtr OnStorageGet(IntPtr ud, string key)
    {
        var v = EchobarStorage.Get(key);
        // A missing key or a failed read returns a null pointer to the native side.
        if (v is null) return 0;
        // The old buffer is freed before the new allocation, so at most one buffer is outstanding.
        if (_storageGetBuf != 0) Marshal.FreeCoTaskMem(_storageGetBuf);
        _storageGetBuf = Marshal.StringToCoTaskMemUTF8(v); // UTF-8：中文 key/value 必须全保持
        return _storageGetBuf;
    }

    private void OnStorageSet(IntPtr ud, string key, string val)
    {
        EchobarStorage.Set(key, val);
    }
}

/// <summary>引擎 KV 存储的文件实现：固定落 %LOCALAPPDATA%\LormeTro\echobar，
/// 每个 key 一个文件。</summary>
internal static class EchobarStorage
{
    private static readonly string Dir =
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "LormeTro", "echobar");

    private static string PathFor(string key)
    {
        // key 的 UTF-8 字节转 hex 作文件名（防路径穿越）
        var hex = new StringBuilder();
        // The filename is the key's UTF-8 bytes as lowercase hex, so "ab" becomes "6162.kv". It
        // contains only hex digits and cannot hold path separators.
        foreach (byte b in Encoding.UTF8.GetBytes(key)) hex.Append(b.ToString("x2"));
        return Path.Combine(Dir, hex + ".kv");
    }

    public static string? Get(string key)
    {
        try
        {
            var p = PathFor(key);
            // Any I/O exception returns null, exactly like an absent file.
            return File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : null;
        }
        catch { return null; }
    }

    public static void Set(string key, string val)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // The directory is created on every call. A null value is written as an empty file.
            File.WriteAllText(PathFor(key), val ?? "", Encoding.UTF8);
        }
        catch { /* engine 侧容忍 set 失败（缺文件回退默认/旧值） */ }
    }
}
