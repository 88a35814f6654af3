/*
 * Rewrites colloquial Chinese words for days, weeks and months into one canonical spelling each,
 * without resolving them to dates, and reports every rewrite with the id of the rule that made it.
 * Normalize runs a fixed sequence of regex replacements, each reading the previous step's output.
 * Compound forms are therefore handled before the shorter words they contain, and weekday- or
 * day-qualified forms before the plain ones. Rules lists the same ids, categories and patterns as
 * metadata, and GoldenCases pairs sample inputs with the text anticipated after normalization.
 * Each call builds its own replacement list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PeldeNor.QuickEcho;

/// <summary>
/// Describes one rewrite: a stable id, its category, a description in Chinese and the compiled
/// pattern.
/// </summary>
public sealed record TemporalAliasRule(
    string Id,
    TemporalAliasCategory Category,
    string Description,
    Regex Pattern);

public sealed record TemporalReplacement(string SourceText, string TargetText);

/// <summary>
/// RuleId is the id string passed for that step in Normalize. SourceText is the trimmed matched
/// text and TargetText is what replaced it.
/// </summary>
public sealed record TemporalAliasReplacement(string RuleId, string SourceText, string TargetText);

/// <summary>
/// OriginalText is the input with null mapped to empty, NormalizedText is the text after all steps,
/// and Replacements is in the order the steps ran.
/// </summary>
public sealed record TemporalAliasNormalizeResult(
    string OriginalText,
    string NormalizedText,
    IReadOnlyList<TemporalAliasReplacement> Replacements)
{
    /// <summary>
    /// True only when a replacement was recorded and the final text also differs from the input;
    /// neither condition alone is enough.
    /// </summary>
    public bool Changed => Replacements.Count > 0 && !string.Equals(OriginalText, NormalizedText, StringComparison.Ordinal);
}

/// <summary>
/// Name labels the case, Input is the raw text, and Expected is the NormalizedText the case
/// anticipates from Normalize.
/// </summary>
public sealed record GoldenCase(string Name, string Input, string Expected);

public static class TemporalAliasNormalizer
{
    /// <summary>
    /// Character classes for a weekday, a day of month (one to three characters, enough for 三十一)
    /// and a month number (one or two characters, enough for 十二).
    /// </summary>
    private const string WeekdayClass = "[一二三四五六日天]";
    private const string DayOrdinalClass = "[0-9零一二三四五六七八九十两]{1,3}";
    private const string MonthOrdinalClass = "[0-9零一二三四五六七八九十两]{1,2}";

    /// <summary>
    /// Same order, ids and patterns as the steps in Normalize. Normalize builds its own Regex
    /// objects rather than reading this list, so to change normalization a rule must be edited in
    /// both places.
    /// </summary>
    public static readonly IReadOnlyList<TemporalAliasRule> Rules = new[]
    {
        new TemporalAliasRule(
            "relative_day_dadad_after",
            TemporalAliasCategory.RelativeDay,
            "统一“大大后日/大大后天”为“大大后天”",
            new Regex("大大后(?:日|天)", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "relative_day_dada_after",
            TemporalAliasCategory.RelativeDay,
            "统一“大后日/大后天”为“大后天”",
            new Regex("大后(?:日|天)", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "relative_day_after_tomorrow",
            TemporalAliasCategory.RelativeDay,
            "统一“后日/后天”为“后天”",
            new Regex("后(?:日(?![期程记子历志常报])|天)", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "relative_day_dadad_before",
            TemporalAliasCategory.RelativeDay,
            "统一“大大前日/大大前天”为“大大前天”",
            new Regex("大大前(?:日|天)", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "relative_day_dada_before",
            TemporalAliasCategory.RelativeDay,
            "统一“大前日/大前天”为“大前天”",
            new Regex("大前(?:日|天)", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "relative_day_before_yesterday",
            TemporalAliasCategory.RelativeDay,
            "统一“前日/前天”为“前天”",
            new Regex("前(?:日(?![期程记子历志常报])|天)", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "relative_day_today_alias",
            TemporalAliasCategory.RelativeDay,
            "统一“今日/今儿/今儿个”为“今天”",
            new Regex("今日|今儿个|今儿", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "relative_day_tomorrow_alias",
            TemporalAliasCategory.RelativeDay,
            "统一“明日/明儿/明儿个”为“明天”",
            new Regex("明日|明儿个|明儿", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "relative_day_yesterday_alias",
            TemporalAliasCategory.RelativeDay,
            "统一“昨日/昨儿/昨儿个”为“昨天”",
            new Regex("昨日|昨儿个|昨儿", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "week_alias_double_prev_with_day",
            TemporalAliasCategory.WeekAlias,
            "整体替换“上上星期三/上上礼拜三”为“上上周三”",
            new Regex("上上(?:星期|礼拜|周)([一二三四五六日天])", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "week_alias_double_next_with_day",
            TemporalAliasCategory.WeekAlias,
            "整体替换“下下星期三/下下礼拜三”为“下下周三”",
            new Regex("下下(?:星期|礼拜|周)([一二三四五六日天])", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "week_alias_current_with_day",
            TemporalAliasCategory.WeekAlias,
            "统一“这星期三/本礼拜三”为“本周三”",
            new Regex("(?:这|本)(?:星期|礼拜|周)([一二三四五六日天])", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "week_alias_prev_with_day",
            TemporalAliasCategory.WeekAlias,
            "统一“上星期三/上礼拜三”为“上周三”",
            new Regex("上(?:星期|礼拜|周)([一二三四五六日天])", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "week_alias_next_with_day",
            TemporalAliasCategory.WeekAlias,
            "统一“下星期三/下礼拜三”为“下周三”",
            new Regex("下(?:星期|礼拜|周)([一二三四五六日天])", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "week_alias_bare_with_day",
            TemporalAliasCategory.WeekAlias,
            "统一“星期三/礼拜三”为“周三”",
            new Regex("(?:星期|礼拜|周)([一二三四五六日天])", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "week_alias_double_prev_plain",
            TemporalAliasCategory.WeekAlias,
            "整体替换“上上星期/上上礼拜”为“上上周”",
            new Regex("上上(?:星期|礼拜|周)", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "week_alias_double_next_plain",
            TemporalAliasCategory.WeekAlias,
            "整体替换“下下星期/下下礼拜”为“下下周”",
            new Regex("下下(?:星期|礼拜|周)", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "week_alias_current_plain",
            TemporalAliasCategory.WeekAlias,
            "统一“这星期/本礼拜”为“本周”",
            new Regex("(?:这|本)(?:星期|礼拜|周)", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "week_alias_prev_plain",
            TemporalAliasCategory.WeekAlias,
            "统一“上星期/上礼拜”为“上周”",
            new Regex("上(?:星期|礼拜|周)", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "week_alias_next_plain",
            TemporalAliasCategory.WeekAlias,
            "统一“下星期/下礼拜”为“下周”",
            new Regex("下(?:星期|礼拜|周)", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "month_alias_double_prev_with_day",
            TemporalAliasCategory.MonthAlias,
            "统一“上上个月5号”为“上上月5号”",
            new Regex($"上上(?:个月|月)({DayOrdinalClass})(?:号|日|(?!\\w))", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "month_alias_double_next_with_day",
            TemporalAliasCategory.MonthAlias,
            "统一“下下个月5号”为“下下月5号”",
            new Regex($"下下(?:个月|月)({DayOrdinalClass})(?:号|日|(?!\\w))", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "month_alias_current_with_day",
            TemporalAliasCategory.MonthAlias,
            "统一“这个月5号/本月5日”为“本月5号”",
            new Regex($"(?:这个月|本月|这月)({DayOrdinalClass})(?:号|日|(?!\\w))", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "month_alias_prev_with_day",
            TemporalAliasCategory.MonthAlias,
            "统一“上个月5号”为“上月5号”",
            new Regex($"上(?:个月|月)({DayOrdinalClass})(?:号|日|(?!\\w))", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "month_alias_next_with_day",
            TemporalAliasCategory.MonthAlias,
            "统一“下个月5号”为“下月5号”",
            new Regex($"下(?:个月|月)({DayOrdinalClass})(?:号|日|(?!\\w))", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "month_alias_double_prev_plain",
            TemporalAliasCategory.MonthAlias,
            "统一“上上个月”为“上上月”",
            new Regex("上上(?:个月|月)", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "month_alias_double_next_plain",
            TemporalAliasCategory.MonthAlias,
            "统一“下下个月”为“下下月”",
            new Regex("下下(?:个月|月)", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "month_alias_current_plain",
            TemporalAliasCategory.MonthAlias,
            "统一“这个月/这月”为“本月”",
            new Regex("这个月|这月|本月", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "month_alias_prev_plain",
            TemporalAliasCategory.MonthAlias,
            "统一“上个月”为“上月”",
            new Regex("上个月|上月", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "month_alias_next_plain",
            TemporalAliasCategory.MonthAlias,
            "统一“下个月”为“下月”",
            new Regex("下个月|下月", RegexOptions.Compiled)),
        new TemporalAliasRule(
            "absolute_month_day_standardize",
            TemporalAliasCategory.AbsoluteMonthDay,
            "统一“4月20日”为“4月20号”",
            new Regex("([0-9零一二三四五六七八九十两]{1,2})月([0-9零一二三四五六七八九十两]{1,3})(?:日)", RegexOptions.Compiled))
    };

    /// <summary>
    /// Each case can be traced through Normalize. For example, in 礼拜天晚上八点聚餐,
    /// week_alias_bare_with_day matches 礼拜天 and maps its 天 to 日, giving 周日晚上八点聚餐. 上上周三下午四点交材料
    /// matches several rules, but every rewrite equals its match, so nothing is recorded and the
    /// text stays the same.
    /// </summary>
    public static readonly IReadOnlyList<GoldenCase> GoldenCases = new[]
    {
        new GoldenCase("今天保持今天", "今天下午四点开会", "今天下午四点开会"),
        new GoldenCase("明日转明天", "明日下午四点开会", "明天下午四点开会"),
        new GoldenCase("昨日转昨天", "昨儿晚上八点看演出", "昨天晚上八点看演出"),
        new GoldenCase("大后日转大后天", "大后日上午九点体检", "大后天上午九点体检"),
        new GoldenCase("大大前日转大大前天", "大大前日下午三点复盘", "大大前天下午三点复盘"),
        new GoldenCase("星期三转周三", "星期三下午四点开会", "周三下午四点开会"),
        new GoldenCase("礼拜天转周日", "礼拜天晚上八点聚餐", "周日晚上八点聚餐"),
        new GoldenCase("这星期日转本周日", "这星期日早上九点去医院", "本周日早上九点去医院"),
        new GoldenCase("本礼拜三转本周三", "本礼拜三下午四点交材料", "本周三下午四点交材料"),
        new GoldenCase("上星期三转上周三", "上星期三下午四点交材料", "上周三下午四点交材料"),
        new GoldenCase("下礼拜二转下周二", "下礼拜二下午三点开项目会", "下周二下午三点开项目会"),
        new GoldenCase("上上周三整体命中", "上上周三下午四点交材料", "上上周三下午四点交材料"),
        new GoldenCase("上上星期三整体替换", "上上星期三下午四点交材料", "上上周三下午四点交材料"),
        new GoldenCase("上上礼拜三整体替换", "上上礼拜三下午四点交材料", "上上周三下午四点交材料"),
        new GoldenCase("下下星期四整体替换", "下下星期四上午十一点面试", "下下周四上午十一点面试"),
        new GoldenCase("下下礼拜五整体替换", "下下礼拜五晚上八点聚会", "下下周五晚上八点聚会"),
        new GoldenCase("上上星期整体替换", "上上星期安排一次复盘", "上上周安排一次复盘"),
        new GoldenCase("下下礼拜整体替换", "下下礼拜找时间聚餐", "下下周找时间聚餐"),
        new GoldenCase("这个月5号转本月5号", "这个月5号上午十点交报告", "本月5号上午十点交报告"),
        new GoldenCase("这月8日转本月8号", "这月8日晚上八点聚餐", "本月8号晚上八点聚餐"),
        new GoldenCase("下个月8号转下月8号", "下个月8号晚上八点聚餐", "下月8号晚上八点聚餐"),
        new GoldenCase("上个月28日转上月28号", "上个月28日下午三点复盘", "上月28号下午三点复盘"),
        new GoldenCase("下下个月转下下月", "下下个月找一天搬家", "下下月找一天搬家"),
        new GoldenCase("上上个月5号转上上月5号", "上上个月5号补一次会议", "上上月5号补一次会议"),
        new GoldenCase("绝对日期日转号", "4月20日全天年假", "4月20号全天年假"),
        new GoldenCase("长句混合整体替换", "下礼拜二到下礼拜四去上海，礼拜五晚上八点和客户吃饭", "下周二到下周四去上海，周五晚上八点和客户吃饭")
    };

    /// <summary>
    /// Null input becomes the empty string and comes back with no replacements. Steps run top to
    /// bottom on the evolving text. A later pattern can rematch the canonical output of an earlier
    /// one, as with 上周 inside 上上周. Such a match produces identical text, which ReplaceLiteral does
    /// not record.
    /// </summary>
    public static TemporalAliasNormalizeResult Normalize(string? inputText)
    {
        var normalizedInput = inputText ?? string.Empty;
        var displayText = normalizedInput;
        var replacements = new List<TemporalAliasReplacement>();

        // 先替换更长的相对日期表达，避免被单字“后日/前日”误伤。
        // “以后日程”“当前日期”这类词里的“后日/前日”不是相对日期，不改。
        displayText = ReplaceLiteral(displayText, new Regex("大大后(?:日|天)", RegexOptions.Compiled), "relative_day_dadad_after", (_, _) => "大大后天", replacements);
        // Runs after the 大大后 rule, so 大大后日 already reads 大大后天. This rule then rematches its tail
        // 大后天 unchanged and records nothing.
        displayText = ReplaceLiteral(displayText, new Regex("大后(?:日|天)", RegexOptions.Compiled), "relative_day_dada_after", (_, _) => "大后天", replacements);
        displayText = ReplaceLiteral(displayText, new Regex("后(?:日(?![期程记子历志常报])|天)", RegexOptions.Compiled), "relative_day_after_tomorrow", (_, _) => "后天", replacements);
        displayText = ReplaceLiteral(displayText, new Regex("大大前(?:日|天)", RegexOptions.Compiled), "relative_day_dadad_before", (_, _) => "大大前天", replacements);
        displayText = ReplaceLiteral(displayText, new Regex("大前(?:日|天)", RegexOptions.Compiled), "relative_day_dada_before", (_, _) => "大前天", replacements);
        displayText = ReplaceLiteral(displayText, new Regex("前(?:日(?![期程记子历志常报])|天)", RegexOptions.Compiled), "relative_day_before_yesterday", (_, _) => "前天", replacements);
        // Within each alternation, 儿个 is listed before 儿, so 今儿个 is consumed whole instead of
        // leaving 个 behind.
        displayText = ReplaceLiteral(displayText, new Regex("今日|今儿个|今儿", RegexOptions.Compiled), "relative_day_today_alias", (_, _) => "今天", replacements);
        displayText = ReplaceLiteral(displayText, new Regex("明日|明儿个|明儿", RegexOptions.Compiled), "relative_day_tomorrow_alias", (_, _) => "明天", replacements);
        displayText = ReplaceLiteral(displayText, new Regex("昨日|昨儿个|昨儿", RegexOptions.Compiled), "relative_day_yesterday_alias", (_, _) => "昨天", replacements);
        // Weekday-qualified week forms run before the plain week forms, so the weekday stays in
        // the same token. 上上 and 下下 run before 上 and 下 so the doubled prefix is not split.
        // NormalizeWeekdaySuffix turns a trailing 天 into 日.
        displayText = ReplaceLiteral(displayText, new Regex("上上(?:星期|礼拜|周)([一二三四五六日天])", RegexOptions.Compiled), "week_alias_double_prev_with_day", (_, groups) => "上上周" + NormalizeWeekdaySuffix(groups[0]), replacements);
        displayText = ReplaceLiteral(displayText, new Regex("下下(?:星期|礼拜|周)([一二三四五六日天])", RegexOptions.Compiled), "week_alias_double_next_with_day", (_, groups) => "下下周" + NormalizeWeekdaySuffix(groups[0]), replacements);
        displayText = ReplaceLiteral(displayText, new Regex("(?:这|本)(?:星期|礼拜|周)([一二三四五六日天])", RegexOptions.Compiled), "week_alias_current_with_day", (_, groups) => "本周" + NormalizeWeekdaySuffix(groups[0]), replacements);
        displayText = ReplaceLiteral(displayText, new Regex("上(?:星期|礼拜|周)([一二三四五六日天])", RegexOptions.Compiled), "week_alias_prev_with_day", (_, groups) => "上周" + NormalizeWeekdaySuffix(groups[0]), replacements);
        displayText = ReplaceLiteral(displayText, new Regex("下(?:星期|礼拜|周)([一二三四五六日天])", RegexOptions.Compiled), "week_alias_next_with_day", (_, groups) => "下周" + NormalizeWeekdaySuffix(groups[0]), replacements);
        // Catches a bare 星期, 礼拜 or 周 followed by a weekday. A 周 rewritten by a qualified rule
        // above rematches here only as its own identical tail, such as 周二 inside 下周二.
        displayText = ReplaceLiteral(displayText, new Regex("(?:星期|礼拜|周)([一二三四五六日天])", RegexOptions.Compiled), "week_alias_bare_with_day", (_, groups) => "周" + NormalizeWeekdaySuffix(groups[0]), replacements);
        // By this point any 星期 or 礼拜 left in the text has no weekday after it. These rules map the
        // remaining prefixed forms to 上上周, 下下周, 本周, 上周 and 下周.
        displayText = ReplaceLiteral(displayText, new Regex("上上(?:星期|礼拜|周)", RegexOptions.Compiled), "week_alias_double_prev_plain", (_, _) => "上上周", replacements);
        displayText = ReplaceLiteral(displayText, new Regex("下下(?:星期|礼拜|周)", RegexOptions.Compiled), "week_alias_double_next_plain", (_, _) => "下下周", replacements);
        displayText = ReplaceLiteral(displayText, new Regex("(?:这|本)(?:星期|礼拜|周)", RegexOptions.Compiled), "week_alias_current_plain", (_, _) => "本周", replacements);
        displayText = ReplaceLiteral(displayText, new Regex("上(?:星期|礼拜|周)", RegexOptions.Compiled), "week_alias_prev_plain", (_, _) => "上周", replacements);
        displayText = ReplaceLiteral(displayText, new Regex("下(?:星期|礼拜|周)", RegexOptions.Compiled), "week_alias_next_plain", (_, _) => "下周", replacements);
        // The month-with-day rules run before the plain month rules. 这个月5号 therefore becomes 本月5号
        // in one step instead of 本月 followed by an untouched 5号. A missing 号/日 is supplied where
        // the number ends the word, so 下个月8 becomes 下月8号 while 下个月一起 stays as it is.
        displayText = ReplaceLiteral(displayText, new Regex("上上(?:个月|月)([0-9零一二三四五六七八九十两]{1,3})(?:号|日|(?!\\w))", RegexOptions.Compiled), "month_alias_double_prev_with_day", (_, groups) => "上上月" + BuildMonthDaySuffix(groups[0]), replacements);
        displayText = ReplaceLiteral(displayText, new Regex("下下(?:个月|月)([0-9零一二三四五六七八九十两]{1,3})(?:号|日|(?!\\w))", RegexOptions.Compiled), "month_alias_double_next_with_day", (_, groups) => "下下月" + BuildMonthDaySuffix(groups[0]), replacements);
        displayText = ReplaceLiteral(displayText, new Regex("(?:这个月|本月|这月)([0-9零一二三四五六七八九十两]{1,3})(?:号|日|(?!\\w))", RegexOptions.Compiled), "month_alias_current_with_day", (_, groups) => "本月" + BuildMonthDaySuffix(groups[0]), replacements);
        // Also matches 上月N号 inside a 上上月N号 produced two steps earlier; that rewrite is identical
        // and leaves no record.
        displayText = ReplaceLiteral(displayText, new Regex("上(?:个月|月)([0-9零一二三四五六七八九十两]{1,3})(?:号|日|(?!\\w))", RegexOptions.Compiled), "month_alias_prev_with_day", (_, groups) => "上月" + BuildMonthDaySuffix(groups[0]), replacements);
        displayText = ReplaceLiteral(displayText, new Regex("下(?:个月|月)([0-9零一二三四五六七八九十两]{1,3})(?:号|日|(?!\\w))", RegexOptions.Compiled), "month_alias_next_with_day", (_, groups) => "下月" + BuildMonthDaySuffix(groups[0]), replacements);
        // The with-day rules above have already consumed any month word followed by a day number
        // and then 号, 日 or the end of a word. Only month words without a day remain.
        displayText = ReplaceLiteral(displayText, new Regex("上上(?:个月|月)", RegexOptions.Compiled), "month_alias_double_prev_plain", (_, _) => "上上月", replacements);
        displayText = ReplaceLiteral(displayText, new Regex("下下(?:个月|月)", RegexOptions.Compiled), "month_alias_double_next_plain", (_, _) => "下下月", replacements);
        // 这个月 is listed before 这月 so the longer spelling is consumed whole. 本月 maps to itself and
        // is never recorded.
        displayText = ReplaceLiteral(displayText, new Regex("这个月|这月|本月", RegexOptions.Compiled), "month_alias_current_plain", (_, _) => "本月", replacements);
        displayText = ReplaceLiteral(displayText, new Regex("上个月|上月", RegexOptions.Compiled), "month_alias_prev_plain", (_, _) => "上月", replacements);
        displayText = ReplaceLiteral(displayText, new Regex("下个月|下月", RegexOptions.Compiled), "month_alias_next_plain", (_, _) => "下月", replacements);
        // 只把“月份+日”收成统一称呼“号”，保留前导零、补零等现有形态，
        // 避免把“05月”之类的文本误改成“5号”。
        displayText = ReplaceLiteral(displayText, new Regex("([0-9零一二三四五六七八九十两]{1,2})月([0-9零一二三四五六七八九十两]{1,3})(?:日)", RegexOptions.Compiled), "absolute_month_day_standardize", (_, groups) => groups[0] + "月" + groups[1] + "号", replacements);

        // Replacements come back in the order the steps ran, with matches from one step kept in
        // text order.
        return new TemporalAliasNormalizeResult(normalizedInput, displayText, replacements);
    }

    /// <summary>
    /// Null becomes empty before trimming, so callers never receive null.
    /// </summary>
    private static string SafeTrim(string? value) => (value ?? string.Empty).Trim();

    /// <summary>
    /// Maps 天 to 日, so every canonical weekday ends in one of 一 to 六 or 日.
    /// </summary>
    private static string NormalizeWeekdaySuffix(string raw)
    {
        var normalized = SafeTrim(raw);
        return normalized == "天" ? "日" : normalized;
    }

    /// <summary>
    /// Appends 号 to the day number. An empty capture gives an empty string instead of a bare 号.
    /// </summary>
    private static string BuildMonthDaySuffix(string raw)
    {
        var normalized = SafeTrim(raw);
        return normalized.Length == 0 ? string.Empty : normalized + "号";
    }

    /// <summary>
    /// Applies one rule to the whole text. For each match it trims the matched text and every
    /// capture group and passes them to replacer. It records the rule id with source and target
    /// only when they differ, and returns the target as the substitution.
    /// </summary>
    private static string ReplaceLiteral(
        string text,
        Regex pattern,
        string ruleId,
        Func<string, string[], string> replacer,
        List<TemporalAliasReplacement> replacements)
    {
        return pattern.Replace(text, match =>
        {
            var source = SafeTrim(match.Value);
            // Group 0 is the whole match, so the array holds only the numbered captures. A rule
            // without captures gets an empty array.
            var groups = new string[match.Groups.Count - 1];
            for (var index = 1; index < match.Groups.Count; index++)
            {
                groups[index - 1] = SafeTrim(match.Groups[index].Value);
            }

            var target = replacer(source, groups);
            // Ordinal comparison, so a rewrite is recorded exactly when at least one character
            // changed.
            if (!string.Equals(source, target, StringComparison.Ordinal))
            {
                replacements.Add(new TemporalAliasReplacement(ruleId, source, target));
            }

            return target;
        });
    }
}
