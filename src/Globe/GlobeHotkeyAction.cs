/*
 * Lists the hotkey actions; None is 0 and the default.
 */
namespace PeldeNor.Globe;

internal enum GlobeHotkeyAction
{
    None,
    HotkeyDown,
    HotkeyToggle,
    HotkeyCancel,
    QuickEcho,
}
