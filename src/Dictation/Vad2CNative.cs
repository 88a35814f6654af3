/*
 * Declares the managed side of a native component's interface: a state enum and a source enum, a
 * fixed-layout runtime settings struct, and the Cdecl callback signatures native code can call.
 * Every callback ends with an opaque IntPtr context, and most also carry a turnId string. Nothing
 * here calls native code; these types only fix the shapes both sides must agree on.
 */
using System.Runtime.InteropServices;

namespace PeldeNor.Dictation;

/// <summary>
/// Only Idle has an explicit value, so the rest number on from it: Listening is 1 and Pending, the
/// last member, is 8. Inserting a member mid-list would change every later value.
/// </summary>
public enum Vad2State
{
    Idle = 0,
    Listening,
    VadDetected,
    AsrStreaming,
    LlmRewriting,
    Done,
    Cancelled,
    Error,
    Pending,
}

/// <summary>
/// Both values are set explicitly, so reordering the members cannot change their numbers.
/// </summary>
public enum Vad2Source
{
    Cloud = 0,
    Local = 1,
}

/// <summary>
/// Sequential with Pack = 4, and every field is a 4-byte float or int, so there is no padding: the
/// 29 fields take 116 bytes in declaration order. The native struct must match field for field, and
/// adding, removing, retyping or reordering a field shifts every later offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct Vad2RuntimeCfg
{
    public float snr_norm_ref;
    public float dbfs_norm_ref;
    public float ndf_base;
    public float ndf_range;
    public float ndf_alpha;
    public float kr_pivot;
    public float kr_slope;
    public float kr_floor;
    public float atempo_aggressiveness;
    public float atempo_alpha;
    public float silthr_margin_db;
    public float silthr_alpha;
    public float denoise_strength;
    public int v3_2_0_ext_set;
    public int future_k;
    public int future_strategy;
    public float future_decay;
    public float future_blend_w;
    public float future_margin_db;
    public int past_window_n;
    public float past_decay;
    public int start_protect_n;
    public float start_kr_min;
    public float start_at_max;
    public int start_silthr_skip;
    public int start_gate_skip;
    public int end_protect;
    public float end_kr_min;
    public float end_at_max;
}

/// <summary>
/// Cdecl sets the calling convention of the function pointer made from this delegate. Each
/// LPUTF8Str argument is decoded from a native UTF-8 pointer into a new managed string on every
/// call. A delegate instance handed to native code must stay referenced on the managed side for as
/// long as native code may call it, or the garbage collector can reclaim it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void Vad2OnStateChange(Vad2State state,
                                       [MarshalAs(UnmanagedType.LPUTF8Str)] string turnId,
                                       IntPtr ctx);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void Vad2OnDispatchEvent([MarshalAs(UnmanagedType.LPUTF8Str)] string eventJson,
                                         [MarshalAs(UnmanagedType.LPUTF8Str)] string turnId,
                                         IntPtr ctx);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void Vad2OnLog(int level,
                               [MarshalAs(UnmanagedType.LPUTF8Str)] string tag,
                               [MarshalAs(UnmanagedType.LPUTF8Str)] string msg,
                               [MarshalAs(UnmanagedType.LPUTF8Str)] string turnId,
                               IntPtr ctx);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void Vad2OnScreenInsert([MarshalAs(UnmanagedType.LPUTF8Str)] string text,
                                        [MarshalAs(UnmanagedType.LPUTF8Str)] string turnId,
                                        IntPtr ctx);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void Vad2OnEchobarShow([MarshalAs(UnmanagedType.LPUTF8Str)] string text,
                                       Vad2EchobarType type,
                                       [MarshalAs(UnmanagedType.LPUTF8Str)] string turnId,
                                       IntPtr ctx);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void Vad2OnPartialText([MarshalAs(UnmanagedType.LPUTF8Str)] string text,
                                       [MarshalAs(UnmanagedType.LPUTF8Str)] string turnId,
                                       IntPtr ctx);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void Vad2OnTextHeld([MarshalAs(UnmanagedType.LPUTF8Str)] string text,
                                    [MarshalAs(UnmanagedType.LPUTF8Str)] string turnId,
                                    IntPtr ctx);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void Vad2OnTextHeldFailed([MarshalAs(UnmanagedType.LPUTF8Str)] string reason,
                                          [MarshalAs(UnmanagedType.LPUTF8Str)] string turnId,
                                          IntPtr ctx);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void Vad2OnError(int code,
                                 [MarshalAs(UnmanagedType.LPUTF8Str)] string msg,
                                 [MarshalAs(UnmanagedType.LPUTF8Str)] string turnId,
                                 IntPtr ctx);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void Vad2OnLocalPersist([MarshalAs(UnmanagedType.LPUTF8Str)] string jsonBlob,
                                        [MarshalAs(UnmanagedType.LPUTF8Str)] string turnId,
                                        IntPtr ctx);

/// <summary>
/// Unlike the other callbacks, this one has no turnId parameter.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void Vad2OnLivenessLost([MarshalAs(UnmanagedType.LPUTF8Str)] string reason,
                                        IntPtr ctx);
