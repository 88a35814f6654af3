/*
 * Rewrites relative Chinese date words in a text into absolute dates computed from a reference
 * time in the machine's local zone, and reports each rewrite. Expand first turns away any text
 * containing 每. It then runs NormalizeAliases to collapse colloquial variants into a small
 * canonical vocabulary. After that it applies ordered groups of regex rules: relative days,
 * week-qualified weekdays, bare weekdays, whole weeks, month-qualified days and whole months. Each
 * rule reads the previous rule's output, so longer forms are tried before the shorter words inside
 * them. Date arithmetic works on local wall-clock dates pinned at noon, with the zone offset
 * recomputed for each resulting day.
 */
using System.Text.RegularExpressions;

namespace PeldeNor.QuickEcho;

public static class TemporalAbsoluteDateExpander
{
    /// <summary>
    /// Captured once when the type is initialized; every conversion and offset lookup below uses
    /// this instance.
    /// </summary>
    private static readonly TimeZoneInfo LocalTimeZone = TimeZoneInfo.Local;

    /// <summary>
    /// Null input is treated as empty. When now is omitted the current time is used, converted to
    /// the local zone, so the same text expands differently from day to day. Replacements lists
    /// only the expansion steps; alias rewrites made by NormalizeAliases show up only as the
    /// difference between OriginalText and NormalizedText.
    /// </summary>
    public static TemporalAbsoluteDateExpandResult Expand(string inputText, DateTimeOffset? now = null)
    {
        var original = inputText ?? string.Empty;
        // A text containing 每 skips every step: all three text fields hold the input unchanged, no
        // replacements are listed and the skip flag is set.
        if (original.Contains('每'))
        {
            return new TemporalAbsoluteDateExpandResult(
                original,
                original,
                original,
                Array.Empty<TemporalAbsoluteDateReplacement>(),
                true);
        }

        var normalized = NormalizeAliases(original);
        var result = normalized;
        var replacements = new List<TemporalAbsoluteDateReplacement>();
        var localNow = ToLocal(now ?? DateTimeOffset.Now);

        // Ordered so each compound form is replaced before the shorter word inside it: if 后天 ran
        // first, 大后天 would become 大 followed by a date. 今晚 is replaced as a whole by today's date.
        // Example: if the reference day is D, 大后天 becomes D plus three days in the Y年M月D日 form.
        var relativeDayAliases = new (string Pattern, int Offset)[]
        {
            ("大大后天", 4),
            ("大后天", 3),
            ("后天", 2),
            ("明天", 1),
            ("今天", 0),
            ("今晚", 0),
            ("昨天", -1),
            ("大大前天", -4),
            ("大前天", -3),
            ("前天", -2)
        };
        foreach (var token in relativeDayAliases)
        {
            result = ReplaceWithRecorded(result, Regex.Escape(token.Pattern), _ =>
                FormatFullDate(AddDays(localNow, token.Offset)), replacements);
        }

        // These must run before the bare 周X rule below. Otherwise that rule would rewrite the 周三
        // inside 下周三 and leave 下 in front of a date. 上上周 and 下下周 come before 上周 and 下周 for the
        // same reason.
        var weekdayRules = new (string Pattern, int Offset)[]
        {
            ("上上周([一二三四五六日])", -2),
            ("下下周([一二三四五六日])", 2),
            ("本周([一二三四五六日])", 0),
            ("上周([一二三四五六日])", -1),
            ("下周([一二三四五六日])", 1)
        };
        foreach (var rule in weekdayRules)
        {
            result = ReplaceWithRecorded(result, rule.Pattern, groups =>
                FormatFullDate(ResolveWeekDate(localNow, rule.Offset, WeekdayFromChinese(groups[0]))), replacements);
        }

        // A weekday with no week qualifier resolves to its next occurrence after today, never to
        // today itself.
        result = ReplaceWithRecorded(result, "周([一二三四五六日])", groups =>
            FormatFullDate(ResolveBareWeekdayDate(localNow, WeekdayFromChinese(groups[0]))), replacements);

        // Week words followed by a weekday were consumed above, so only standalone week words
        // reach this point. Each becomes a Monday-to-Sunday range text.
        var weekRangeRules = new (string Pattern, int Offset)[]
        {
            ("上上周", -2),
            ("下下周", 2),
            ("本周", 0),
            ("上周", -1),
            ("下周", 1)
        };
        foreach (var rule in weekRangeRules)
        {
            result = ReplaceWithRecorded(result, Regex.Escape(rule.Pattern), _ =>
                ResolveWeekRangeText(localNow, rule.Offset), replacements);
        }

        // The captured day may be digits or Chinese numerals. ParseChineseOrdinal turns it into an
        // int, and ResolveMonthDate adds it to the first of the shifted month.
        var monthDayRules = new (string Pattern, int Offset)[]
        {
            ("上上月([0-9零一二三四五六七八九十两]{1,3})号", -2),
            ("下下月([0-9零一二三四五六七八九十两]{1,3})号", 2),
            ("本月([0-9零一二三四五六七八九十两]{1,3})号", 0),
            ("上月([0-9零一二三四五六七八九十两]{1,3})号", -1),
            ("下月([0-9零一二三四五六七八九十两]{1,3})号", 1)
        };
        foreach (var rule in monthDayRules)
        {
            result = ReplaceWithRecorded(result, rule.Pattern, groups =>
                FormatFullDate(ResolveMonthDate(localNow, rule.Offset, ParseChineseOrdinal(groups[0]))), replacements);
        }

        // Runs after the month-day rules so that 下月5号 is resolved as one date, not as a year-month
        // followed by a stray 5号.
        var monthRules = new (string Pattern, int Offset)[]
        {
            ("上上月", -2),
            ("下下月", 2),
            ("本月", 0),
            ("上月", -1),
            ("下月", 1)
        };
        foreach (var rule in monthRules)
        {
            result = ReplaceWithRecorded(result, Regex.Escape(rule.Pattern), _ =>
                FormatYearMonth(ResolveMonthAnchor(localNow, rule.Offset)), replacements);
        }

        // NormalizedText is the alias-only stage and ExpandedText is the final text.
        return new TemporalAbsoluteDateExpandResult(original, normalized, result, replacements, false);
    }

