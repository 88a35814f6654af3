/*
 * Prepares a voice transcript's time expressions. It trims the input, normalizes time aliases,
 * then expands dates against a reference instant. The two replacement lists are merged, alias
 * entries first. The result carries both text stages, the merged list, the recurring-guard flag,
 * and runtime context text built from them. A non-positive nowMs uses the current UTC time, and a
 * blank timezone defaults to Asia/Shanghai.
 */
using System.Globalization;
using PeldeNor.Pet;

namespace PeldeNor.QuickEcho;

public sealed record TemporalPreprocessorResult(
    string NormalizedTranscript,
    string ExpandedTranscript,
    string RuntimeContextText,
    IReadOnlyList<TemporalReplacement> Replacements,
    bool SkippedByRecurringGuard);

/// <summary>
/// 时间词预处理总编排（nowMs → temporal context）。
/// </summary>
public sealed class TemporalPreprocessor
{
    private const string DefaultTimezone = "Asia/Shanghai";

    public TemporalPreprocessorResult Prepare(string rawTranscript, long nowMs, string timezone)
    {
        var effectiveNow = nowMs > 0 ? nowMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var effectiveTimezone = SafeTrim(timezone);
        if (effectiveTimezone.Length == 0)
        {
            effectiveTimezone = DefaultTimezone;
        }

        // Expansion runs on the alias-normalized text, not the raw transcript.
        var aliasResult = TemporalAliasNormalizer.Normalize(SafeTrim(rawTranscript));
        var expandResult = TemporalAbsoluteDateExpander.Expand(
            aliasResult.NormalizedText,
            DateTimeOffset.FromUnixTimeMilliseconds(effectiveNow));

        var merged = new List<TemporalReplacement>();
        // Each entry is rebuilt from its source and target text, so the merged list holds only
        // TemporalReplacement values.
        foreach (var r in aliasResult.Replacements)
        {
            merged.Add(new TemporalReplacement(r.SourceText, r.TargetText));
        }

        foreach (var r in expandResult.Replacements)
        {
            merged.Add(new TemporalReplacement(r.SourceText, r.TargetText));
        }

        // The expander gets the instant with a zero offset. The timezone reaches only this context
        // text.
        var runtime = BuildRuntimeContextText(
            effectiveNow,
            effectiveTimezone,
            merged,
            expandResult.SkippedByRecurringGuard);

        return new TemporalPreprocessorResult(
            NormalizedTranscript: aliasResult.NormalizedText,
            ExpandedTranscript: expandResult.ExpandedText,
            RuntimeContextText: runtime,
            Replacements: merged,
            SkippedByRecurringGuard: expandResult.SkippedByRecurringGuard);
    }

    private static string BuildRuntimeContextText(
        long nowMs,
        string timezone,
        IReadOnlyList<TemporalReplacement> replacements,
        bool skippedByRecurringGuard)
    {
        var lines = new List<string>();
        // The guard line comes first, then one "source => target" line per replacement. With
        // neither, the extra lines are empty.
        if (skippedByRecurringGuard)
        {
            lines.Add("周期守卫：原句包含\"每\"，本轮跳过绝对日期展开，只保留 recurrence 语义。");
        }

        if (replacements.Count > 0)
        {
            lines.Add("本轮时间预处理命中：");
            foreach (var r in replacements)
            {
                lines.Add($"- {r.SourceText} => {r.TargetText}");
            }
        }

        return LlmRuntimeContextPromptBuilder.Build(new LlmRuntimeContextPromptBuilder.Input(
            PromptScene: "scene2",
            SourceChannel: "voice_transcript",
            ActionType: "schedule_capture",
            Timezone: timezone,
            NowMs: nowMs,
            RuntimeContract: new VoiceQuickEchoCapabilityContract(
                SlotId: "quick_echo_temporal_preprocessor",
                SourceKind: "voice",
                ExecutionKind: "schedule_or_todo_handoff",
                AvailabilityVerdict: "ok",
                PromptBindingKeys: null),
            ContractLines: null,
            ExtraLines: lines));
    }

    private static string SafeTrim(object? value)
    {
        // A null value becomes an empty string before trimming.
        return (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
    }
}
