using System;
using System.Collections.Generic;

namespace PeldeNor.Globe;

/// <summary>
/// User can pick which ctrl side to treat as the Globe key on Windows. Stored raw
/// in IsolatedStorage under <c>globe.modifierTriggerOption</c>.
/// </summary>
public sealed record ModifierTriggerOption(
    string RawValue,
    string DisplayName,
    string ShortDisplayName,
    IReadOnlySet<int> VirtualKeys) {

    /// <summary>Virtual-key scope = Control side(s).</summary>
    public static readonly ModifierTriggerOption ControlEither = new(
        "control_either",
        "Control (左或右)",
        "Ctrl",
        new HashSet<int> { 0x11, 0xA2, 0xA3 } // VK CONTROL / LCONTROL / RCONTROL
    );

    /// <summary>
    /// Only the left-side Control key code is matched, so the generic Control code never fires this
    /// option.
    /// </summary>
    public static readonly ModifierTriggerOption ControlLeft = new(
        "control_left",
        "左 Control",
        "左 Ctrl",
        new HashSet<int> { 0xA2 } // VK LCONTROL
    );

    public static readonly ModifierTriggerOption ControlRight = new(
        "control_right",
        "右 Control",
        "右 Ctrl",
        new HashSet<int> { 0xA3 } // VK RCONTROL
    );

    /// <summary>Alt-side triggers; not offered in <see cref="All"/>.</summary>
    public static readonly ModifierTriggerOption AltEither = new(
        "alt_either",
        "Alt (左或右)",
        "Alt",
        new HashSet<int> { 0x12, 0xA4, 0xA5 } // VK MENU / LMENU / RMENU
    );

    public static readonly ModifierTriggerOption AltLeft = new(
        "alt_left",
        "左 Alt",
        "左 Alt",
        new HashSet<int> { 0xA4 }
    );

    public static readonly ModifierTriggerOption AltRight = new(
        "alt_right",
        "右 Alt",
        "右 Alt",
        new HashSet<int> { 0xA5 }
    );

    /// <summary>
    /// Only the Control options are listed, so FromRawValue can never return an Alt option and a
    /// stored Alt value falls back to Default.
    /// </summary>
    public static readonly IReadOnlyList<ModifierTriggerOption> All = new[]
    {
        ControlEither,
        ControlLeft,
        ControlRight,
    };

    public static ModifierTriggerOption Default => ControlEither;

    public static ModifierTriggerOption FromRawValue(string? rawValue)
    {
        // Null, blank and whitespace-padded values are normalised first; an empty result matches
        // nothing and yields Default.
        var raw = (rawValue ?? string.Empty).Trim();
        foreach (var option in All)
        {
            // Matching ignores case, so a stored "CONTROL_LEFT" still resolves to ControlLeft.
            if (string.Equals(option.RawValue, raw, StringComparison.OrdinalIgnoreCase))
            {
                return option;
            }
        }
        // Any unknown or unlisted value quietly becomes ControlEither rather than failing.
        return Default;
    }
}