    /// <summary>
    /// Uses the same patterns, in the same order, as TemporalAliasNormalizer.Normalize, but records
    /// nothing, so these changes never appear in the replacement list. Afterwards a month word
    /// followed by a day number always ends in 号, which the month-day patterns in Expand require.
    /// An explicit N月N日 is also turned into N月N号.
    /// </summary>
    private static string NormalizeAliases(string input)
    {
        var result = input;
        result = Regex.Replace(result, "大大后(?:日|天)", "大大后天");
        result = Regex.Replace(result, "大后(?:日|天)", "大后天");
        // The lookahead leaves 后日 alone when one of the listed characters follows it, so that
        // compound word is not read as a relative day.
        result = Regex.Replace(result, "后(?:日(?![期程记子历志常报])|天)", "后天");
        result = Regex.Replace(result, "大大前(?:日|天)", "大大前天");
        result = Regex.Replace(result, "大前(?:日|天)", "大前天");
        result = Regex.Replace(result, "前(?:日(?![期程记子历志常报])|天)", "前天");
        result = Regex.Replace(result, "今日|今儿个|今儿", "今天");
        result = Regex.Replace(result, "明日|明儿个|明儿", "明天");
        result = Regex.Replace(result, "昨日|昨儿个|昨儿", "昨天");
        // Weekday-qualified forms are handled before the plain week forms so the weekday stays
        // attached to its week word. A 天 after a week word is mapped to 日.
        result = Replace(result, "上上(?:星期|礼拜|周)([一二三四五六日天])", g => "上上周" + NormalizeWeekdaySuffix(g[0]));
        result = Replace(result, "下下(?:星期|礼拜|周)([一二三四五六日天])", g => "下下周" + NormalizeWeekdaySuffix(g[0]));
        result = Replace(result, "(?:这|本)(?:星期|礼拜|周)([一二三四五六日天])", g => "本周" + NormalizeWeekdaySuffix(g[0]));
        result = Replace(result, "上(?:星期|礼拜|周)([一二三四五六日天])", g => "上周" + NormalizeWeekdaySuffix(g[0]));
        result = Replace(result, "下(?:星期|礼拜|周)([一二三四五六日天])", g => "下周" + NormalizeWeekdaySuffix(g[0]));
        result = Replace(result, "(?:星期|礼拜|周)([一二三四五六日天])", g => "周" + NormalizeWeekdaySuffix(g[0]));
        result = Regex.Replace(result, "上上(?:星期|礼拜|周)", "上上周");
        result = Regex.Replace(result, "下下(?:星期|礼拜|周)", "下下周");
        result = Regex.Replace(result, "(?:这|本)(?:星期|礼拜|周)", "本周");
        result = Regex.Replace(result, "上(?:星期|礼拜|周)", "上周");
        result = Regex.Replace(result, "下(?:星期|礼拜|周)", "下周");
        // The trailing group accepts 号, 日, or nothing when no word character follows. So 下个月8 at
        // the end of a phrase gains 号, while 下个月8点 fails here and is left to the plain month rule.
        result = Replace(result, "上上(?:个月|月)([0-9零一二三四五六七八九十两]{1,3})(?:号|日|(?!\\w))", g => "上上月" + g[0] + "号");
        result = Replace(result, "下下(?:个月|月)([0-9零一二三四五六七八九十两]{1,3})(?:号|日|(?!\\w))", g => "下下月" + g[0] + "号");
        result = Replace(result, "(?:这个月|本月|这月)([0-9零一二三四五六七八九十两]{1,3})(?:号|日|(?!\\w))", g => "本月" + g[0] + "号");
        result = Replace(result, "上(?:个月|月)([0-9零一二三四五六七八九十两]{1,3})(?:号|日|(?!\\w))", g => "上月" + g[0] + "号");
        result = Replace(result, "下(?:个月|月)([0-9零一二三四五六七八九十两]{1,3})(?:号|日|(?!\\w))", g => "下月" + g[0] + "号");
        result = Regex.Replace(result, "上上(?:个月|月)", "上上月");
        result = Regex.Replace(result, "下下(?:个月|月)", "下下月");
        result = Regex.Replace(result, "这个月|这月|本月", "本月");
        result = Regex.Replace(result, "上个月|上月", "上月");
        result = Regex.Replace(result, "下个月|下月", "下月");
        result = Replace(result, "([0-9零一二三四五六七八九十两]{1,2})月([0-9零一二三四五六七八九十两]{1,3})日", g => g[0] + "月" + g[1] + "号");
        return result;
    }

