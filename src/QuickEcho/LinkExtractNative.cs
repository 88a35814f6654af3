/*
 * Wraps the native link library: Detect and ExtractText pass UTF-8 strings to its exports, and
 * CallAndFree copies each returned pointer into a managed string before releasing it with
 * link_free. The returned JSON is parsed here. A missing library or entry point, a NULL or empty
 * reply, or unexpected JSON becomes null, so callers can fall back.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace PeldeNor.QuickEcho;

/// <summary>
/// 原生库 `link_extract` 的 C# P/Invoke 封装。
/// 协议 C ABI（utf-8 in/out，出口字符串须 link_free）：
///   link_detect(text) / link_extract(html,url,kind) → 一行 JSON 字符串或 NULL
///   link_free(ptr)
///
/// 安全降级：DLL 未就位、方法缺失、任何返回 NULL / 空 JSON → 静默返回 null，让 C# 调用方走回退。
/// </summary>
internal static class LinkExtractNative
{
    private const string DLL = "link_extract";

    /// <summary>
    /// Kind holds KindGeneric or KindWechat. Url is set to a non-empty string whenever Detect
    /// returns a value.
    /// </summary>
    internal readonly record struct DetectedLink(string? Url, int Kind);

    public const int KindGeneric = 0;
    public const int KindWechat = 1;

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "link_detect")]
    private static extern IntPtr link_detect([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "link_extract")]
    private static extern IntPtr link_extract(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string html,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? url,
        int kind);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "link_free")]
    private static extern void link_free(IntPtr ptr);

    public static DetectedLink? Detect(string text)
    {
        // Blank or whitespace text never reaches the native call.
        if (string.IsNullOrWhiteSpace(text)) return null;

        string? json = CallAndFree(() => link_detect(text));
        if (string.IsNullOrEmpty(json)) return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("url", out var urlEl)) return null;
            var url = urlEl.GetString();
            if (string.IsNullOrEmpty(url)) return null;

            // The value "wechat" maps to KindWechat (1). Any other string, or a missing kind, maps
            // to KindGeneric (0). A non-string kind or url makes GetString throw, and the catch
            // turns that into null.
            var kind = root.TryGetProperty("kind", out var kindEl) ? kindEl.GetString() : "generic";
            return new DetectedLink(url, kind == "wechat" ? KindWechat : KindGeneric);
        }
        catch
        {
            return null;
        }
    }

    public static string? ExtractText(string html, string? url, int kind)
    {
        if (string.IsNullOrEmpty(html)) return null;

        string? json = CallAndFree(() => link_extract(html, url, kind));
        if (string.IsNullOrEmpty(json)) return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // ok must be present and JSON true. A non-boolean ok makes GetBoolean throw, which
            // also ends in null.
            if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean()) return null;
            string? text = root.TryGetProperty("text", out var textEl) ? textEl.GetString() : null;
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// C# 边界解析/free 模式：先 PtrToStringUTF8 拷贝进托管堆再 link_free；DLL 或入口缺失时静默降级。
    /// </summary>
    private static string? CallAndFree(Func<IntPtr> call)
    {
        IntPtr ptr = IntPtr.Zero;
        try
        {
            // The pointer is stored before it is read, so the finally block can release it even if
            // the UTF-8 copy throws.
            ptr = call();
            if (ptr == IntPtr.Zero) return null;
            return Marshal.PtrToStringUTF8(ptr);
        }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
        finally
        {
            // Runs only after the copy into the managed heap. When the import itself fails, ptr
            // stays zero and link_free is not called.
            if (ptr != IntPtr.Zero) link_free(ptr);
        }
    }
}
