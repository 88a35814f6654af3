/*
 * Declares interop types shared with the native vad2 engine. These are enums with fixed numeric
 * values, a cdecl cloud-upload callback that receives UTF-8 strings, and a struct that gathers the
 * callback delegates.
 */
using System;
using System.Runtime.InteropServices;

namespace PeldeNor.Dictation;

public enum Vad2Format
{
    /// <summary>
    /// Values of Vad2Format are passed by value to vad2_e2e_feed_audio, so these numbers are
    /// exactly what the native side receives.
    /// </summary>
    Int16 = 0,
    Float32 = 1,
    Int24 = 2,
}

public enum Vad2CancelReason
{
    /// <summary>
    /// Values of Vad2CancelReason are passed by value to vad2_e2e_cancel_with_reason, so the
    /// explicit numbers cross the boundary as they stand.
    /// </summary>
    UserDismiss = 0,
    UserForceLocal = 1,
    UserGiveUp = 2,
    InternalTimeout = 3,
}

public enum Vad2ErrorCode
{
    Ok = 0,
    AuthExpired = 1,
    DispatchFail = 2,
    AsrTimeout = 3,
    AsrFailAllCandidates = 4,
    LlmFail = 5,
    QeFail = 6,
    InvalidCfg = 7,
    InvalidArg = 8,
    Network = 10,
    RateLimited = 11,
    PolicyViolation = 12,
    PermissionDenied = 13,
    Internal = 99,
}

public enum Vad2EchobarType
{
    Info = 0,
    Command = 1,
    Warning = 2,
}

/// <summary>
/// Cdecl must match how the native side calls this function. The three UTF-8 char pointers are
/// converted into managed strings before the delegate runs, and ctx returns the caller's opaque
/// context pointer unchanged.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void Vad2OnCloudUpload(
    [MarshalAs(UnmanagedType.LPUTF8Str)] string jsonBlob,
    [MarshalAs(UnmanagedType.LPUTF8Str)] string uploadUrl,
    [MarshalAs(UnmanagedType.LPUTF8Str)] string turnId,
    IntPtr ctx);

/// <summary>
/// Structs are laid out sequentially by default, so the field order here is the order the native
/// side sees. Each delegate field is marshalled as a function pointer, and the delegates must stay
/// referenced for as long as native code may call them.
/// </summary>
public struct Vad2Callbacks
{
    public Vad2OnPartialText on_partial_text;
    public Vad2OnStateChange on_state_change;
    public Vad2OnScreenInsert on_screen_insert;
    public Vad2OnEchobarShow on_echobar_show;
    public Vad2OnLocalPersist on_local_persist;
    public Vad2OnCloudUpload on_cloud_upload;
    public Vad2OnError on_error;
    public Vad2OnLog on_log;
    public Vad2OnDispatchEvent on_dispatch_event;
    public Vad2OnLivenessLost on_liveness_lost;
    public Vad2OnTextHeld on_text_held;
    public Vad2OnTextHeldFailed on_text_held_failed;
}
