/*
 * Builds the input for the scene-2 schedule model and turns a decided result into a displayable
 * execution result. Prepare runs the temporal preprocessor on the transcript, picks the model
 * transcript, resolves the prompt and packs everything into a prepared context. BuildExecution
 * later copies that context into a runtime trace and derives a Chinese title and detail for the
 * chosen terminal kind. BuildProviderFailureExecution is the shortcut for a failed provider or
 * unparsable output, and it always produces a Rejected result.
 */
using System;
using System.Collections.Generic;
using PeldeNor.Util;

namespace PeldeNor.QuickEcho;

public static class QuickEchoScheduleScene2Pipeline
{
    public static QuickEchoSchedulePreparedContext Prepare(
        string rawTranscript,
        Scene2FallbackMode fallbackMode = Scene2FallbackMode.LocalHardcoded,
        DateTimeOffset? now = null,
        TimeZoneInfo? timeZone = null,
        PromptBundleStore? promptBundleStore = null)
    {
        // Both default to the machine's current clock and zone; callers pass them explicitly to
        // get repeatable output.
        var localNow = now ?? DateTimeOffset.Now;
        var localZone = timeZone ?? TimeZoneInfo.Local;
        var preprocessor = new TemporalPreprocessor();
        // The preprocessor takes the instant as Unix milliseconds and the zone as an IANA id, not
        // as .NET types.
        var temporal = preprocessor.Prepare(rawTranscript, localNow.ToUnixTimeMilliseconds(), TimezoneIds.IanaId(localZone));

        // A blank expansion falls back to the trimmed raw text, and this chosen text is what gets
        // stored as ExpandedTranscript.
        var modelTranscript = string.IsNullOrWhiteSpace(temporal.ExpandedTranscript)
            ? rawTranscript.Trim()
            : temporal.ExpandedTranscript.Trim();

        var promptSelection = ResolvePromptSelection(fallbackMode, promptBundleStore);

        // The runtime context comes first and the transcript second, joined by a newline; both are
        // always present even if one is empty. The prompt goes to the model as the system prompt.
        var modelInputText = string.Join("\n", new[]
        {
            temporal.RuntimeContextText,
            modelTranscript,
        });

        // The same resolved prompt text fills both Scene2PromptText and SystemPromptText.
        return new QuickEchoSchedulePreparedContext(
            RawTranscript: rawTranscript.Trim(),
            NormalizedTranscript: temporal.NormalizedTranscript,
            ExpandedTranscript: modelTranscript,
            RuntimeContextText: temporal.RuntimeContextText,
            Scene2PromptText: promptSelection.Text,
            Scene2PromptVersion: promptSelection.Version,
            Scene2PromptSource: promptSelection.Source,
            SystemPromptText: promptSelection.Text,
            ModelInputText: modelInputText,
            SkippedByRecurringGuard: temporal.SkippedByRecurringGuard,
            ReplacementCount: temporal.Replacements.Count,
            Now: localNow,
            TimeZone: localZone);
    }

    private static QuickEchoPromptSelection ResolvePromptSelection(
        Scene2FallbackMode fallbackMode,
        PromptBundleStore? promptBundleStore)
    {
        var selection = QuickEchoScene2PromptAuthority.Resolve(fallbackMode, promptBundleStore);
        // The with-expression keeps the resolved text and version and only rewrites the source
        // label.
        return selection with { Source = NormalizedPromptSource(selection.Source, fallbackMode) };
    }

    /// <summary>
    /// Under LocalHardcoded, "missing_scene2_prompt" is relabelled "backend_scene2_missing", while
    /// other modes keep it; "local_fallback_dev" becomes "local_fallback_pending_bundle" under
    /// LocalHardcoded and "local_fallback" otherwise; any other source passes through.
    /// </summary>
    private static string NormalizedPromptSource(string source, Scene2FallbackMode fallbackMode) => source switch
    {
        "missing_scene2_prompt" when fallbackMode == Scene2FallbackMode.LocalHardcoded => "backend_scene2_missing",
        "local_fallback_dev" => fallbackMode == Scene2FallbackMode.LocalHardcoded ? "local_fallback_pending_bundle" : "local_fallback",
        _ => source,
    };

