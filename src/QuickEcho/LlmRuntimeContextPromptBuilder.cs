/*
 * Builds the runtime-context text appended to a quick-note LLM prompt. Build resolves the current
 * time, trims the scene, source, action and timezone inputs, and logs them together with the
 * contract fields. It then emits fixed time-interpretation rules, followed in order by the
 * caller's contract lines, any rule chosen by the contract's ExecutionKind, and the caller's extra
 * lines. Everything is joined with newlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeldeNor.Util;

namespace PeldeNor.QuickEcho;

/// <summary>
/// 把“当前执行时间 + 来源/动作/场景 + 合同约束”拼成一段附加提示词。
/// 纯文本 prompt 构造，不负责 JSON 解析、不做动作降级；供快记 LLM prompt 用。
/// </summary>
public static class LlmRuntimeContextPromptBuilder
{
    public sealed record Input(
        string? PromptScene,
        string? SourceChannel,
        string? ActionType,
        string? Timezone,
        long NowMs,
        VoiceQuickEchoCapabilityContract RuntimeContract,
        // 拼在固定时间规则之后的合同说明行
        IReadOnlyList<string>? ContractLines = null,
        // 拼在整段最末尾的附加规则行
        IReadOnlyList<string>? ExtraLines = null
    );

    public static string Build(Input input)
    {
        // A NowMs of zero or less counts as not supplied, and the UTC clock is used instead. The
        // instant is rendered in the machine's local time, not in Timezone, which is only printed
        // as a label.
        long nowMs = input.NowMs > 0 ? input.NowMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var now = DateTimeOffset.FromUnixTimeMilliseconds(nowMs).LocalDateTime;

        string promptScene = SafeTrim(input.PromptScene);
        string sourceChannel = SafeTrim(input.SourceChannel);
        string actionType = SafeTrim(input.ActionType);
        string timezone = SafeTrim(input.Timezone);
        // An empty or whitespace timezone is labelled UTC+00:00, although the date and time lines
        // still come from the local clock.
        if (timezone.Length == 0) timezone = "UTC+00:00";
        string localDateText = BuildLocalDateLabel(now);
        string localDateTimeText = BuildLocalDateTimeLabel(now);

        VoiceQuickEchoCapabilityContract contract = input.RuntimeContract;
        // Binding keys are trimmed and blank ones dropped. They appear only in the log, joined by
        // "|", or as "-" when none remain.
        List<string> contractBindingKeys =
            contract.PromptBindingKeys?.Select(SafeTrim).Where(k => k.Length > 0).ToList()
            ?? new List<string>();
        List<string> contractLines =
            input.ContractLines?.Select(SafeTrim).Where(l => l.Length > 0).ToList()
            ?? new List<string>();

        // 按合同执行类型决定追加的附加规则（与 ContractLines 叠加）。
        string[] actionLines = contract.ExecutionKind == "schedule_or_todo_handoff"
            ? new[] { "如果当前动作是 schedule_capture：有明确日期或日期范围必须进日程；只有安排意图但没有具体日期必须进待办；不得回普通文本。" }
            : Array.Empty<string>();

        List<string> extraRuleLines =
            input.ExtraLines?.Select(SafeTrim).Where(l => l.Length > 0).ToList()
            ?? new List<string>();

        // extra_rule_count sums all three appended groups. For example, 2 contract lines plus the
        // one action line plus 1 extra line logs 4.
        PeldeNor.Util.Logger.Info(
            $"prompt_context_builder_decoupled prompt_scene={promptScene} " +
            $"source_channel={sourceChannel} action_type={actionType} timezone={timezone} " +
            $"now_local={localDateTimeText} slot_id={contract.SlotId} " +
            $"source_kind={contract.SourceKind} execution_kind={contract.ExecutionKind} " +
            $"availability_verdict={contract.AvailabilityVerdict} " +
            $"prompt_binding_keys={(contractBindingKeys.Count > 0 ? string.Join("|", contractBindingKeys) : "-")} " +
            $"extra_rule_count={extraRuleLines.Count + contractLines.Count + actionLines.Length}");

        // The fixed lines always come first, so every appended rule follows the time base. An
        // empty scene, source or action still produces its label with nothing after it.
        var sb = new List<string>
        {
            "以下运行时事实由客户端提供，必须视为当前唯一时间基准。",
            "当前确定日期：" + localDateText,
            "当前确定时间：" + localDateTimeText,
            "当前时区：" + timezone,
            "当前来源：" + sourceChannel,
            "当前动作：" + actionType,
            "当前场景：" + promptScene,
            "所有“今天/明天/后天/今晚/下午/周几/下周X”等相对时间表达，都必须以上述日期与时区为基准，不得自行猜测今天是几号。",
            "像“11点/十一点”这类没有上午下午晚上词的 bare-hour 表达，必须按从当前时刻往后最近的同名时刻理解。",
            "用户说“凌晨/早上/上午/中午/下午/傍晚/晚上 + N 点”这类带时段但不带日期的表达，若该时间今天还没过完，必须按今天理解；今天已经过完才按明天。例如当前 18:30，“晚上十点”=今天 22:00；当前 23:00，“晚上十点”=明天 22:00。"
        };
        sb.AddRange(contractLines);
        sb.AddRange(actionLines);
        sb.AddRange(extraRuleLines);

        return string.Join("\n", sb);
    }

    private static string SafeTrim(string? value) => (value ?? string.Empty).Trim();

    /// <summary>
    /// Fields are zero-padded, so year 7, month 3, day 9 gives 0007-03-09. The date-time label adds
    /// HH:mm:ss on a 24-hour clock.
    /// </summary>
    private static string BuildLocalDateLabel(DateTime d) =>
        $"{d.Year:D4}-{d.Month:D2}-{d.Day:D2}";

    private static string BuildLocalDateTimeLabel(DateTime d) =>
        $"{BuildLocalDateLabel(d)} {d.Hour:D2}:{d.Minute:D2}:{d.Second:D2}";
}
