/*
 * Maps each schedule terminal kind to its snake_case wire string and back, and declares a record
 * that carries the transcript stages, prompt and model texts, repair reason and planner mode of
 * one schedule run.
 */
namespace PeldeNor.QuickEcho;

public static class QuickEchoScheduleTerminalKindWire
{
    public static string ToWire(QuickEchoScheduleTerminalKind kind)
        => kind switch
        {
            QuickEchoScheduleTerminalKind.CalendarCreate => "calendar_create",
            QuickEchoScheduleTerminalKind.TodoCreate => "todo_create",
            QuickEchoScheduleTerminalKind.ScheduleBatchPlan => "schedule_batch_plan",
            _ => "rejected"
        };

    /// <summary>
    /// Matching is exact and case-sensitive, so null, different casing or any unknown string yields
    /// Rejected, the same kind ToWire sends to "rejected".
    /// </summary>
    public static QuickEchoScheduleTerminalKind FromWire(string wire)
        => wire switch
        {
            "calendar_create" => QuickEchoScheduleTerminalKind.CalendarCreate,
            "todo_create" => QuickEchoScheduleTerminalKind.TodoCreate,
            "schedule_batch_plan" => QuickEchoScheduleTerminalKind.ScheduleBatchPlan,
            _ => QuickEchoScheduleTerminalKind.Rejected
        };
}

public sealed record QuickEchoScheduleRuntimeTrace(
    string RawTranscript,
    string NormalizedTranscript,
    string ExpandedTranscript,
    string RuntimeContextText,
    string Scene2PromptText,
    string ModelInputText,
    string RepairFailureReason,
    string PlannerMode,
    string ModelOutputText);
