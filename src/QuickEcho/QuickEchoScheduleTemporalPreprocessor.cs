/*
 * Rule-based helpers over Chinese schedule transcripts, working with substring checks and regular
 * expressions rather than a model. They strip date, time and filler words to leave a title, pull
 * out absolute year-month-day mentions, split text into clauses, decide whether a transcript
 * describes several separate dated items, and derive recurrence rule text with an anchor date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PeldeNor.Calendar;

namespace PeldeNor.QuickEcho;

public sealed record QuickEchoAbsoluteDateMention(int Year, int Month, int Day);

public sealed record QuickEchoRecurrenceInfo(string RuleText, QuickEchoAbsoluteDateMention AnchorDate);

public static class QuickEchoScheduleTemporalPreprocessor
{
    /// <summary>
    /// Matches only years 2000 to 2099 followed by month and day with 日 or 号; month and day values
    /// are not range-checked.
    /// </summary>
    private static readonly Regex AbsoluteDateRegex = new(@"(20\d{2})年(\d{1,2})月(\d{1,2})(?:日|号)");

    public static string ExtractTitle(string text)
    {
        var t = text.Trim();
        // Removal runs before prefix stripping: "提醒我明天下午3点开会" loses "明天", "下午" and "3点" to become
        // "提醒我开会", and the prefix step then leaves "开会".
        foreach (var p in TitleRemovalPatterns)
            t = Regex.Replace(t, p, "");
        foreach (var p in TitlePrefixes)
        {
            // Each prefix is checked once, in array order, so several different prefixes can be
            // stripped in sequence but none twice.
            if (t.StartsWith(p)) t = t[p.Length..];
        }
        t = t.Replace("一下子", "").Replace("一下", "");
        while (t.StartsWith("每"))
            t = t[1..];
        t = t.Trim([
            '\u3001', '，', ',', '：', ':', '；', ';', '。', '.', '!', '！', '？', '?', ' ',
        ]);
        return t.Trim();
    }

    /// <summary>
    /// Applied in this order, so a longer form such as "大后天" or "上周一" is removed before a shorter
    /// pattern could match inside it and leave "大" or "上" behind.
    /// </summary>
    private static readonly string[] TitleRemovalPatterns =
    {
        @"每周[一二三四五六日天](?:[、,，和及与](?:周)?[一二三四五六日天])+",
        @"每星期[一二三四五六日天](?:[、,，和及与](?:星期)?[一二三四五六日天])+",
        @"每礼拜[一二三四五六日天](?:[、,，和及与](?:礼拜)?[一二三四五六日天])+",
        @"每周[一二三四五六日天]",
        @"每星期[一二三四五六日天]",
        @"每礼拜[一二三四五六日天]",
        @"上上周[一二三四五六日天]",
        @"下下周[一二三四五六日天]",
        @"本周[一二三四五六日天]",
        @"上周[一二三四五六日天]",
        @"下周[一二三四五六日天]",
        @"周[一二三四五六日天]",
        "大大后天", "大后天", "大前天",
        "今天", "明天", "后天", "昨天", "前天",
        "本月[0-9零一二三四五六七八九十两]{1,3}号",
        "上月[0-9零一二三四五六七八九十两]{1,3}号",
        "下月[0-9零一二三四五六七八九十两]{1,3}号",
        "上上月[0-9零一二三四五六七八九十两]{1,3}号",
        "下下月[0-9零一二三四五六七八九十两]{1,3}号",
        @"20\d{2}年\d{1,2}月\d{1,2}[日号]",
        "(凌晨|早上|早晨|上午|中午|下午|傍晚|晚上|今晚)",
        "[零一二三四五六七八九十两0-9]{1,2}点半",
        "[零一二三四五六七八九十两0-9]{1,2}点[零一二三四五六七八九十两0-9]{1,2}分?",
        "[零一二三四五六七八九十两0-9]{1,2}点",
    };

    private static readonly string[] TitlePrefixes =
    {
        "帮我", "给我", "麻烦", "记得", "记一下", "安排", "提醒我", "请帮我",
    };

    private static readonly string[] ParallelConnectors =
    {
        "和", "以及", "还有", "另一个", "另外一个", "另一场", "另外一场", "各", "分别",
    };

    private static readonly string[] RangeMarkers =
    {
        "到", "至", "~", "～", "—", "－",
    };

    private static readonly char[] ClauseSeparators = { '，', ',', '；', ';', '、', '\n' };

    public static bool ContainsParallelConnector(string text)
        => ParallelConnectors.Any(text.Contains);

    public static bool IsDateRangeExpression(string text)
        => RangeMarkers.Any(text.Contains);

    public static IReadOnlyList<QuickEchoAbsoluteDateMention> AbsoluteDateMentions(string text)
        => AbsoluteDateRegex.Matches(text)
            .Select(m => new QuickEchoAbsoluteDateMention(
                int.Parse(m.Groups[1].Value),
                int.Parse(m.Groups[2].Value),
                int.Parse(m.Groups[3].Value)))
            .ToList();

    public static QuickEchoAbsoluteDateMention? FirstAbsoluteDateMention(string text)
        => AbsoluteDateMentions(text).FirstOrDefault();

    /// <summary>
    /// "然后", "并且" and "再" become commas wherever they occur, before splitting, so "开会然后出差" yields
    /// two clauses; empty pieces are dropped.
    /// </summary>
    public static IReadOnlyList<string> SplitClauses(string text)
        => text.Replace("然后", "，")
            .Replace("并且", "，")
            .Replace("再", "，")
            .Split(ClauseSeparators)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

    /// <summary>
    /// Recurring text (any "每") and date ranges never count as a batch, and at least two absolute
    /// dates must appear in the expanded text. Beyond that, two or more clauses or a parallel
    /// connector in either form is enough.
    /// </summary>
    public static bool RequiresBatchPlan(string rawTranscript, string expandedTranscript)
    {
        if (rawTranscript.Trim().Contains("每")) return false;
        if (AbsoluteDateMentions(expandedTranscript).Count < 2) return false;
        if (IsDateRangeExpression(rawTranscript) || IsDateRangeExpression(expandedTranscript)) return false;
        if (SplitClauses(rawTranscript).Count >= 2 ||
            SplitClauses(expandedTranscript).Count >= 2)
            return true;
        return ContainsParallelConnector(rawTranscript) || ContainsParallelConnector(expandedTranscript);
    }

    public static string? CanonicalRecurrenceRuleText(string rawTranscript, string? fallbackRuleText = null)
    {
        var raw = rawTranscript.Trim();
        // "每天" is checked first, so daily wins over any weekday wording.
        if (raw.Contains("每天")) return "FREQ=DAILY";
        var weekly = CalendarRecurringRuleHelper.CanonicalWeeklyRule(fallbackRuleText, raw);
        if (!string.IsNullOrEmpty(weekly))
        {
            return CalendarRecurringRuleHelper.CanonicalRuleText(weekly);
        }
        // Without a weekly match, the fallback rule is canonicalised, or the result is null when
        // no fallback was given.
        return fallbackRuleText is null ? null : CalendarRecurringRuleHelper.CanonicalRuleText(fallbackRuleText);
    }

    public static QuickEchoRecurrenceInfo? ParseRecurrence(
        string rawTranscript,
        DateTimeOffset now,
        TimeZoneInfo timeZone)
    {
        var raw = (rawTranscript ?? "").Trim();
        if (!raw.Contains("每")) return null;
        // The daily anchor is the current date in the given zone, whereas weekly rules take their
        // anchor from the helper's next matching date.
        var anchorDate = QuickEchoTemporalFormatter.AbsoluteDate(now, timeZone);
        if (raw.Contains("每天"))
            return new QuickEchoRecurrenceInfo("FREQ=DAILY", anchorDate);
        var pattern = CalendarRecurringRuleHelper.GetWeeklyPattern(raw);
        if (pattern is not null)
        {
            return new QuickEchoRecurrenceInfo(
                CalendarRecurringRuleHelper.CanonicalWeeklyRule(null, raw) ?? "FREQ=WEEKLY",
                CalendarRecurringRuleHelper.NextAnchorDate(pattern, now, timeZone));
        }
        // Text with "每" but neither daily nor weekly wording yields no recurrence.
        return null;
    }
}
