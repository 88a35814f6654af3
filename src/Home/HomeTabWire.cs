using System;

namespace PeldeNor.Home
{
    /// <summary>
    /// Home Tab 与诊断协议稳定名称的转换。
    ///
    /// macOS 原生把 <see cref="HomeTab"/> 以 RawValue(String) 记入日志；Swift 的 rawValue 与 Windows
    /// 的 <see cref="Enum.ToString"/> 目前恰好一致（小写后）。
    ///
    /// 为避免将来某一端重命名枚举成员后协议名静默漂移，不直接 ToString()，而是显式
    /// 走这张表。必须与 mac Tab 命名空间（calendar|notes|pet|terminal|settings|account）一致。
    /// </summary>
    public static class HomeTabWire
    {
        /// <summary>Tab 的诊断协议稳定名（calendar/notes/pet/terminal/settings/account）。</summary>
        public static string LogName(HomeTab t) => t switch
        {
            HomeTab.Calendar => "calendar",
            HomeTab.Notes => "notes",
            HomeTab.Pet => "pet",
            HomeTab.Terminal => "terminal",
            HomeTab.Settings => "settings",
            HomeTab.Account => "account",
            _ => "unknown"
        };

        /// <summary>反向解析；未知名返回 null（不抛异常，避免诊断层影响启动路径）。</summary>
        public static HomeTab? FromLogName(string? logName) => logName switch
        {
            "calendar" => HomeTab.Calendar,
            "notes" => HomeTab.Notes,
            "pet" => HomeTab.Pet,
            "terminal" => HomeTab.Terminal,
            "settings" => HomeTab.Settings,
            "account" => HomeTab.Account,
            _ => null
        };
    }
}
