using System.Text.Json;

namespace PeldeNor.QuickEcho;

/// <summary>
/// Reads the model's terminal tool call into a schedule execution, and supplies the repair steps
/// of the tool-contract flow: which failures earn a retry, the reason told to the model, the
/// patched system prompt, and the to-do fallback when both attempts break the contract.
/// </summary>
public static class QuickEchoScheduleProviderRepair
{
    private const string PlannerMode = "provider_tools";
    private const string InvalidReason = "tool_contract_invalid";

    /// <summary>The execution of the last terminal call, or null when its arguments are invalid.</summary>
    public static QuickEchoScheduleExecutionResult? ParseProviderExecution(
        IReadOnlyList<QuickEchoProviderToolCall> toolCalls,
        string providerText,
        QuickEchoSchedulePreparedContext prepared)
    {
        var call = toolCalls.LastOrDefault(c => QuickEchoScheduleTerminalKindWire.FromWire(c.Name) != QuickEchoScheduleTerminalKind.Rejected);
        if (call is null) return null;
        JsonElement args;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(call.ArgumentsJson) ? "{}" : call.ArgumentsJson);
            args = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
        if (args.ValueKind != JsonValueKind.Object) return null;

        var kind = QuickEchoScheduleTerminalKindWire.FromWire(call.Name);
        switch (kind)
        {
            case QuickEchoScheduleTerminalKind.CalendarCreate:
                return ParseCalendar(args, prepared) is { } calendar
                    ? QuickEchoScheduleScene2Pipeline.BuildExecution(kind, calendar, null, null, prepared, PlannerMode, providerText, null)
                    : null;
            case QuickEchoScheduleTerminalKind.TodoCreate:
                return ParseTodo(args, prepared) is { } todo
                    ? QuickEchoScheduleScene2Pipeline.BuildExecution(kind, null, todo, null, prepared, PlannerMode, providerText, null)
                    : null;
            default:
                if (!args.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return null;
                var parsed = new List<QuickEchoScheduleBatchItemPayload>();
                foreach (var item in items.EnumerateArray())
                {
                    parsed.Add(ParseBatchItem(item, parsed.Count, prepared));
                }
                return parsed.Count == 0
                    ? null
                    : QuickEchoScheduleScene2Pipeline.BuildExecution(kind, null, null, new QuickEchoScheduleBatchPayload(parsed), prepared, PlannerMode, providerText, null);
        }
    }

    public static string BuildPatchedSystemPrompt(string systemPrompt, string repairReason) =>
        systemPrompt.TrimEnd() + "\n\n" +
        "上一次输出不符合工具合同（原因：" + repairReason + "）。" +
        "这一次必须只调用一个终结工具：calendar_create、todo_create 或 schedule_batch_plan，放在最后；" +
        "参数必须是合法 JSON，时间用带时区的 ISO 8601；有明确日期的进日程，没有具体日期的进待办，不得只回复文字。";

    /// <summary>The spoken sentence kept as a to-do, so the request is never lost.</summary>
    public static QuickEchoScheduleExecutionResult BuildTodoFallbackExecution(QuickEchoSchedulePreparedContext prepared)
    {
        var raw = prepared.RawTranscript.Trim();
        var title = QuickEchoScheduleTemporalPreprocessor.ExtractTitle(raw);
        var todo = new QuickEchoScheduleTodoPayload(title.Length == 0 ? raw : title, null, raw, null);
        return QuickEchoScheduleScene2Pipeline.BuildExecution(
            QuickEchoScheduleTerminalKind.TodoCreate, null, todo, null, prepared, "todo_fallback", null, null);
    }

    /// <summary>Only invalid tool arguments are worth a repaired retry; a success is not.</summary>
    public static bool IsRepairable(QuickEchoScheduleExecutionResult execution) =>
        !execution.IsSuccess && execution.Trace.RepairFailureReason == InvalidReason;

    /// <summary>The reason told to the model, naming the tool whose call was invalid.</summary>
    public static string NormalizeRepairReason(QuickEchoScheduleExecutionResult execution, string toolName)
    {
        var reason = string.IsNullOrWhiteSpace(execution.Trace.RepairFailureReason) ? InvalidReason : execution.Trace.RepairFailureReason.Trim();
        var tool = string.IsNullOrWhiteSpace(toolName) ? "unknown_tool" : toolName.Trim();
        return tool + ":" + reason;
    }