    /// <summary>
    /// Same as ReplaceWithRecorded, except that nothing is recorded.
    /// </summary>
    private static string Replace(string text, string pattern, Func<string[], string> replacer)
    {
        return Regex.Replace(text, pattern, match => replacer(GetGroups(match)));
    }

    /// <summary>
    /// Every match whose trimmed text differs from its replacement is appended to replacements in
    /// match order. Identical rewrites are dropped, so rematching text that is already canonical
    /// leaves no entry.
    /// </summary>
    private static string ReplaceWithRecorded(
        string text,
        string pattern,
        Func<string[], string> replacer,
        List<TemporalAbsoluteDateReplacement> replacements)
    {
        return Regex.Replace(text, pattern, match =>
        {
            var source = match.Value.Trim();
            var target = replacer(GetGroups(match));
            if (!string.Equals(source, target, StringComparison.Ordinal))
            {
                replacements.Add(new TemporalAbsoluteDateReplacement(source, target));
            }
            return target;
        });
    }

    /// <summary>
    /// Returns captures 1..n, each trimmed, without group 0, the whole match. A pattern without
    /// capture groups yields an empty array.
    /// </summary>
    private static string[] GetGroups(Match match)
    {
        var result = new string[Math.Max(0, match.Groups.Count - 1)];
        for (var index = 1; index < match.Groups.Count; index++)
        {
            result[index - 1] = match.Groups[index].Value.Trim();
        }
        return result;
    }

    /// <summary>
    /// Maps the 天 spelling of Sunday to 日, so later patterns only need the 日 form.
    /// </summary>
    private static string NormalizeWeekdaySuffix(string raw) => raw.Trim() == "天" ? "日" : raw.Trim();

