/*
 * Declares the P/Invoke surface of the native vad2 library. It covers a build tag query and an
 * engine handle lifecycle of create, configure, prewarm, feed audio, flush, cancel and destroy. It
 * also declares the blittable chain config, the string-bearing end-to-end config and the
 * auth-expiry callback type. Every entry point uses cdecl, and every string crosses the boundary
 * as UTF-8.
 */
using System;
using System.Runtime.InteropServices;

namespace PeldeNor.Dictation;

/// <summary>
/// Native code calls this through a function pointer taken from the delegate. The caller must keep
/// that delegate alive for as long as the callback stays registered, or the garbage collector may
/// collect it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void Vad2AuthExpired(
    int httpStatus,
    [MarshalAs(UnmanagedType.LPUTF8Str)] string source,
    IntPtr ctx);

/// <summary>
/// Pack = 4 with sequential layout fixes the field offsets of these five 4-byte fields to match the
/// native struct.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct Vad2ChainCfg
{
    public int cold_start;
    public int lookahead;
    public int unit_silence_gate;
    public float gate_kr_margin;
    public int gate_hangover;
}

/// <summary>
/// The string fields make this struct non-blittable. When passed as an in parameter, the marshaller
/// builds a native copy with UTF-8 buffers and frees them after the call returns.
/// </summary>
public struct Vad2E2ECfg
{
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string backend_base_url;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string auth_token;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string default_cfg_json;
    public int enable_quick_echo;
    public int prewarm_slots;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string cache_dir;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string llm_prompts_json;
}

internal static class Vad2E2ENative
{
    /// <summary>
    /// The loader resolves this bare name to the platform's library file name at the first call.
    /// </summary>
    private const string DLL = "vad2";

    /// <summary>
    /// The result is a raw native pointer; the caller has to marshal it into a string itself.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr vad2_engine_build_tag();

    /// <summary>
    /// The in parameters pass each config struct by reference. cb and userCtx are raw pointers, so
    /// the caller prepares the callback table and context and must keep them valid. The returned
    /// handle is what every other entry point takes.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr vad2_e2e_create(
        in Vad2ChainCfg chain,
        in Vad2RuntimeCfg runtime,
        in Vad2E2ECfg e2e,
        IntPtr cb,
        IntPtr userCtx);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vad2_e2e_set_auth_token(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string newToken);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vad2_e2e_restart_session(IntPtr handle);

    /// <summary>
    /// The delegate is converted to a function pointer only for this call and is not rooted by the
    /// runtime, so the caller must hold a reference to it.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vad2_e2e_set_auth_expired_callback(
        IntPtr handle,
        Vad2AuthExpired cb,
        IntPtr userCtx);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vad2_e2e_set_device_id(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceId);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vad2_e2e_prewarm(IntPtr handle, int nSlots);

    /// <summary>
    /// samples is an untyped pointer read according to format, sampleCount, sampleRate and
    /// channels. The buffer it points to must remain pinned or unmanaged for the duration of the
    /// call.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vad2_e2e_feed_audio(
        IntPtr handle,
        Vad2Source source,
        IntPtr samples,
        int sampleCount,
        int sampleRate,
        int channels,
        Vad2Format format);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vad2_e2e_flush(IntPtr handle, int slot);

    /// <summary>
    /// turnId is passed as a raw pointer rather than a marshalled string, so the caller supplies
    /// and owns its memory.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int vad2_e2e_cancel_with_reason(
        IntPtr handle,
        IntPtr turnId,
        Vad2CancelReason reason);

    /// <summary>
    /// Destroy should be the last call on a handle; no other entry point should use the handle
    /// afterwards.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void vad2_e2e_destroy(IntPtr handle);
}