    private static QuickEchoScheduleBatchItemPayload ParseBatchItem(JsonElement item, int index, QuickEchoSchedulePreparedContext prepared)
    {
        var id = "item_" + (index + 1);
        var wire = Text(item, "targetKind") ?? Text(item, "kind") ?? Text(item, "tool") ?? "";
        var clause = Text(item, "sourceClause") ?? "";
        var kind = wire.ToLowerInvariant() switch
        {
            "calendar" => QuickEchoScheduleTerminalKind.CalendarCreate,
            "todo" => QuickEchoScheduleTerminalKind.TodoCreate,
            _ => QuickEchoScheduleTerminalKindWire.FromWire(wire),
        };
        if (item.ValueKind == JsonValueKind.Object && kind == QuickEchoScheduleTerminalKind.CalendarCreate && ParseCalendar(item, prepared) is { } calendar)
            return new QuickEchoScheduleBatchItemPayload(id, kind, calendar, null!, "", clause);
        if (item.ValueKind == JsonValueKind.Object && kind == QuickEchoScheduleTerminalKind.TodoCreate && ParseTodo(item, prepared) is { } todo)
            return new QuickEchoScheduleBatchItemPayload(id, kind, null!, todo, "", clause);
        return new QuickEchoScheduleBatchItemPayload(id, QuickEchoScheduleTerminalKind.Rejected, null!, null!, InvalidReason, clause);
    }

    private static QuickEchoScheduleCalendarPayload? ParseCalendar(JsonElement args, QuickEchoSchedulePreparedContext prepared)
    {
        var start = QuickEchoTemporalFormatter.ParseIsoDate(Text(args, "startAtIso") ?? "", prepared.TimeZone);
        if (start is null) return null;
        var allDay = args.TryGetProperty("allDay", out var allDayEl) && allDayEl.ValueKind == JsonValueKind.True;
        var end = QuickEchoTemporalFormatter.ParseIsoDate(Text(args, "endAtIso") ?? "", prepared.TimeZone);
        if (end is null || end <= start) end = allDay ? new DateTimeOffset(start.Value.Date.AddDays(1), start.Value.Offset) : start.Value.AddHours(1);
        var title = Text(args, "title") ?? QuickEchoScheduleTemporalPreprocessor.ExtractTitle(prepared.RawTranscript);
        if (string.IsNullOrWhiteSpace(title)) return null;

        var fallbackRule = Text(args, "recurrenceFreq")?.ToLowerInvariant() switch
        {
            "weekly" => "FREQ=WEEKLY",
            "monthly" => "FREQ=MONTHLY",
            "yearly" => "FREQ=YEARLY",
            _ => null,
        };
        // The spoken recurrence (每天, 每周三) wins over the model's coarse frequency.
        var rule = prepared.RawTranscript.Contains('每')
            ? QuickEchoScheduleTemporalPreprocessor.CanonicalRecurrenceRuleText(prepared.RawTranscript, fallbackRule)
            : fallbackRule;
        return new QuickEchoScheduleCalendarPayload(
            title.Trim(),
            start.Value.ToString("yyyy-MM-ddTHH:mm:sszzz"),
            end.Value.ToString("yyyy-MM-ddTHH:mm:sszzz"),
            allDay,
            rule ?? "",
            Text(args, "location"),
            Text(args, "description"));
    }

    private static QuickEchoScheduleTodoPayload? ParseTodo(JsonElement args, QuickEchoSchedulePreparedContext prepared)
    {
        var title = Text(args, "title") ?? QuickEchoScheduleTemporalPreprocessor.ExtractTitle(prepared.RawTranscript);
        if (string.IsNullOrWhiteSpace(title)) return null;
        return new QuickEchoScheduleTodoPayload(title.Trim(), Text(args, "dueAtIso"), Text(args, "contentText"), Text(args, "timeHintText"));
    }

    private static string? Text(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(el.GetString())
            ? el.GetString()!.Trim()
            : null;
}
