/*
 * Holds the standard-font switch, stored as "1" or "0" in a file under local app data and read
 * once on first use; a missing or unreadable file means off. SetStandardFont saves and raises
 * Changed only when the value actually differs.
 */
using System;
using System.IO;

namespace PeldeNor.Util;

public static class StandardFontStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LormeTro", "global.stdfont");

    private static bool _enabled = Load();

    public static bool Enabled => _enabled;

    public static event Action<bool>? Changed;

    public static void SetStandardFont(bool enabled)
    {
        Logger.Info($"std_font_set in={enabled} prev={_enabled}");
        if (enabled == _enabled) return;
        _enabled = enabled;
        Save(enabled);
        // Handlers run on the caller's thread. The font subscribers here each marshal to their own
        // dispatcher.
        Changed?.Invoke(enabled);
    }

    private static bool Load()
    {
        try { return File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() == "1"; }
        catch { return false; }
    }

    private static void Save(bool enabled)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, enabled ? "1" : "0");
        }
        catch (Exception ex) { Logger.Warn("std_font_save_err " + ex.Message); }
    }
}
