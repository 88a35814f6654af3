using System.Diagnostics;
using System.Runtime.InteropServices;
using PeldeNor.Util;

namespace PeldeNor.Globe;

/// <summary>
/// Low-level keyboard hook. A lone tap of the chosen trigger key (pressed and released with no
/// other key between) raises OnHotkeyToggle; Alt+Space raises OnAltSpace and is swallowed so the
/// window menu does not open. Install on a thread with a message loop. Handlers run on the thread
/// pool, outside the hook procedure, which Windows times out when it blocks.
/// </summary>
public sealed class GlobeHotkeyHook : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const int VkSpace = 0x20;
    private static readonly int[] AltKeys = { 0x12, 0xA4, 0xA5 };

    private readonly LowLevelKeyboardProc _proc;
    private IntPtr _hook = IntPtr.Zero;
    private IReadOnlySet<int> _triggerKeys = ModifierTriggerOptionStore.SelectedOption.VirtualKeys;
    private readonly HashSet<int> _down = new();
    private bool _tapCandidate;

    public event Action? OnHotkeyToggle;
    public event Action? OnAltSpace;

    public GlobeHotkeyHook()
    {
        _proc = HookProc;
        ModifierTriggerOptionStore.SelectedOptionChanged += OnOptionChanged;
    }

    public void Install()
    {
        if (_hook != IntPtr.Zero) return;
        using var module = Process.GetCurrentProcess().MainModule;
        _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(module?.ModuleName), 0);
        if (_hook == IntPtr.Zero)
            Logger.Error($"globe_hook_install_failed win32={Marshal.GetLastWin32Error()}");
        else
            Logger.Info("globe_hook_installed trigger=" + ModifierTriggerOptionStore.SelectedOption.RawValue);
    }

    private void OnOptionChanged(ModifierTriggerOption option)
    {
        _triggerKeys = option.VirtualKeys;
        _tapCandidate = false;
    }

    /// <summary>What one key transition means, given the keys held before it.</summary>
    internal GlobeHotkeyAction Handle(int vk, bool isDown)
    {
        if (isDown)
        {
            var repeat = !_down.Add(vk);
            if (vk == VkSpace && _down.Overlaps(AltKeys))
            {
                _tapCandidate = false;
                return GlobeHotkeyAction.QuickEcho;
            }
            if (repeat) return GlobeHotkeyAction.None;
            // A tap starts only when the trigger is the sole key down; any other key cancels it.
            _tapCandidate = _triggerKeys.Contains(vk) && _down.Count == 1;
            return _tapCandidate ? GlobeHotkeyAction.HotkeyDown : GlobeHotkeyAction.None;
        }
        _down.Remove(vk);
        if (_tapCandidate && _triggerKeys.Contains(vk))
        {
            _tapCandidate = false;
            return GlobeHotkeyAction.HotkeyToggle;
        }
        return GlobeHotkeyAction.None;
    }

    private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var msg = (int)wParam;
            var vk = Marshal.ReadInt32(lParam);
            // Key-ups on the secure desktop (Win+L, Ctrl+Alt+Del) never reach the hook: on a
            // key-down, keys that Windows reports as up are dropped so they cannot block a tap.
            if (msg is WmKeyDown or WmSysKeyDown) _down.RemoveWhere(k => k != vk && GetAsyncKeyState(k) >= 0);
            var action = msg is WmKeyDown or WmSysKeyDown ? Handle(vk, true)
                : msg is WmKeyUp or WmSysKeyUp ? Handle(vk, false)
                : GlobeHotkeyAction.None;
            switch (action)
            {
                case GlobeHotkeyAction.HotkeyToggle:
                    Raise(OnHotkeyToggle);
                    break;
                case GlobeHotkeyAction.QuickEcho:
                    Raise(OnAltSpace);
                    return 1;
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private static void Raise(Action? handler)
    {
        if (handler == null) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { handler(); }
            catch (Exception ex) { Logger.Error("globe_hook_handler_failed err=" + ex.Message); }
        });
    }

    public void Dispose()
    {
        ModifierTriggerOptionStore.SelectedOptionChanged -= OnOptionChanged;
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
}
