using System;
using System.Collections.Generic;
using System.Globalization;
using PeldeNor.Calendar;

namespace PeldeNor.QuickEcho;

public static class QuickEchoScheduleSurfaceFormatter
{
    private static readonly CultureInfo Zh = CultureInfo.GetCultureInfo("zh-CN");
    /// <summary>
    /// Fixed offset applied to every displayed time, whatever the user's own zone.
    /// </summary>
    private static readonly TimeSpan ShanghaiOffset = TimeSpan.FromHours(8);

    public static string DetailText(AccountCalendarEventRecord? record)
    {
        if (record is null || ParseIso(record.StartAtIso) is not { } start || ParseIso(record.EndAtIso) is not { } end)
        {
            return "时间待确认";
        }
        // Record details start directly with the time range, unlike payload details, which open
        // with a confirmation line and the title.
        var lines = new List<string> { TimeRangeLine(start, end, record.AllDay) };
        var recurring = CalendarRecurringRuleHelper.LocalizedText(
            record.RruleText,
            record.RecurrenceRule,
            record.RecordKind);
        if (!string.IsNullOrEmpty(recurring))
        {
            lines.Add(recurring);
        }
        return string.Join("\n", lines);
    }

    public static string DetailText(QuickEchoScheduleCalendarPayload? payload)
    {
        if (payload is null || ParseIso(payload.StartAtIso) is not { } start || ParseIso(payload.EndAtIso) is not { } end)
        {
            return "时间待确认";
        }
        var lines = new List<string> { "已加入日程。" };
        var title = payload.Title.Trim();
        if (title.Length > 0)
        {
            lines.Add(title);
        }
        lines.Add(TimeRangeLine(start, end, payload.AllDay));
        var recurring = CalendarRecurringRuleHelper.LocalizedText(payload.RecurrenceRule, null);
        if (!string.IsNullOrEmpty(recurring))
        {
            lines.Add(recurring);
        }
        return string.Join("\n", lines);
    }

    public static string DetailText(QuickEchoScheduleTodoPayload? payload)
    {
        if (payload is null)
        {
            return "待办待确认";
        }
        var lines = new List<string> { "已加入待办。" };
        var title = payload.Title.Trim();
        if (title.Length > 0)
        {
            lines.Add(title);
        }
        var dueText = NormalizedOptional(payload.DueAtIso);
        // A parsable due time wins; a due string that fails to parse falls through to the
        // free-text hint.
        if (dueText is not null && ParseIso(dueText) is { } due)
        {
            lines.Add(Day(due) + " " + Time(due));
        }
        else if (NormalizedOptional(payload.TimeHintText) is { } hint)
        {
            lines.Add(hint);
        }
        return string.Join("\n", lines);
    }

    private static string? NormalizedOptional(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }

    public static string BatchItemTime(AccountCalendarEventRecord? record)
    {
        if (record is null || ParseIso(record.StartAtIso) is not { } start || ParseIso(record.EndAtIso) is not { } end)
        {
            return "";
        }
        return TimeRangeLine(start, end, record.AllDay);
    }

    public static string BatchItemTime(QuickEchoScheduleCalendarPayload? payload)
    {
        if (payload is null || ParseIso(payload.StartAtIso) is not { } start || ParseIso(payload.EndAtIso) is not { } end)
        {
            return "";
        }
        return TimeRangeLine(start, end, payload.AllDay);
    }

    private static string TimeRangeLine(DateTimeOffset startAt, DateTimeOffset endAt, bool allDay)
    {
        if (allDay)
        {
            return AllDayLine(startAt, endAt);
        }
        // Dates are compared at the +08:00 offset: 09:00 to 10:00 on one day gives "<day> 09:00 -
        // 10:00", while a span past midnight repeats the day on both ends.
        return startAt.Date == endAt.Date
            ? $"{Day(startAt)} {Time(startAt)} - {Time(endAt)}"
            : $"{Day(startAt)} {Time(startAt)} - {Day(endAt)} {Time(endAt)}";
    }

    private static string AllDayLine(DateTimeOffset startAt, DateTimeOffset endAt)
    {
        var inclusiveLast = InclusiveLastAllDay(startAt, endAt);
        return startAt.Date == inclusiveLast.Date
            ? Day(startAt) + " 全天"
            : Day(startAt) + " - " + Day(inclusiveLast) + " 全天";
    }

    /// <summary>
    /// A midnight end is taken as exclusive. Starting at 00:00 on the 1st and ending at 00:00 on
    /// the 2nd gives the 1st as the last day, a single-day "全天", while an end at 00:00 on the 3rd
    /// gives a range ending on the 2nd; a non-midnight end keeps its own date.
    /// </summary>
    private static DateTimeOffset InclusiveLastAllDay(DateTimeOffset startAt, DateTimeOffset endAt)
    {
        var endDate = new DateTimeOffset(endAt.Date, endAt.Offset);
        return endAt == endDate ? endDate.AddDays(-1) : endDate;
    }

    /// <summary>
    /// Month, day and full weekday name in zh-CN.
    /// </summary>
    private static string Day(DateTimeOffset dto) => dto.ToString("M月d日 dddd", Zh);

    private static string Time(DateTimeOffset dto) => dto.ToString("HH:mm", Zh);

    /// <summary>
    /// Returns null for blank or unparsable input, so every caller treats both cases the same.
    /// </summary>
    private static DateTimeOffset? ParseIso(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var v) ? v.ToOffset(ShanghaiOffset) : null;
    }
}
