/*
 * Holds the app-wide theme as "dark" or "light", stored as text in a file under local app data and
 * read once when the class is first used. Any stored value other than "light", or a read failure,
 * becomes "dark". SetTheme normalizes its input, then saves and raises Changed only on an actual
 * change.
 */
using System;
using System.IO;

namespace PeldeNor.Util;

/// <summary>
/// 全局主题真相（镜像 Mac GlobalThemeStore.swift.）：
/// 控制窗内已用 Design-v2 tokens；此处让原生壳（WebView 容器 + 标题栏）也跟随，消除暖灰露底。
/// </summary>
public static class GlobalThemeStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LormeTro", "global.theme");

    private static string _theme = Load();

    /// <summary>当前主题："dark" 或 "light"。</summary>
    public static string Current => _theme;

    public static event Action<string>? Changed;

    public static void SetTheme(string theme)
    {
        // Anything not exactly "light" becomes "dark", including null; e.g. "Light" resolves to
        // dark because the comparison is case-sensitive.
        var resolved = theme == "light" ? "light" : "dark";
        Logger.Info($"global_theme_set in={theme} resolved={resolved} prev={_theme}");
        if (resolved == _theme) return; // 短路：避免 WebView 回声循环
        _theme = resolved;
        Save(resolved);
        Changed?.Invoke(resolved);
    }

    private static string Load()
    {
        try
        {
            return File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() == "light" ? "light" : "dark";
        }
        catch { return "dark"; }
    }

    private static void Save(string theme)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // A failed save is only logged; the in-memory theme and the Changed event still take
            // effect.
            File.WriteAllText(FilePath, theme);
        }
        catch (Exception ex) { Logger.Warn("global_theme_save_err " + ex.Message); }
    }
}
