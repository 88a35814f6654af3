/*
 * Tries each LLM dispatch candidate from the API client in the order returned, running the
 * prepared schedule through the tool-contract flow with one shared transport, and reports every
 * attempt back under the same trace id. The first candidate that returns an outcome ends the loop,
 * even when that outcome is a failure; only a thrown exception moves on to the next candidate, and
 * cancellation is never caught.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PeldeNor.Network;

namespace PeldeNor.QuickEcho;

public sealed class QuickEchoDispatchScheduleExecutor : IQuickEchoScheduleExecutor
{
    private readonly ApiClient _apiClient;
    private readonly QuickEchoProviderTransport _transport;

    public QuickEchoDispatchScheduleExecutor(
        ApiClient apiClient,
        QuickEchoProviderTransport? transport = null)
    {
        _apiClient = apiClient;
        // Without an injected transport, one default transport is created here and reused for
        // every candidate and call.
        _transport = transport ?? new QuickEchoProviderTransport(null);
    }

    public async Task<QuickEchoScheduleExecutionResult> ExecuteAsync(
        QuickEchoSchedulePreparedContext prepared,
        string traceId,
        CancellationToken ct)
    {
        var candidates = await _apiClient.ResolveLlmDispatchAsync(traceId, ct).ConfigureAwait(false);
        Exception? lastFailure = null;
        foreach (var candidate in candidates)
        {
            try
            {
                var outcome = await QuickEchoScheduleToolContractFlow
                    .ExecuteAsync(prepared, candidate, _transport, ct)
                    .ConfigureAwait(false);
                _apiClient.ReportLlmDispatchOutcome(
                    candidate.CandidateId,
                    outcome.IsSuccess ? "success" : "failure",
                    errorCode: outcome.IsSuccess ? null : outcome.Trace.RepairFailureReason,
                    traceId: traceId);
                return outcome;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastFailure = ex;
                _apiClient.ReportLlmDispatchOutcome(
                    candidate.CandidateId,
                    "failure",
                    errorCode: ex.GetType().Name,
                    traceId: traceId);
            }
        }

        // Reached when every candidate threw or none was returned; in the latter case lastFailure
        // is null and the fixed reason code is used.
        return QuickEchoScheduleScene2Pipeline.BuildProviderFailureExecution(
            prepared,
            plannerMode: "provider_transport_failure",
            reason: lastFailure?.Message ?? "schedule_scene2_provider_failed",
            modelOutputText: null);
    }
}
