using System.Globalization;

namespace PeldeNor.QuickEcho;

/// <summary>Reads and places the schedule flow's instants in a given time zone.</summary>
public static class QuickEchoTemporalFormatter
{
    /// <summary>The ISO instant converted into tz, or null when it does not parse.</summary>
    public static DateTimeOffset? ParseIsoDate(string iso, TimeZoneInfo tz) =>
        DateTimeOffset.TryParse((iso ?? "").Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? TimeZoneInfo.ConvertTime(parsed, tz)
            : null;

    /// <summary>The calendar date that now falls on in tz.</summary>
    public static QuickEchoAbsoluteDateMention AbsoluteDate(DateTimeOffset now, TimeZoneInfo tz)
    {
        var local = TimeZoneInfo.ConvertTime(now, tz);
        return new QuickEchoAbsoluteDateMention(local.Year, local.Month, local.Day);
    }
}
