using System.Globalization;
using System.Text.RegularExpressions;
using PeldeNor.Calendar;

namespace PeldeNor.QuickEcho;

/// <summary>
/// HasExplicitDaypart is true whenever a daypart word was found, even when the hour came from an
/// explicit clock phrase.
/// </summary>
public sealed record QuickEchoClockMention(
    int Hour,
    int Minute,
    bool HasExplicitDaypart);

public static class QuickEchoScheduleClockParser
{
    /// <summary>
    /// MatchedDaypart checks these in this order, so when a text holds several of them the earliest
    /// listed one wins.
    /// </summary>
    private static readonly string[] Dayparts =
    [
        "凌晨", "早上", "早晨", "上午", "中午", "下午", "傍晚", "晚上", "今晚"
    ];

    /// <summary>
    /// Holds single characters only, with 两 as a second form of two; ParseChineseNumber handles 十
    /// separately.
    /// </summary>
    private static readonly Dictionary<char, int> Digits = new()
    {
        ['零'] = 0,
        ['一'] = 1,
        ['二'] = 2,
        ['两'] = 2,
        ['三'] = 3,
        ['四'] = 4,
        ['五'] = 5,
        ['六'] = 6,
        ['七'] = 7,
        ['八'] = 8,
        ['九'] = 9,
    };

    /// <summary>
    /// Group 1 is the hour before 点, group 2 captures 半 for half past, and group 3 is an optional
    /// minute count with an optional 分. Only the first match in the text is used.
    /// </summary>
    private static readonly Regex ClockRegex = new(
        "([零一二三四五六七八九十两0-9]{1,3})点(?:(半)|([零一二三四五六七八九十两0-9]{1,3})分?)?");

    /// <summary>
    /// Returns null for empty, whitespace or unrecognised tokens. Arabic digits are tried first, so
    /// '08' gives 8. Then come the 十 forms: '十' gives 10, '十五' gives 15 and '二十' gives 20.
    /// </summary>
    public static int? ParseChineseNumber(string token)
    {
        var trimmed = token.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric))
        {
            return numeric;
        }

        if (trimmed == "十")
        {
            return 10;
        }

        if (trimmed.StartsWith("十") && Digits.TryGetValue(trimmed[^1], out var eleven))
        {
            return 10 + eleven;
        }

        if (trimmed.EndsWith("十") && Digits.TryGetValue(trimmed[0], out var tens))
        {
            return tens * 10;
        }

        // Handles "X十Y", for example "二十五" gives 25. The clock regex passes tokens of up to
        // three characters.
        if (trimmed.Length == 3 &&
            Digits.TryGetValue(trimmed[0], out var first) &&
            trimmed[1] == '十' &&
            Digits.TryGetValue(trimmed[2], out var second))
        {
            return first * 10 + second;
        }

        // Any other shape, such as '五五', returns null.
        return trimmed.Length == 1 && Digits.TryGetValue(trimmed[0], out var digit)
            ? digit
            : null;
    }

    public static string? MatchedDaypart(string text) =>
        Dayparts.FirstOrDefault(text.Contains);

    public static QuickEchoClockMention? ExplicitClockMention(string text, string? daypart)
    {
        var match = ClockRegex.Match(text);
        if (!match.Success)
        {
            return null;
        }

        var hourNumber = ParseChineseNumber(match.Groups[1].Value);
        if (hourNumber is not { } rawHour)
        {
            return null;
        }

        int minute;
        // For '三点半', group 2 holds 半, so the minute is 30.
        if (match.Groups[2].Success && match.Groups[2].Value.Length > 0)
        {
            minute = 30;
        }
        else if (match.Groups[3].Success)
        {
            // A minute token that does not parse falls back to 0 rather than rejecting the whole
            // mention.
            minute = ParseChineseNumber(match.Groups[3].Value) ?? 0;
        }
        else
        {
            minute = 0;
        }

        var hour = rawHour;
        var normalizedDaypart = daypart ?? "";
        // Afternoon and evening words move hours below 12 into the second half of the day: '下午三点'
        // gives 15:00, while '晚上十二点' stays at 12.
        if ((normalizedDaypart == "下午" ||
             normalizedDaypart == "傍晚" ||
             normalizedDaypart == "晚上" ||
             normalizedDaypart == "今晚") && hour < 12)
        {
            hour += 12;
        }
        else if (normalizedDaypart == "中午" && hour < 11)
        {
            hour += 12;
        }
        else if (normalizedDaypart == "凌晨" && hour == 12)
        {
            hour = 0;
        }

        return new QuickEchoClockMention(hour, minute, daypart is not null);
    }

    public static QuickEchoClockMention? ExtractClockMention(string text)
    {
        var daypart = MatchedDaypart(text);
        var explicitMention = ExplicitClockMention(text, daypart);
        if (explicitMention is not null)
        {
            return explicitMention;
        }

        if (daypart is null)
        {
            return null;
        }

        // A daypart alone gives a default time on the hour, so '明天下午' gives 13:00; text with
        // neither a clock phrase nor a daypart already returned null above.
        var hour = daypart switch
        {
            "凌晨" => 1,
            "上午" or "早上" or "早晨" => 9,
            "中午" => 12,
            "下午" => 13,
            "傍晚" or "晚上" or "今晚" => 18,
            _ => 9
        };

        return new QuickEchoClockMention(hour, 0, true);
    }
}

