using System.Collections.Generic;

namespace PeldeNor.QuickEcho;

public sealed record QuickEchoScheduleBatchItemPayload(
    string Id,
    QuickEchoScheduleTerminalKind TerminalKind,
    QuickEchoScheduleCalendarPayload CalendarCreatePayload,
    QuickEchoScheduleTodoPayload TodoCreatePayload,
    string Reason,
    string SourceClause);

public sealed record QuickEchoScheduleBatchPayload(
    IReadOnlyList<QuickEchoScheduleBatchItemPayload> Items);

public sealed record QuickEchoScheduleExecutionResult(
    QuickEchoScheduleTerminalKind TerminalKind,
    QuickEchoScheduleCalendarPayload CalendarCreatePayload,
    QuickEchoScheduleTodoPayload TodoCreatePayload,
    QuickEchoScheduleBatchPayload ScheduleBatchPayload,
    QuickEchoScheduleRuntimeTrace Trace,
    string UserFacingTitle,
    string UserFacingDetailText)
{
    /// <summary>
    /// Any kind other than Rejected counts as success, so a newly added enum member is treated as
    /// success unless this check changes.
    /// </summary>
    public bool IsSuccess => TerminalKind != QuickEchoScheduleTerminalKind.Rejected;
}
