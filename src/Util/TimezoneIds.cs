using System;

namespace PeldeNor.Util
{
    /// <summary>
    /// 把本机 TimeZoneInfo 映射成服务端可识别的 IANA 名（Windows id → IANA, 失败原样）。
    /// </summary>
    internal static class TimezoneIds
    {
        public static string IanaId(TimeZoneInfo tz)
        {
            // Returns the IANA id when the Windows id has a mapping, for example "China Standard
            // Time" becomes "Asia/Shanghai". Otherwise it returns the id unchanged, which may
            // already be IANA on non-Windows hosts.
            return TimeZoneInfo.TryConvertWindowsIdToIanaId(tz.Id, out var iana)
                ? iana
                : tz.Id;
        }
    }
}