public static class QuickEchoScheduleMutationBridge
{
    /// <summary>
    /// A blank recurrence rule gives a single event. Otherwise the record is a series master whose
    /// SeriesId reuses the dedupe key. The id, source identity and exception fields are passed as
    /// null.
    /// </summary>
    public static UpsertCalendarEventRecordPayload ToCalendarUpsertPayload(
        QuickEchoScheduleCalendarPayload payload,
        string dedupeKey)
    {
        var recurrenceRule = NormalizedOptional(payload.RecurrenceRule);
        var singleEvent = recurrenceRule is null;
        return new UpsertCalendarEventRecordPayload(
            EventId: null!,
            Title: NormalizedTitle(payload.Title, "未命名日程"),
            DescriptionText: payload.DescriptionText ?? "",
            StartAtIso: payload.StartAtIso,
            EndAtIso: payload.EndAtIso,
            AllDay: payload.AllDay,
            Location: payload.Location ?? "",
            Status: "confirmed",
            SourceTag: "echo_ai",
            SourceIdentity: null!,
            DedupeKey: dedupeKey,
            CalendarSystem: "gregorian",
            RecordKind: singleEvent ? "single" : "series_master",
            SeriesId: singleEvent ? null! : dedupeKey,
            RecurrenceRule: RecurrenceRuleElement(recurrenceRule),
            RruleText: recurrenceRule!,
            ExceptionKind: null!,
            InstanceOriginalStartAtIso: null!,
            Origin: "quick_echo");
    }

    /// <summary>
    /// Content falls back from the payload text to the transcript and then to empty. The time hint
    /// falls back to a formatted due date.
    /// </summary>
    public static UpsertCalendarTodoRecordPayload ToTodoUpsertPayload(
        QuickEchoScheduleTodoPayload payload,
        string transcriptText,
        string dedupeKey)
    {
        return new UpsertCalendarTodoRecordPayload(
            TodoId: null!,
            Title: NormalizedTitle(payload.Title, "未命名待办"),
            ContentText: NormalizedOptional(payload.ContentText) ??
                NormalizedOptional(transcriptText) ?? "",
            TimeHintText: NormalizedOptional(payload.TimeHintText) ??
                TodoTimeHint(payload.DueAtIso),
            Completed: false,
            Status: "active",
            SourceTag: "echo_ai",
            SourceIdentity: null!,
            DedupeKey: dedupeKey,
            LinkedEventId: "",
            CompletedAtMs: null,
            ArchivedAtMs: null,
            Origin: "quick_echo");
    }

    /// <summary>
    /// Returns empty for a blank due date, and 'yyyy-MM-dd HH:mm' when the parser accepts the date.
    /// Otherwise it returns the trimmed input unchanged, so a free-text due value is kept verbatim.
    /// </summary>
    public static string TodoTimeHint(string? dueAtIso)
    {
        var normalized = NormalizedOptional(dueAtIso);
        if (normalized is null)
        {
            return "";
        }

        // A custom zone with a fixed +8 hour offset and no daylight rules is built on each call
        // and handed to the parser.
        var offset = TimeSpan.FromHours(8);
        var timeZone = TimeZoneInfo.CreateCustomTimeZone(
            "p8",
            offset,
            "p8",
            "p8");
        return QuickEchoTemporalFormatter.ParseIsoDate(normalized, timeZone) is { } date
            ? date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : normalized;
    }

    /// <summary>
    /// When the helper yields no rule object, no JSON element is produced. Otherwise the object is
    /// serialized to a JsonElement.
    /// </summary>
    private static System.Text.Json.JsonElement? RecurrenceRuleElement(string? rruleText)
    {
        var payload = CalendarRecurringRuleHelper.RecurrenceRuleObject(rruleText);
        return payload is null
            ? null
            : System.Text.Json.JsonSerializer.SerializeToElement(payload);
    }

    private static string NormalizedTitle(string title, string fallback)
    {
        var trimmed = title.Trim();
        return trimmed.Length == 0 ? fallback : trimmed;
    }

    /// <summary>
    /// Null, empty and whitespace-only values all become null, which lets callers chain ??
    /// fallbacks.
    /// </summary>
    private static string? NormalizedOptional(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}

/// <summary>
/// RecurrenceRule may be blank; ToCalendarUpsertPayload treats that as a one-off event.
/// </summary>
public sealed record QuickEchoScheduleCalendarPayload(
    string Title,
    string StartAtIso,
    string EndAtIso,
    bool AllDay,
    string RecurrenceRule,
    string? Location = null,
    string? DescriptionText = null);

/// <summary>
/// DueAtIso is only read when TimeHintText is blank.
/// </summary>
public sealed record QuickEchoScheduleTodoPayload(
    string Title,
    string? DueAtIso,
    string? ContentText,
    string? TimeHintText);
