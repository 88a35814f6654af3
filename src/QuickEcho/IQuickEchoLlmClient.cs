/*
 * Contract for a cancellable, text-only LLM call that returns a string and accepts an optional
 * per-chunk callback.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PeldeNor.QuickEcho;

public interface IQuickEchoLlmClient
{
    Task<string> RunTextOnlyAsync(
        QuickEchoLlmRequest request,
        CancellationToken ct,
        Action<string>? onChunk = null);
}
