/*
 * Carries out the retry bubble's side effects against the live app. Text insertion goes through a
 * text-insert adapter, and turn cancellation is sent on the recording lifecycle bus as an abort
 * event with an empty trace id. A producer stop is handed to the process-wide
 * RetryBubbleProducerStop hook.
 */
using System.Threading.Tasks;
using PeldeNor.TextInsert;

namespace PeldeNor.Dictation;

public sealed class LiveRetryBubbleEffectPort : IRetryBubbleEffectPort
{
    private readonly RecordingLifecycleBus _bus;
    private readonly TextInsertBridgeAdapter _inserter;

    public LiveRetryBubbleEffectPort(RecordingLifecycleBus bus, TextInsertBridgeAdapter? inserter = null)
    {
        _bus = bus;
        // Without an injected adapter, one is built on the same bus.
        _inserter = inserter ?? new TextInsertBridgeAdapter(bus);
    }

    public Task<InsertOutcome> InsertAsync(string text, string logicalTurnId, string attemptTurnId, string traceId)
        => _inserter.InsertAsyncOutcomeAsync(text, logicalTurnId, attemptTurnId, traceId);

    public void CancelTurn(string turnId, string rootTurnId, string reason, long atMs)
        => _bus.Emit(new AbortEvent(new AbortPayload(turnId, rootTurnId, reason, atMs, TraceId: "")));

    public void StopProducer(string logicalTurnId, string reason)
        => RetryBubbleProducerStop.Invoke(logicalTurnId, reason);
}
