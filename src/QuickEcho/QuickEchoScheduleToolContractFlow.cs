using System.Text.Json;
using PeldeNor.Network;

namespace PeldeNor.QuickEcho;

public static class QuickEchoScheduleToolContractFlow
{
    public static async Task<QuickEchoScheduleExecutionResult> ExecuteAsync(
        QuickEchoSchedulePreparedContext prepared,
        LlmDispatchCandidate candidate,
        QuickEchoProviderTransport providerTransport,
        CancellationToken ct)
    {
        var first = await ExecuteAttemptAsync(
            prepared,
            prepared.SystemPromptText,
            candidate,
            providerTransport,
            "provider_tools",
            ct).ConfigureAwait(false);
        // Success and TerminalFail both end the flow; only ContractViolation carries a repair
        // reason into the patched prompt.
        if (first.Kind is AttemptKind.Success or AttemptKind.TerminalFail)
        {
            return first.Result;
        }

        var repairedSystemPrompt = QuickEchoScheduleProviderRepair.BuildPatchedSystemPrompt(
            prepared.SystemPromptText,
            first.RepairReason);
        var repaired = await ExecuteAttemptAsync(
            prepared,
            repairedSystemPrompt,
            candidate,
            providerTransport,
            "provider_tools_repair",
            ct).ConfigureAwait(false);
        if (repaired.Kind is AttemptKind.Success or AttemptKind.TerminalFail)
        {
            return repaired.Result;
        }

        return QuickEchoScheduleProviderRepair.BuildTodoFallbackExecution(prepared);
    }

    private static async Task<AttemptOutcome> ExecuteAttemptAsync(
        QuickEchoSchedulePreparedContext prepared,
        string systemPrompt,
        LlmDispatchCandidate candidate,
        QuickEchoProviderTransport providerTransport,
        string plannerMode,
        CancellationToken ct)
    {
        // These two lists grow across rounds, so the second request includes the first round's
        // snapshot calls and their results.
        var assistantHistory = new List<Dictionary<string, object?>>();
        var toolMessages = new List<Dictionary<string, object?>>();
        var userText = "transcript:\n" + prepared.ModelInputText.Trim();
        var tools = BuildToolSchemas();

        // Two rounds let the model read snapshots once and then call a terminal tool; a second
        // snapshot-only round falls through to "no_terminal_tool".
        for (var round = 0; round < 2; round++)
        {
            var result = await providerTransport.RunToolConversationAsync(
                new QuickEchoProviderToolConversationInput(
                    candidate.Endpoint,
                    candidate.AuthGrant,
                    candidate.Model,
                    EnableSearch: false,
                    EnableThinking: false,
                    systemPrompt,
                    userText,
                    assistantHistory,
                    toolMessages,
                    tools,
                    null),
                ct).ConfigureAwait(false);

            if (result.ToolCalls.Count == 0)
            {
                // A text-only reply is a violation; the exact reply "NOT_CALENDAR" gets its own
                // reason code for the repair prompt.
                return ContractViolation(
                    prepared,
                    plannerMode,
                    result.Text,
                    result.Text.Trim() == "NOT_CALENDAR" ? "not_calendar_forbidden" : "no_tool_call");
            }

            // Validation runs before any call is handled, so one bad call rejects the whole round,
            // including valid snapshot calls before it.
            var validationError = ValidateToolCallSequence(result.ToolCalls);
            if (validationError is not null)
            {
                return ContractViolation(prepared, plannerMode, result.Text, validationError);
            }

            var nextToolMessages = new List<Dictionary<string, object?>>();
            foreach (var call in result.ToolCalls)
            {
                switch (call.Name)
                {
                    case "read_notes_snapshot":
                        // Snapshot tools always answer "[]", whatever limit or days argument the
                        // model passes.
                        nextToolMessages.Add(BuildToolMessage(call.Id, call.Name, "[]"));
                        continue;
                    case "read_calendar_snapshot":
                        nextToolMessages.Add(BuildToolMessage(call.Id, call.Name, "[]"));
                        continue;
                    case "calendar_create":
                    case "todo_create":
                    case "schedule_batch_plan":
                        // The adapter receives only this terminal call and the reply text, not the
                        // earlier snapshot calls.
                        var execution = QuickEchoScheduleStructuredPayloadAdapter.Adapt(
                            [call],
                            result.Text,
                            prepared,
                            plannerMode);
                        if (execution.IsSuccess)
                        {
                            return new AttemptOutcome(AttemptKind.Success, execution, string.Empty);
                        }

                        // A repairable failure becomes a ContractViolation so that ExecuteAsync
                        // can retry with a patched prompt; any other failure stops the flow.
                        if (QuickEchoScheduleProviderRepair.IsRepairable(execution))
                        {
                            return new AttemptOutcome(
                                AttemptKind.ContractViolation,
                                execution,
                                QuickEchoScheduleProviderRepair.NormalizeRepairReason(execution, call.Name));
                        }

                        return new AttemptOutcome(AttemptKind.TerminalFail, execution, string.Empty);
                    default:
                        return ContractViolation(prepared, plannerMode, result.Text, "unsupported_tool");
                }
            }

            // Reached only when every call in the round was a snapshot call; the calls and their
            // "[]" results are kept for the next request.
            assistantHistory.Add(BuildAssistantToolCallMessage(result.ToolCalls));
            toolMessages.AddRange(nextToolMessages);
        }

        // No model text is passed here, because the last round produced tool calls rather than a
        // usable reply.
        return ContractViolation(prepared, plannerMode, null, "no_terminal_tool");
    }

