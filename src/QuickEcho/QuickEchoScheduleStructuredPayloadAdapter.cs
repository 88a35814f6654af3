/*
 * Turns provider tool calls and text into an execution result through the repair parser, and falls
 * back to a Rejected result with reason "tool_contract_invalid" and the provider text kept as
 * model output when parsing yields null.
 */
using System.Collections.Generic;

namespace PeldeNor.QuickEcho;

public static class QuickEchoScheduleStructuredPayloadAdapter
{
    public static QuickEchoScheduleExecutionResult Adapt(
        IReadOnlyList<QuickEchoProviderToolCall> toolCalls,
        string providerText,
        QuickEchoSchedulePreparedContext prepared,
        string plannerMode)
    {
        var parsed = QuickEchoScheduleProviderRepair.ParseProviderExecution(toolCalls, providerText, prepared);
        return parsed ?? QuickEchoScheduleScene2Pipeline.BuildProviderFailureExecution(prepared, plannerMode, "tool_contract_invalid", providerText);
    }
}
