/*
 * Binds the functions of the native echobar library through P/Invoke and declares the structs,
 * callback delegates and enums they exchange. echobar_create returns an opaque handle that each
 * other per-instance call takes as its first argument, until the handle is passed to
 * echobar_destroy. echobar_selftest_hash and echobar_route_vector take no handle. The host struct
 * gives native code a set of managed callbacks plus a user-data pointer.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PeldeNor.Pet;

/// <summary>
/// No explicit values, so Preparing is 0 and is default(PetState).
/// </summary>
public enum PetState
{
    Preparing,
    Recording,
    Thinking,
    Celebrating,
    Idle
}

internal static class EchobarNative
{
    /// <summary>
    /// The name has no extension; the runtime resolves the platform file name when an import is
    /// first called.
    /// </summary>
    private const string DLL = "echobar";

    /// <summary>
    /// host is passed with in, so it goes by reference and is read-only here. Its delegate fields
    /// are marshalled as native function pointers.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr echobar_create(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id, in EchoHost host,
        uint seed, int daySeed, int w, int h);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void echobar_destroy(IntPtr game);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int echobar_category(IntPtr game);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void echobar_tick(IntPtr game, double dtMs);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void echobar_input(IntPtr game, int type, double x, double y);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void echobar_event(IntPtr game,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string busEvent);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr echobar_render(IntPtr game, out int count);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr echobar_serialize(IntPtr game);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong echobar_selftest_hash();

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int echobar_pet_select(IntPtr game,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string petId);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void echobar_pet_set_fun(IntPtr game, int on);

    /// <summary>
    /// mode is nullable, so a null reaches native code as a null pointer.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void echobar_pet_visual_mode(IntPtr game,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? mode,
        double timeoutMs);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void echobar_audio_level(IntPtr game, double level01);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void echobar_route_vector(double x, double y);
}

/// <summary>
/// Pack = 8 places the fields as follows: op at offset 0, four bytes of padding, the six doubles
/// from 8 to 55, alpha at 56, rgb at 60 and text at 64. That makes 88 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct EchoCmd
{
    public int op;
    public double a, b, c, d, e, f;
    public float alpha;
    public uint rgb;

    /// <summary>
    /// text is stored inline as exactly 24 bytes, so reading the struct from native memory yields a
    /// 24-element array.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
    public byte[] text;
}

/// <summary>
/// Has no StructLayout attribute, so C# lays it out sequentially by default. An unset delegate
/// field is passed as a null pointer.
/// </summary>
internal struct EchoHost
{
    public EchoHapticFn? haptic;
    public EchoSoundFn? sound;
    public EchoNowFn? now;
    public EchoStorageGetFn? storage_get;
    public EchoStorageSetFn? storage_set;
    public IntPtr ud;
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void EchoHapticFn(IntPtr ud, int intent);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void EchoSoundFn(IntPtr ud,
    [MarshalAs(UnmanagedType.LPUTF8Str)] string id);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate double EchoNowFn(IntPtr ud);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate IntPtr EchoStorageGetFn(IntPtr ud,
    [MarshalAs(UnmanagedType.LPUTF8Str)] string key);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void EchoStorageSetFn(IntPtr ud,
    [MarshalAs(UnmanagedType.LPUTF8Str)] string key,
    [MarshalAs(UnmanagedType.LPUTF8Str)] string val);

/// <summary>
/// Each number from 0 to 13 is fixed explicitly, independent of member order.
/// </summary>
internal enum EchoOp
{
    Clear = 0, Pixel = 1, Rect = 2, Ring = 3, Gradient = 4,
    Save = 5, Restore = 6, Scale = 7, Translate = 8, Rotate = 9,
    Alpha = 10, Text = 11, Triangle = 12, StrokeRect = 13
}

/// <summary>
/// Values 0 to 4 are fixed explicitly; echobar_input takes its type as a plain int.
/// </summary>
internal enum EchoInput
{
    Down = 0, Move = 1, Up = 2, Cancel = 3, Vector = 4
}