    /// <summary>
    /// Builds the failure execution through the pipeline and reuses the reason code as the repair
    /// reason.
    /// </summary>
    private static AttemptOutcome ContractViolation(
        QuickEchoSchedulePreparedContext prepared,
        string plannerMode,
        string? modelOutputText,
        string reason)
        => new(
            AttemptKind.ContractViolation,
            QuickEchoScheduleScene2Pipeline.BuildProviderFailureExecution(prepared, plannerMode, reason, modelOutputText),
            reason);

    private static string? ValidateToolCallSequence(IReadOnlyList<QuickEchoProviderToolCall> calls)
    {
        var terminalCount = 0;
        int? terminalIndex = null;
        for (var i = 0; i < calls.Count; i++)
        {
            var name = calls[i].Name;
            if (IsTerminalTool(name))
            {
                terminalCount++;
                terminalIndex = i;
                continue;
            }

            if (!IsSnapshotTool(name))
            {
                return "unsupported_tool";
            }
        }

        if (terminalCount > 1)
        {
            return "multiple_terminal_tools";
        }

        if (terminalIndex.HasValue && terminalIndex.Value < calls.Count - 1)
        {
            return "trailing_tool_after_terminal";
        }

        return null;
    }

    /// <summary>
    /// Echoes the model's calls in function-call form, with the arguments left as the raw JSON
    /// string the model sent.
    /// </summary>
    private static Dictionary<string, object?> BuildAssistantToolCallMessage(IReadOnlyList<QuickEchoProviderToolCall> calls)
    {
        var toolCalls = new List<Dictionary<string, object?>>();
        foreach (var call in calls)
        {
            toolCalls.Add(new Dictionary<string, object?>
            {
                ["id"] = call.Id,
                ["type"] = "function",
                ["function"] = new Dictionary<string, object?>
                {
                    ["name"] = call.Name,
                    ["arguments"] = call.ArgumentsJson
                }
            });
        }

        return new Dictionary<string, object?>
        {
            ["role"] = "assistant",
            ["tool_calls"] = toolCalls
        };
    }

    /// <summary>
    /// The tool_call_id ties each result to the call id the model issued.
    /// </summary>
    private static Dictionary<string, object?> BuildToolMessage(string toolCallId, string toolName, string content)
        => new()
        {
            ["role"] = "tool",
            ["tool_call_id"] = toolCallId,
            ["name"] = toolName,
            ["content"] = content
        };

    private static bool IsTerminalTool(string name)
        => name is "calendar_create" or "todo_create" or "schedule_batch_plan";

    private static bool IsSnapshotTool(string name)
        => name is "read_notes_snapshot" or "read_calendar_snapshot";

    /// <summary>
    /// Every parameters object forbids extra properties but lists no required fields, so any
    /// argument may be left out. The descriptions are Chinese, model-facing text, and the items
    /// array has no item schema.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, object?>> BuildToolSchemas()
        =>
        [
            MakeTool(
                "read_notes_snapshot",
                "读取本地最新的只读笔记摘要。",
                Obj(("limit", Obj(("type", "integer"), ("minimum", 1), ("maximum", 10))))),
            MakeTool(
                "read_calendar_snapshot",
                "读取本地只读日历摘要。",
                Obj(("days", Obj(("type", "integer"), ("minimum", 1), ("maximum", 7))))),
            MakeTool(
                "calendar_create",
                "创建一条本地单次日程。",
                Obj(
                    ("title", Obj(("type", "string"))),
                    ("startAtIso", Obj(("type", "string"))),
                    ("endAtIso", Obj(("type", "string"))),
                    ("allDay", Obj(("type", "boolean"))),
                    ("location", Obj(("type", "string"))),
                    ("description", Obj(("type", "string"))),
                    ("recurrenceFreq", Obj(("type", "string"), ("enum", new[] { "weekly", "monthly", "yearly" }))))),
            MakeTool(
                "todo_create",
                "创建一条本地待办。",
                Obj(
                    ("title", Obj(("type", "string"))),
                    ("contentText", Obj(("type", "string"))),
                    ("timeHintText", Obj(("type", "string"))))),
            MakeTool(
                "schedule_batch_plan",
                "一次输入包含多个安排项时，输出 items 数组。",
                Obj(("items", Obj(("type", "array")))))
        ];

    private static Dictionary<string, object?> MakeTool(
        string name,
        string description,
        Dictionary<string, object?> properties)
        => new()
        {
            ["type"] = "function",
            ["function"] = new Dictionary<string, object?>
            {
                ["name"] = name,
                ["description"] = description,
                ["parameters"] = new Dictionary<string, object?>
                {
                    ["type"] = "object",
                    ["properties"] = properties,
                    ["additionalProperties"] = false
                }
            }
        };

    /// <summary>
    /// Builds a dictionary from key-value pairs; a repeated key keeps the last value.
    /// </summary>
    private static Dictionary<string, object?> Obj(params (string Key, object? Value)[] pairs)
    {
        var dict = new Dictionary<string, object?>();
        foreach (var (key, value) in pairs)
        {
            dict[key] = value;
        }

        return dict;
    }

    /// <summary>
    /// RepairReason is empty for Success and TerminalFail, and only ExecuteAsync reads it, after a
    /// ContractViolation.
    /// </summary>
    private sealed record AttemptOutcome(
        AttemptKind Kind,
        QuickEchoScheduleExecutionResult Result,
        string RepairReason);

    private enum AttemptKind
    {
        Success,
        ContractViolation,
        TerminalFail
    }
}
