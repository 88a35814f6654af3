/*
 * Converts recurrence rules between iCalendar-style text such as
 * "FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE", JSON rule objects and Chinese labels, and expands a rule
 * into concrete occurrences. Text and JSON inputs both pass through Parse, which merges the two
 * into one RuleParts. Every writer (RuleText, RecurrenceRuleObject, LocalizedText) then works from
 * that RuleParts, so they share one notion of frequency, interval and weekday codes.
 * GetWeeklyPattern reads weekdays out of free Chinese text, which CanonicalWeeklyRule turns into a
 * rule and NextAnchorDate turns into the next matching date.
 */
namespace PeldeNor.Calendar;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using PeldeNor.QuickEcho;

public static class CalendarRecurringRuleHelper
{
    /// <summary>
    /// Parsed rule fields. Frequency comes out upper-case from both parsers, Interval is at least
    /// 1, and ByDay holds upper-case two-letter codes in Monday-first order.
    /// </summary>
    public sealed record RuleParts(
        string Frequency,
        int Interval,
        IReadOnlyList<string> ByDay)
    {
        /// <summary>
        /// Compares ByDay by its elements rather than by list reference, so two separately parsed
        /// rules with the same days are equal.
        /// </summary>
        public bool Equals(RuleParts? other)
        {
            return other is not null &&
                Frequency == other.Frequency &&
                Interval == other.Interval &&
                ByDay.SequenceEqual(other.ByDay);
        }

        /// <summary>
        /// Hashes only the ByDay count, so rules equal under Equals, which have identical
        /// sequences, always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(Frequency, Interval, ByDay.Count);
        }
    }

    /// <summary>
    /// WeekdayNumbers uses Monday = 1 through Sunday = 7, and ByDay holds the matching codes at the
    /// same positions.
    /// </summary>
    public sealed record WeeklyPattern(
        IReadOnlyList<int> WeekdayNumbers,
        IReadOnlyList<string> ByDay);

    /// <summary>
    /// Fixes the output order of weekday codes, so ["FR","MO"] is written as MO,FR.
    /// </summary>
    private static readonly string[] ByDayOrder = ["MO", "TU", "WE", "TH", "FR", "SA", "SU"];
    private static readonly string[] ValidFrequencies = ["DAILY", "WEEKLY", "MONTHLY", "YEARLY"];

    public static RuleParts? Parse(string? rruleText)
    {
        return Parse(rruleText, null);
    }

    /// <summary>
    /// Either source may be absent. When both are absent, or neither names a frequency, the result
    /// is null.
    /// </summary>
    public static RuleParts? Parse(string? rruleText, JsonElement? recurrenceRule)
    {
        // Upper-casing here lets ParseRuleText match keys and values without caring about case.
        var normalized = SafeTrim(rruleText ?? string.Empty).ToUpperInvariant();
        var textParts = normalized.Length > 0 ? ParseRuleText(normalized) : null;
        var objectParts = ParseRecurrenceRuleObject(recurrenceRule);
        // Merging is left to ResolvedParts, which lets a weekly JSON object override the text.
        return ResolvedParts(textParts, objectParts);
    }

    public static string? CanonicalRuleText(string? rruleText)
    {
        return CanonicalRuleText(rruleText, null);
    }

    /// <summary>
    /// Returns null when nothing parses, and also when the merged frequency is not one of the four
    /// that RuleText accepts.
    /// </summary>
    public static string? CanonicalRuleText(string? rruleText, JsonElement? recurrenceRule)
    {
        var parts = Parse(rruleText, recurrenceRule);
        return parts is null ? null : RuleText(parts);
    }

    public static string? RuleText(RuleParts parts)
    {
        var frequency = parts.Frequency.ToUpperInvariant();
        // Any other frequency, for example "HOURLY", yields null rather than a rule string.
        if (!ValidFrequencies.Contains(frequency))
            return null;

        // An interval of 1 is left implicit, so FREQ=DAILY and FREQ=DAILY;INTERVAL=1 both come out
        // as FREQ=DAILY.
        var interval = parts.Interval > 1
            ? $";INTERVAL={Math.Max(1, parts.Interval)}"
            : string.Empty;

        var byDay = string.Empty;
        // BYDAY is written only for weekly rules. Weekday codes on other frequencies are dropped.
        if (frequency == "WEEKLY")
        {
            var codes = NormalizedByDayCodes(parts.ByDay);
            byDay = codes.Count == 0
                ? string.Empty
                : ";BYDAY=" + string.Join(",", codes);
        }

        return $"FREQ={frequency}{interval}{byDay}";
    }

    /// <summary>
    /// Builds the JSON-shaped form with a lower-case freq and a numeric interval. Unlike RuleText,
    /// it does not check the frequency against the known list and refuses only an empty one.
    /// </summary>
    public static IReadOnlyDictionary<string, object>? RecurrenceRuleObject(RuleParts parts)
    {
        var frequency = parts.Frequency.ToLowerInvariant();
        if (frequency.Length == 0)
            return null;

        // The interval is stored as a double, and NumberValue reads it back as one, so this shape
        // round-trips through ParseRecurrenceRuleObject.
        var payload = new Dictionary<string, object>
        {
            ["freq"] = frequency,
            ["interval"] = (double)Math.Max(1, parts.Interval),
        };

        if (string.Equals(parts.Frequency, "weekly", StringComparison.OrdinalIgnoreCase))
        {
            var codes = NormalizedByDayCodes(parts.ByDay);
            if (codes.Count > 0)
                payload["byDay"] = codes.Cast<object>().ToList();
        }

        return payload;
    }

    public static IReadOnlyDictionary<string, object>? RecurrenceRuleObject(string? ruleText)
    {
        var parts = Parse(ruleText);
        return parts is null ? null : RecurrenceRuleObject(parts);
    }

    /// <summary>
    /// Builds a rule for a newly chosen frequency and interval, carrying weekdays over from the
    /// existing rule only when the new frequency is weekly. With an existing rule of
    /// FREQ=WEEKLY;BYDAY=TU,TH and inputs ("weekly", 3), the result is
    /// FREQ=WEEKLY;INTERVAL=3;BYDAY=TU,TH. With ("daily", 3), it is FREQ=DAILY;INTERVAL=3.
    /// </summary>
    public static string? ResolvedRuleText(
        string? existingRuleText,
        JsonElement? existingRecurrenceRule,
        string frequency,
        int interval)
    {
        // A blank or whitespace-only frequency gives null instead of a rule.
        var normalizedFrequency = NilIfBlank(
            SafeTrim(frequency ?? string.Empty).ToUpperInvariant());

        if (normalizedFrequency is null)
            return null;

        var parsed = Parse(existingRuleText, existingRecurrenceRule);

        IReadOnlyList<string> byDay = normalizedFrequency == "WEEKLY"
            ? parsed?.ByDay ?? Array.Empty<string>()
            : Array.Empty<string>();

        return RuleText(new RuleParts(
            normalizedFrequency,
            Math.Max(1, interval),
            byDay));
    }

    /// <summary>
    /// Falls back to 1 when nothing parses.
    /// </summary>
    public static int Interval(string? rruleText, JsonElement? recurrenceRule = null)
    {
        return Math.Max(1, Parse(rruleText, recurrenceRule)?.Interval ?? 1);
    }

    public static string? LocalizedText(
        string? rruleText,
        JsonElement? recurrenceRule,
        string? recordKind = null)
    {
        // Canonicalizing first lets a rule given only as a JSON object still be labelled, because
        // the other overload parses text alone.
        return LocalizedText(
            CanonicalRuleText(rruleText, recurrenceRule),
            recordKind);
    }

    public static string? LocalizedText(string? rruleText, string? recordKind = null)
    {
        // The exception kind is labelled before any parsing, so its rule text is ignored.
        if (recordKind == "series_exception")
            return "单次例外";

        var parts = Parse(rruleText);
        if (parts is null)
            return null;

        // Weekly rules with days list them. An interval of 1 gives "每" followed by the days, and a
        // larger interval puts the days in full-width brackets after the week count. Unknown
        // frequencies give null.
        return parts.Frequency switch
        {
            "DAILY" => parts.Interval == 1 ? "每天" : $"每{parts.Interval}天",
            "WEEKLY" when parts.ByDay.Count == 0 => parts.Interval == 1
                ? "每周"
                : $"每{parts.Interval}周",
            "WEEKLY" => parts.Interval == 1
                ? "每" + LocalizedWeekdayList(parts.ByDay)
                : $"每{parts.Interval}周（{LocalizedWeekdayList(parts.ByDay)}）",
            "MONTHLY" => parts.Interval == 1 ? "每月" : $"每{parts.Interval}月",
            "YEARLY" => parts.Interval == 1 ? "每年" : $"每{parts.Interval}年",
            _ => null,
        };
    }

    /// <summary>
    /// Reads a weekly weekday pattern from free Chinese text, for example "每周一、三" gives numbers
    /// [1,3] and codes [MO,WE]. Returns null when the text names another frequency, has no weekday,
    /// or gives a weekday range.
    /// </summary>
    public static WeeklyPattern? GetWeeklyPattern(string rawText)
    {
        // These checks run on the raw text, before NormalizedWeeklyRawText rewrites "天" to "日".
        if (rawText.Contains("每天") || rawText.Contains("每日") || rawText.Contains("每月") || rawText.Contains("每年"))
        {
            return null;
        }

        // Folds the synonyms for week into "周" and "天" into "日", so the later patterns need only
        // handle one spelling of each.
        var normalized = NormalizedWeeklyRawText(rawText);
        if (!normalized.Contains('每'))
            return null;

        var hasExplicitWeeklyWord = normalized.Contains("每周") ||
            normalized.Contains("每星期") ||
            normalized.Contains("每礼拜");

        var hasWeekday = System.Text.RegularExpressions.Regex.IsMatch(
            normalized,
            "每(?:周|星期|礼拜)?[一二三四五六日天]");

        if (!(hasExplicitWeeklyWord || hasWeekday))
        {
            return null;
        }

        // Ranges such as "每周一到五" are rejected outright instead of being read as just their
        // endpoints.
        if (System.Text.RegularExpressions.Regex.IsMatch(
                normalized,
                "每(?:周|星期|礼拜)?.*[一二三四五六日天][到至-](?:周)?[一二三四五六日天]"))
        {
            return null;
        }

        var weekEveryIndex = normalized.IndexOf('每');
        if (weekEveryIndex < 0)
            return null;

        // Only text from the first "每" onward is scanned. A weekday counts when it follows "每",
        // "每周", "周" or a list separator, and the result is de-duplicated and sorted Monday first.
        var weekdayNumbers = NormalizedWeekdayNumbers(
            System.Text.RegularExpressions.Regex.Matches(
                normalized.Substring(weekEveryIndex),
                "(?:每(?:周)?|[、,，和及与]|周)(?:周)?([一二三四五六日天])"
            )
            .Select(m => WeekdayNumber(m.Groups[1].Value))
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .ToList()
        );

        if (weekdayNumbers.Count == 0)
            return null;

        return new WeeklyPattern(
            WeekdayNumbers: weekdayNumbers,
            ByDay: weekdayNumbers.Select(WeekdayCode).ToList());
    }

    public static string? CanonicalWeeklyRule(string? existingRuleText, string rawText)
    {
        var weeklyPattern = GetWeeklyPattern(rawText);
        // When the text holds no weekly pattern, the existing rule is returned exactly as given,
        // not in canonical form.
        if (weeklyPattern is null)
            return existingRuleText;

        var parsed = Parse(existingRuleText);
        // Only the interval is kept from the existing rule. The frequency becomes WEEKLY and the
        // days come from the text.
        var interval = Math.Max(1, parsed?.Interval ?? 1);

        return RuleText(new RuleParts(
            "WEEKLY",
            interval,
            weeklyPattern.ByDay));
    }

    /// <summary>
    /// Finds the earliest date, today or later in the given time zone, that falls on one of the
    /// pattern's weekdays. If today is Thursday and the pattern is [1,3], this week's Monday and
    /// Wednesday have passed, so each moves forward 7 days and the result is next Monday. If today
    /// itself matches, today is returned.
    /// </summary>
    public static QuickEchoAbsoluteDateMention NextAnchorDate(
        WeeklyPattern weeklyPattern,
        DateTimeOffset now,
        TimeZoneInfo timeZone)
    {
        // Converting first makes "today" the calendar day in the target zone, not the zone of the
        // incoming offset.
        var current = TimeZoneInfo.ConvertTime(now, timeZone).DateTime;
        var startOfToday = current.Date;

        // Monday = 1, .., Sunday = 7
        int weekday = ((int)startOfToday.DayOfWeek + 1 + 5) % 7 + 1;
        var startOfWeek = startOfToday.AddDays(-(weekday - 1));

        // An empty pattern falls back to today through DefaultIfEmpty.
        var candidate = weeklyPattern.WeekdayNumbers
            .Select(wd => startOfWeek.AddDays(wd - 1))
            .Select(x => x >= startOfToday ? x : x.AddDays(7))
            .DefaultIfEmpty(startOfToday)
            .Min();

        return new QuickEchoAbsoluteDateMention(
            candidate.Year,
            candidate.Month,
            candidate.Day);
    }

    /// <summary>
    /// Lists the (start, end) pairs that overlap the window, each lasting as long as the master
    /// event. When the rule cannot be used or nothing falls in the window, the result is just the
    /// master occurrence, even if it lies outside the window.
    /// </summary>
    public static IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End)> ExpandOccurrences(
        string? rruleText,
        JsonElement? recurrenceRule,
        DateTimeOffset masterStart,
        DateTimeOffset masterEnd,
        DateTimeOffset windowStart,
        DateTimeOffset windowEnd)
    {
        var single = new[] { (masterStart, masterEnd) };

        if (Parse(rruleText, recurrenceRule) is not { } parts)
            return single;

        var interval = Math.Max(1, parts.Interval);

        // Each step is computed from masterStart and not from the previous occurrence. A monthly
        // rule starting on 31 January therefore gives 28 or 29 February and then 31 March, instead
        // of drifting to the 28th.
        Func<int, DateTimeOffset>? step = parts.Frequency.ToUpperInvariant() switch
        {
            "DAILY" => k => masterStart.AddDays((double)interval * k),
            "WEEKLY" => k => masterStart.AddDays(7.0 * interval * k),
            "MONTHLY" => k => masterStart.AddMonths(interval * k),
            "YEARLY" => k => masterStart.AddYears(interval * k),
            _ => null,
        };

        if (step is null)
            return single;

        var duration = masterEnd - masterStart;

        // Weekly + BYDAY: enumerate week by week from the week containing masterStart.
        if ((parts.Frequency.ToUpperInvariant() == "WEEKLY") && parts.ByDay.Count > 0)
        {
            // Unrecognised codes are dropped. If none are left, the general stepping loop below
            // handles the rule instead.
            var weekdaySet = parts.ByDay
                .Select(ByDayToDayOfWeek)
                .Where(x => x.HasValue)
                .Select(x => x!.Value)
                .ToHashSet();

            if (weekdaySet.Count > 0)
            {
                var time = masterStart.TimeOfDay;
                var offset = masterStart.Offset;
                // Moves back to the Monday of the master's week, because (DayOfWeek + 6) % 7
                // counts days since Monday, giving 0 for Monday and 6 for Sunday.
                var masterMonday = masterStart.Date.AddDays(
                    -(((int)masterStart.Date.DayOfWeek + 6) % 7));
                var results = new List<(DateTimeOffset, DateTimeOffset)>();
                // Both the week count and the result count stop at 800, which bounds the work for
                // a far-off window.
                for (var weekIndex = 0; weekIndex < 800 && results.Count < 800; weekIndex++)
                {
                    var weekMonday = masterMonday.AddDays(7 * interval * weekIndex);
                    // Weeks are visited in increasing order, so once a Monday passes the day after
                    // the window ends, no later week can overlap.
                    if (weekMonday > windowEnd.Date.AddDays(1)) break;
                    for (int c = 0; c < 7; c++)
                    {
                        var date = weekMonday.AddDays(c);
                        if (!weekdaySet.Contains(date.DayOfWeek)) continue;
                        var occStart = new DateTimeOffset(
                            date.Year,
                            date.Month,
                            date.Day,
                            time.Hours,
                            time.Minutes,
                            time.Seconds,
                            offset);
                        // Skips weekdays earlier than the master in its first week. For a master
                        // on Wednesday with BYDAY=MO,WE,FR, the first week yields Wednesday and
                        // Friday only.
                        if (occStart < masterStart) continue;
                        if (occStart >= windowEnd) continue;
                        // Keeps occurrences that start before the window but are still running
                        // when it opens.
                        if (occStart + duration <= windowStart) continue;
                        results.Add((occStart, occStart + duration));
                    }
                }
                if (results.Count == 0)
                {
                    results.Add((masterStart, masterEnd));
                }
                return results;
            }
        }

        var list = new List<(DateTimeOffset, DateTimeOffset)>();
        var current = masterStart;
        var index = 0;
        // Caps the number of results at 800, the same limit as the weekly-days path.
        while (current < windowEnd && list.Count < 800)
        {
            if (current >= windowStart)
                list.Add((current, current + duration));

            var next = step(++index);
            // Stops if a step does not move time forward.
            if (next <= current) break;
            current = next;
        }

        if (list.Count == 0)
            list.Add((masterStart, masterEnd));

        return list;
    }

    private static DayOfWeek? ByDayToDayOfWeek(string code)
    {
        return (code.Trim().ToUpperInvariant()) switch
        {
            "MO" => DayOfWeek.Monday,
            "TU" => DayOfWeek.Tuesday,
            "WE" => DayOfWeek.Wednesday,
            "TH" => DayOfWeek.Thursday,
            "FR" => DayOfWeek.Friday,
            "SA" => DayOfWeek.Saturday,
            "SU" => DayOfWeek.Sunday,
            _ => null,
        };
    }

    /// <summary>
    /// Reads semicolon-separated KEY=VALUE pairs. Pairs without '=' and unknown keys are skipped,
    /// and a later repeat of a key overrides an earlier one.
    /// </summary>
    private static RuleParts? ParseRuleText(string normalized)
    {
        string? frequency = null;
        var interval = 1;
        var byDay = new List<string>();

        foreach (var part in normalized.Split(';'))
        {
            var components = part.Split('=', 2);
            if (components.Length != 2)
                continue;

            switch (components[0])
            {
                case "FREQ":
                    frequency = components[1];
                    break;
                case "INTERVAL":
                    // A non-numeric interval becomes 1, and a zero or negative one is raised to 1
                    // when the parts are built.
                    interval = int.TryParse(components[1], out var i)
                        ? i
                        : 1;
                    break;
                case "BYDAY":
                    byDay = NormalizedByDayCodes(
                        components[1].Split(',').ToList());
                    break;
            }
        }

        // FREQ is required. A rule with only INTERVAL or BYDAY gives null.
        if (frequency is null)
            return null;

        return new RuleParts(
            frequency,
            Math.Max(1, interval),
            byDay);
    }

    private static RuleParts? ParseRecurrenceRuleObject(JsonElement? recurrenceRule)
    {
        // Anything other than a JSON object, including a missing value, gives null.
        if (recurrenceRule is not { ValueKind: JsonValueKind.Object } obj)
            return null;

        // Accepts either "freq" or "frequency". A numeric value is read as its number text.
        var frequency = (
            StringValue(obj, "freq") ??
            StringValue(obj, "frequency"))?.ToUpperInvariant();

        if (string.IsNullOrEmpty(frequency))
            return null;

        // A fractional interval such as 2.7 is truncated to 2 by the cast.
        var interval = (int?)NumberValue(obj, "interval") ?? 1;
        // Tries "byDay" first, then "byday". Each may be an array of strings or one
        // comma-separated string.
        var byDay = NormalizedByDayCodes(
            ArrayValue(obj, "byDay") ??
            ArrayValue(obj, "byday") ??
            new List<string>());

        return new RuleParts(frequency, Math.Max(1, interval), byDay);
    }

    /// <summary>
    /// A weekly JSON object wins over the text. It supplies the days unless its list is empty, and
    /// the interval unless it is 1, with the text filling either gap. For any other case the text
    /// parts are preferred, and the object is used only when there is no text.
    /// </summary>
    private static RuleParts? ResolvedParts(
        RuleParts? textParts,
        RuleParts? objectParts)
    {
        if (
            objectParts is not null &&
            objectParts.Frequency == "WEEKLY")
        {
            var byDay = objectParts.ByDay.Count > 0
                ? objectParts.ByDay
                : textParts?.ByDay ?? Array.Empty<string>();

            var interval = objectParts.Interval > 1
                ? objectParts.Interval
                : Math.Max(1, textParts?.Interval ?? 1);

            return new RuleParts("WEEKLY", interval, byDay);
        }

        return textParts ?? objectParts;
    }

    /// <summary>
    /// Upper-cases, removes duplicates and unknown codes, and orders by ByDayOrder. For example,
    /// ["fr","MO","mo","XX"] becomes ["MO","FR"].
    /// </summary>
    private static List<string> NormalizedByDayCodes(IReadOnlyList<string> codes)
    {
        var codeSet = codes
            .Select(c => c.ToUpperInvariant())
            .ToHashSet();

        return ByDayOrder.Where(codeSet.Contains).ToList();
    }

    /// <summary>
    /// Removes duplicates and sorts into 1..7 order. Numbers outside 1..7 are dropped.
    /// </summary>
    private static List<int> NormalizedWeekdayNumbers(IReadOnlyList<int> values)
    {
        return new[] { 1, 2, 3, 4, 5, 6, 7 }
            .Where(x => values.Contains(x))
            .ToList();
    }

    private static int? WeekdayNumber(string token)
    {
        return token switch
        {
            "一" => 1,
            "二" => 2,
            "三" => 3,
            "四" => 4,
            "五" => 5,
            "六" => 6,
            "天" or "日" => 7,
            _ => null
        };
    }

    /// <summary>
    /// Any number other than 1 to 6 maps to SU.
    /// </summary>
    private static string WeekdayCode(int weekday) => weekday switch
    {
        1 => "MO",
        2 => "TU",
        3 => "WE",
        4 => "TH",
        5 => "FR",
        6 => "SA",
        _ => "SU",
    };

    // ── JsonElement probes ────────────────────────────────────────────────────

    private static string? StringValue(JsonElement obj, string key)
    {
        // A missing key gives null. Blank strings also give null, so a later fallback key can be
        // tried.
        if (!obj.TryGetProperty(key, out var element))
            return null;

        return element.ValueKind switch
        {
            JsonValueKind.String =>
                NilIfBlank(SafeTrim(element.GetString() ?? string.Empty)),

            JsonValueKind.Number =>
                element.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }

    private static double? NumberValue(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var element))
            return null;

        // Numeric strings are accepted as well as JSON numbers. Other kinds, and unparsable
        // strings, give null.
        return element.ValueKind switch
        {
            JsonValueKind.String =>
                double.TryParse(element.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d)
                    ? d
                    : null,
            JsonValueKind.Number =>
                element.GetDouble(),
            _ => null,
        };
    }

    private static List<string>? ArrayValue(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var element))
            return null;

        // Array entries that are not strings, or are blank, are skipped. In the comma-separated
        // form, empty pieces are skipped.
        return element.ValueKind switch
        {
            JsonValueKind.Array =>
                element.EnumerateArray()
                    .Select(e =>
                        e.ValueKind == JsonValueKind.String
                            ? NilIfBlank(SafeTrim(e.GetString() ?? string.Empty))
                            : null)
                    .Where(s => s is not null)
                    .Select(s => s!)
                    .ToList(),

            JsonValueKind.String =>
                (element.GetString() ?? string.Empty)
                    .Split(',')
                    .Select(s => SafeTrim(s))
                    .Where(s => s.Length > 0)
                    .ToList(),

            _ => null,
        };
    }

    /// <summary>
    /// Assumes codes already normalized by NormalizedByDayCodes. Any unmatched code is labelled
    /// Sunday.
    /// </summary>
    private static string LocalizedWeekdayList(IReadOnlyList<string> byDay)
    {
        return string.Join("、", byDay.Select(code => code switch
        {
            "MO" => "周一",
            "TU" => "周二",
            "WE" => "周三",
            "TH" => "周四",
            "FR" => "周五",
            "SA" => "周六",
            _ => "周日",
        }));
    }

    /// <summary>
    /// Plain string replacement, applied throughout the text and not only where a weekday follows.
    /// </summary>
    private static string NormalizedWeeklyRawText(string text)
    {
        return text
            .Replace("星期", "周")
            .Replace("礼拜", "周")
            .Replace("天", "日");
    }

    private static string SafeTrim(string value) => value.Trim();

    /// <summary>
    /// Treats only a zero-length string as blank. Callers trim first so that whitespace counts too.
    /// </summary>
    private static string? NilIfBlank(string value) =>
        value.Length > 0 ? value : null;
}
