/*
 * Contract for running a prepared schedule context asynchronously with a trace id.
 */
namespace PeldeNor.QuickEcho;

public interface IQuickEchoScheduleExecutor
{
    Task<QuickEchoScheduleExecutionResult> ExecuteAsync(
        QuickEchoSchedulePreparedContext prepared,
        string traceId,
        CancellationToken ct);
}