    /// <summary>
    /// Returns the DayOfWeek number: 日 or 天 give 0, as Sunday does, and 一 to 六 give 1 to 6.
    /// Anything else gives -1, which the weekday patterns here never capture.
    /// </summary>
    private static int WeekdayFromChinese(string raw)
    {
        return raw.Trim() switch
        {
            "天" or "日" => 0,
            "一" => 1,
            "二" => 2,
            "三" => 3,
            "四" => 4,
            "五" => 5,
            "六" => 6,
            _ => -1,
        };
    }

    /// <summary>
    /// Accepts Arabic digits directly; otherwise it reads a Chinese number below 100. Traces: 十五
    /// has 十 at index 0, so tens defaults to 1 and ones is 5, giving 15. 二十 gives 2*10+0=20, 三十一
    /// gives 31, and 七 alone gives 7. Returns -1 when either part is not a single known digit, as
    /// with 十十 or 1十, or for a multi-character string without 十.
    /// </summary>
    private static int ParseChineseOrdinal(string raw)
    {
        var trimmed = raw.Trim();
        if (int.TryParse(trimmed, out var numeric))
        {
            return numeric;
        }
        if (trimmed == "十")
        {
            return 10;
        }
        var index = trimmed.IndexOf('十');
        if (index >= 0)
        {
            var tens = index > 0 ? ChineseDigitValue(trimmed[..index]) : 1;
            var ones = index + 1 < trimmed.Length ? ChineseDigitValue(trimmed[(index + 1)..]) : 0;
            return tens >= 0 && ones >= 0 ? (tens * 10 + ones) : -1;
        }
        return trimmed.Length == 1 ? ChineseDigitValue(trimmed) : -1;
    }

    /// <summary>
    /// Recognizes exactly one Chinese digit, with 两 counted as 2. Any other string, including
    /// Arabic digits, gives -1.
    /// </summary>
    private static int ChineseDigitValue(string ch)
    {
        return ch switch
        {
            "零" => 0,
            "一" => 1,
            "二" or "两" => 2,
            "三" => 3,
            "四" => 4,
            "五" => 5,
            "六" => 6,
            "七" => 7,
            "八" => 8,
            "九" => 9,
            _ => -1,
        };
    }

    private static DateTimeOffset ToLocal(DateTimeOffset value) => TimeZoneInfo.ConvertTime(value, LocalTimeZone);

    /// <summary>
    /// Keeps the local calendar date and sets the time to 12:00, with the offset the local zone has
    /// at that moment.
    /// </summary>
    private static DateTimeOffset BuildDateAtNoon(DateTimeOffset now)
        => CreateLocalDate(now.Year, now.Month, now.Day, 12);

    /// <summary>
    /// Shifts the wall-clock date, not the instant. Whole days are added to the noon DateTime and
    /// the offset is rebuilt for the target day, so a daylight-saving change between the two dates
    /// cannot move the result onto a neighbouring day.
    /// </summary>
    private static DateTimeOffset AddDays(DateTimeOffset baseDate, int offsetDays)
    {
        var source = BuildDateAtNoon(ToLocal(baseDate)).DateTime.AddDays(offsetDays);
        return CreateLocalDate(source.Year, source.Month, source.Day, source.Hour);
    }

    /// <summary>
    /// Weeks start on Monday. The expression maps DayOfWeek to days since Monday: Monday (1) gives
    /// 0, Wednesday (3) gives 2, and Sunday (0) gives (0+6)%7 = 6.
    /// </summary>
    private static DateTimeOffset StartOfCurrentWeekMonday(DateTimeOffset now)
    {
        var date = BuildDateAtNoon(now);
        var mondayOffset = ((int)date.DayOfWeek + 6) % 7;
        return AddDays(date, -mondayOffset);
    }

    /// <summary>
    /// Converts the weekday to a Monday-based index, with Sunday becoming 6, then adds whole weeks.
    /// Example: on a Friday, 下周三 is this week's Monday + 7 + 2 days, and 上周日 is Monday - 7 + 6, the
    /// day before this Monday.
    /// </summary>
    private static DateTimeOffset ResolveWeekDate(DateTimeOffset now, int weekOffset, int weekday)
    {
        var monday = StartOfCurrentWeekMonday(now);
        var target = weekday == 0 ? 6 : weekday - 1;
        return AddDays(monday, (weekOffset * 7) + target);
    }