    public static QuickEchoScheduleExecutionResult BuildExecution(
        QuickEchoScheduleTerminalKind terminalKind,
        QuickEchoScheduleCalendarPayload? calendarCreatePayload,
        QuickEchoScheduleTodoPayload? todoCreatePayload,
        QuickEchoScheduleBatchPayload? scheduleBatchPayload,
        QuickEchoSchedulePreparedContext prepared,
        string plannerMode,
        string? modelOutputText,
        string? rejectReason)
    {
        var trace = new QuickEchoScheduleRuntimeTrace(
            prepared.RawTranscript,
            prepared.NormalizedTranscript,
            prepared.ExpandedTranscript,
            prepared.RuntimeContextText,
            prepared.Scene2PromptText,
            prepared.ModelInputText,
            rejectReason,
            plannerMode,
            modelOutputText);

        string title;
        string detail;
        switch (terminalKind)
        {
            case QuickEchoScheduleTerminalKind.CalendarCreate:
                // A null payload or a blank title falls back to the generic label.
                title = NormalizedOptional(calendarCreatePayload?.Title) ?? "日程";
                detail = QuickEchoScheduleSurfaceFormatter.DetailText(calendarCreatePayload);
                break;
            case QuickEchoScheduleTerminalKind.TodoCreate:
                title = NormalizedOptional(todoCreatePayload?.Title) ?? "待办";
                detail = QuickEchoScheduleSurfaceFormatter.DetailText(todoCreatePayload);
                break;
            case QuickEchoScheduleTerminalKind.ScheduleBatchPlan:
                // A missing batch payload counts as zero items, so the detail becomes "已创建 0 条安排。"
                // followed by a newline and nothing else.
                var items = scheduleBatchPayload?.Items ?? [];
                title = items.Count == 0 ? "批量安排" : DescribeBatchTitle(items);
                detail = "已创建 " + items.Count + " 条安排。\n" + string.Join("\n", BatchItemLines(items));
                break;
            // Rejected and any other kind land here, showing the reject reason, or a fixed code
            // when it is blank.
            default:
                title = "未识别";
                detail = NormalizedOptional(rejectReason) ?? "schedule_terminal_unresolved";
                break;
        }

        return new QuickEchoScheduleExecutionResult(
            terminalKind,
            calendarCreatePayload,
            todoCreatePayload,
            scheduleBatchPayload,
            trace,
            title,
            detail);
    }

    public static QuickEchoScheduleExecutionResult BuildProviderFailureExecution(
        QuickEchoSchedulePreparedContext prepared,
        string plannerMode,
        string? reason,
        string? modelOutputText)
    {
        // Blank or whitespace reasons are replaced, so the rejected result always carries a
        // non-empty reason in its trace and detail.
        var rejectReason = NormalizedOptional(reason) ?? "schedule_scene2_provider_failed";
        return BuildExecution(
            QuickEchoScheduleTerminalKind.Rejected,
            null,
            null,
            null,
            prepared,
            plannerMode,
            modelOutputText,
            rejectReason);
    }

    /// <summary>
    /// Lines are numbered from 1 and produced lazily, as string.Join enumerates them.
    /// </summary>
    private static IEnumerable<string> BatchItemLines(IReadOnlyList<QuickEchoScheduleBatchItemPayload> items)
    {
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            var prefix = (index + 1) + ". ";
            switch (item.TerminalKind)
            {
                case QuickEchoScheduleTerminalKind.CalendarCreate:
                    var calendarTitle = NormalizedOptional(item.CalendarCreatePayload?.Title) ?? "日程";
                    var calendarTime = QuickEchoScheduleSurfaceFormatter.BatchItemTime(item.CalendarCreatePayload);
                    // The time part is appended only when the formatter could parse both start and
                    // end; otherwise it returns an empty string.
                    yield return prefix + "日程：" + calendarTitle + (calendarTime.Length == 0 ? "" : " " + calendarTime);
                    break;
                case QuickEchoScheduleTerminalKind.TodoCreate:
                    var todoTitle = NormalizedOptional(item.TodoCreatePayload?.Title) ?? "待办";
                    yield return prefix + "待办：" + todoTitle;
                    break;
                default:
                    var reason = NormalizedOptional(item.Reason) ?? "结果不可执行";
                    yield return prefix + "失败：" + reason;
                    break;
            }
        }
    }

    private static string DescribeBatchTitle(IReadOnlyList<QuickEchoScheduleBatchItemPayload> items)
    {
        var first = items.Count > 0
            ? NormalizedOptional(items[0].CalendarCreatePayload?.Title) ?? NormalizedOptional(items[0].TodoCreatePayload?.Title)
            : null;
        if (first is null)
        {
            return "批量安排 " + items.Count + " 项";
        }
        if (items.Count > 1)
        {
            return first + " 等 " + items.Count + " 项";
        }
        return first;
    }

    /// <summary>
    /// Trims the value and maps null, empty and whitespace-only input to null.
    /// </summary>
    private static string? NormalizedOptional(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }
}
