/*
 * Sends a Quick Echo prompt to server-chosen model candidates one at a time, in the order
 * returned, and stops at the first one that answers. Each attempt is timed, and its outcome is
 * reported through ApiClient with the candidate id and trace id, then logged. Cancellation is not
 * caught and ends the loop at once; any other error moves on to the next candidate. If no
 * candidate succeeds, including when the list is empty, a QuickEchoLlmException is thrown that
 * wraps the last error, which may be null.
 */
using System.Diagnostics;
using PeldeNor.Network;
using PeldeNor.Util;

namespace PeldeNor.QuickEcho;

/// <summary>Input for a Quick Echo LLM call.</summary>
/// <param name="SlotId">本地槽位标识。</param>
/// <param name="TraceId">调用链追踪标识，透传给服务端。</param>
/// <param name="SystemPrompt">用户当前生效的提示词。</param>
/// <param name="UserText">用户消息（含附件）。</param>
/// <param name="ClipboardImageDataUrl">剪贴板图片的 data: URL（可选）。</param>
public sealed record QuickEchoLlmRequest(
    string SlotId,
    string TraceId,
    string SystemPrompt,
    string UserText,
    string? ClipboardImageDataUrl = null);

/// <summary>
/// 把 <see cref="ApiClient.ResolveLlmDispatchAsync"/> 拿到的服务端候选逐个尝试,
/// 每个候选通过 <see cref="QuickEchoProviderTransport"/> 直接发起调用,
/// 全部失败后抛出 <see cref="QuickEchoLlmException"/>。
/// </summary>
public sealed class QuickEchoDispatchLlmClient : IQuickEchoLlmClient
{
    private readonly ApiClient _apiClient;
    private readonly QuickEchoProviderTransport _transport;

    public QuickEchoDispatchLlmClient(ApiClient apiClient, QuickEchoProviderTransport? transport = null)
    {
        _apiClient = apiClient;
        _transport = transport ?? new QuickEchoProviderTransport(null);
    }

    public async Task<string> RunTextOnlyAsync(QuickEchoLlmRequest request, CancellationToken ct, Action<string>? onChunk = null)
    {
        // Resolution sits outside the try, so its errors reach the caller unwrapped, without a
        // QuickEchoLlmException around them.
        var candidates = await _apiClient.ResolveLlmDispatchAsync(request.TraceId, ct).ConfigureAwait(false);
        Exception? lastError = null;

        foreach (var candidate in candidates)
        {
            var sw = Stopwatch.StartNew();
            // The catch filter lets OperationCanceledException, including TaskCanceledException,
            // escape without a report, so no further candidate is tried.
            try
            {
                var result = await _transport.RunTextOnlyConversationAsync(
                    new QuickEchoProviderTextOnlyInput(
                        candidate.Endpoint,
                        candidate.AuthGrant,
                        candidate.Model,
                        true,
                        false,
                        request.SystemPrompt,
                        request.UserText,
                        request.ClipboardImageDataUrl),
                    ct,
                    onChunk).ConfigureAwait(false);

                sw.Stop();
                // Elapsed milliseconds are cast to int for the report, while the log line uses the
                // raw long value.
                _apiClient.ReportLlmDispatchOutcome(candidate.CandidateId, "success", null, (int)sw.ElapsedMilliseconds, request.TraceId);
                Logger.Info($"win_quick_echo_llm_candidate_success slot_id={request.SlotId} candidate={candidate.CandidateId} rtt_ms={sw.ElapsedMilliseconds}");

                return result;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                sw.Stop();
                // Only the latest error is kept; earlier candidates' errors survive only in the
                // reports and logs.
                lastError = ex;
                _apiClient.ReportLlmDispatchOutcome(candidate.CandidateId, "failure", ErrorCode(ex), (int)sw.ElapsedMilliseconds, request.TraceId);
                Logger.Warn($"win_quick_echo_llm_candidate_fail slot_id={request.SlotId} candidate={candidate.CandidateId} " +
                    $"rtt_ms={sw.ElapsedMilliseconds} reason={ex.Message}");
            }
        }

        throw new QuickEchoLlmException("所有模型候选都未返回可用结果", lastError);
    }

    /// <summary>
    /// Examples: a provider error with status 503 gives "provider_http_503"; one without a status
    /// gives its Kind; an ApiError gives its enum name; anything else gives its type name.
    /// </summary>
    private static string ErrorCode(Exception ex) => ex switch
    {
        QuickEchoProviderTransportException pte => pte.StatusCode is { } status ? $"provider_http_{status}" : pte.Kind,
        ApiError ae => ae.Kind.ToString(),
        _ => ex.GetType().Name,
    };
}

/// <summary>
/// InnerException holds the last candidate's error, which QuickEchoFailureMessageMapper unwraps
/// before choosing a message.
/// </summary>
public sealed class QuickEchoLlmException : Exception
{
    public QuickEchoLlmException(string message, Exception? inner) : base(message, inner) { }
}