    /// <summary>
    /// Example: on a Wednesday (3), 周一 (1) gives (1-3+7)%7 = 5 days ahead. 周三 gives 0, which is
    /// turned into 7, so the result always lies one to seven days ahead.
    /// </summary>
    private static DateTimeOffset ResolveBareWeekdayDate(DateTimeOffset now, int weekday)
    {
        var date = BuildDateAtNoon(now);
        var diff = (weekday - (int)date.DayOfWeek + 7) % 7;
        return AddDays(date, diff == 0 ? 7 : diff);
    }

    /// <summary>
    /// Shifts from the first of the month, so AddMonths never has to clamp a day. The day is then
    /// added as an offset. Both 0 and an unparsed -1 give the first of the month. A day past the
    /// month's end rolls forward: 31 in a 30-day month lands on the first of the following month.
    /// </summary>
    private static DateTimeOffset ResolveMonthDate(DateTimeOffset now, int monthOffset, int dayOfMonth)
    {
        var date = BuildDateAtNoon(now);
        var first = new DateTime(date.Year, date.Month, 1, 12, 0, 0, DateTimeKind.Unspecified).AddMonths(monthOffset);
        var target = first.AddDays(Math.Max(0, dayOfMonth - 1));
        return CreateLocalDate(target.Year, target.Month, target.Day, target.Hour);
    }

    /// <summary>
    /// Returns the first day of the shifted month; FormatYearMonth uses only its year and month.
    /// </summary>
    private static DateTimeOffset ResolveMonthAnchor(DateTimeOffset now, int monthOffset)
    {
        var date = BuildDateAtNoon(now).DateTime;
        var first = new DateTime(date.Year, date.Month, 1, 12, 0, 0, DateTimeKind.Unspecified).AddMonths(monthOffset);
        return CreateLocalDate(first.Year, first.Month, 1, first.Hour);
    }

    /// <summary>
    /// Produces start至end所在周, where start is the Monday of the shifted week and end is the Sunday
    /// six days later.
    /// </summary>
    private static string ResolveWeekRangeText(DateTimeOffset now, int weekOffset)
    {
        var start = AddDays(StartOfCurrentWeekMonday(now), weekOffset * 7);
        var end = AddDays(start, 6);
        return FormatFullDate(start) + "至" + FormatFullDate(end) + "所在周";
    }

    /// <summary>
    /// No zero padding: month 5, day 3 prints as 5月3日.
    /// </summary>
    private static string FormatFullDate(DateTimeOffset date)
        => $"{date.Year}年{date.Month}月{date.Day}日";

    private static string FormatYearMonth(DateTimeOffset date)
        => $"{date.Year}年{date.Month}月";

    /// <summary>
    /// Builds a local wall-clock time and pairs it with the zone's UTC offset for that time.
    /// </summary>
    private static DateTimeOffset CreateLocalDate(int year, int month, int day, int hour)
    {
        var localDate = new DateTime(year, month, day, hour, 0, 0, DateTimeKind.Unspecified);
        return new DateTimeOffset(localDate, LocalTimeZone.GetUtcOffset(localDate));
    }
}

/// <summary>
/// OriginalText is the input (empty for null), NormalizedText is the output of NormalizeAliases,
/// and ExpandedText is the final text. Replacements holds only expansion steps. When
/// SkippedByRecurringGuard is true, all three texts are equal and Replacements is empty.
/// </summary>
public sealed record TemporalAbsoluteDateExpandResult(
    string OriginalText,
    string NormalizedText,
    string ExpandedText,
    IReadOnlyList<TemporalAbsoluteDateReplacement> Replacements,
    bool SkippedByRecurringGuard);

/// <summary>
/// SourceText is the trimmed canonical word that matched; TargetText is the absolute date, month or
/// range written in its place.
/// </summary>
public sealed record TemporalAbsoluteDateReplacement(string SourceText, string TargetText);
