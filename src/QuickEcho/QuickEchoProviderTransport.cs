/*
 * Sends chat requests with a bearer token to a configurable endpoint, in one of two ways. The
 * streaming path reads server-sent event lines, joins the text deltas and hands the growing text
 * to an optional callback. The tool path sends one non-streaming request carrying tool definitions
 * and prior turns, then parses the reply text and any tool calls. Both paths share the request
 * builder, the user-content builder and the error summariser. Failures surface as
 * QuickEchoProviderTransportException, whose Kind here is "invalid_endpoint", "http_error" or
 * "empty_result".
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace PeldeNor.QuickEcho;

/// <summary>
/// Input for the streaming call; when ClipboardImageDataUrl is null or whitespace the user message
/// is sent as a plain string.
/// </summary>
public sealed record QuickEchoProviderTextOnlyInput(
    string ProviderEndpoint,
    string AuthGrant,
    string ModelAlias,
    bool EnableSearch,
    bool EnableThinking,
    string SystemPrompt,
    string UserText,
    string? ClipboardImageDataUrl = null);

/// <summary>
/// StatusCode is set only for the "http_error" kind; the other kinds thrown in this file leave it
/// null.
/// </summary>
public sealed class QuickEchoProviderTransportException : Exception
{
    public string Kind { get; }
    public int? StatusCode { get; }

    public QuickEchoProviderTransportException(string kind, string message, int? statusCode = null) : base(message)
    {
        Kind = kind;
        StatusCode = statusCode;
    }
}

public sealed class QuickEchoProviderTransport
{
    private readonly HttpClient _http;

    /// <summary>
    /// When no client is passed, a new HttpClient is created and kept for the life of this
    /// instance.
    /// </summary>
    public QuickEchoProviderTransport(HttpClient? http = null)
    {
        _http = http ?? new HttpClient();
    }

    /// <summary>
    /// Returns the whole trimmed answer once the stream ends or sends "[DONE]". onChunk receives
    /// the full text so far, not just the newest delta. Throws "empty_result" when no content
    /// arrived.
    /// </summary>
    public async Task<string> RunTextOnlyConversationAsync(QuickEchoProviderTextOnlyInput input, CancellationToken ct, Action<string>? onChunk = null)
    {
        var endpoint = input.ProviderEndpoint;
        var authGrant = input.AuthGrant;
        var body = new Dictionary<string, object?>
        {
            ["model"] = input.ModelAlias,
            ["stream"] = true,
            ["enable_search"] = input.EnableSearch,
            ["enable_thinking"] = input.EnableThinking,
            ["messages"] = new object[]
            {
                new Dictionary<string, object?>
                {
                    ["role"] = "system",
                    ["content"] = input.SystemPrompt
                },
                new Dictionary<string, object?>
                {
                    ["role"] = "user",
                    ["content"] = BuildUserContent(input.UserText, input.ClipboardImageDataUrl)
                }
            }
        };
        // BuildRequest throws "invalid_endpoint" before any network traffic when the endpoint is
        // not an absolute URI.
        using var req = BuildRequest(endpoint, authGrant, body);
        req.Headers.Accept.ParseAdd("text/event-stream");
        // ResponseHeadersRead returns as soon as the headers arrive, so events can be read from
        // the body while the provider is still writing it.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var errText = await SummarizeErrorAsync(resp, ct).ConfigureAwait(false);
            throw new QuickEchoProviderTransportException("http_error", errText, (int)resp.StatusCode);
        }
        var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var s = stream;
        using var reader = new StreamReader(s, Encoding.UTF8);
        var accumulated = new StringBuilder();
        // Blank separator lines and lines not starting with "data:" give a null payload and are
        // skipped.
        while (!reader.EndOfStream)
        {
            ct.ThrowIfCancellationRequested();
            var raw = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            var payload = SseDataPayload(raw);
            if (payload is null) continue;
            if (payload == "[DONE]") break;
            var delta = ExtractStreamDelta(payload);
            if (string.IsNullOrEmpty(delta)) continue;
            accumulated.Append(delta);
            // Example: deltas "Hel" then "lo" call onChunk with "Hel" and then "Hello".
            onChunk?.Invoke(accumulated.ToString());
        }
        // Only the final result is trimmed; text passed to onChunk keeps its surrounding
        // whitespace.
        var result = accumulated.ToString().Trim();
        if (result.Length == 0)
            throw new QuickEchoProviderTransportException("empty_result", "provider 返回为空");
        return result;
    }

    /// <summary>
    /// Non-streaming call whose messages go system, user, history, then tool replies. The reply is
    /// returned as output text plus parsed tool calls. A success body that is not valid JSON makes
    /// JsonDocument.Parse throw a JsonException, which is not wrapped.
    /// </summary>
    public async Task<QuickEchoProviderToolConversationResult> RunToolConversationAsync(QuickEchoProviderToolConversationInput input, CancellationToken ct)
    {
        var messages = new List<Dictionary<string, object?>>
        {
            new() { ["role"] = "system", ["content"] = input.SystemPrompt },
            new() { ["role"] = "user", ["content"] = BuildUserContent(input.UserText, input.ClipboardImageDataUrl) }
        };
        // History holds the assistant's tool-call messages of this request, so they and then the
        // tool replies follow the user message in the order the chat protocol pairs them.
        messages.AddRange(input.HistoryMessages);
        messages.AddRange(input.ToolMessages);
        var body = new Dictionary<string, object?>
        {
            ["model"] = input.ModelAlias,
            ["stream"] = false,
            ["enable_search"] = input.EnableSearch,
            ["enable_thinking"] = input.EnableThinking,
            ["messages"] = messages,
            ["tools"] = input.Tools,
            ["tool_choice"] = "auto"
        };
        using var req = BuildRequest(input.ProviderEndpoint, input.AuthGrant, body);
        // The error body is read here too, so SummarizeErrorText can use it without a second read.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new QuickEchoProviderTransportException("http_error", SummarizeErrorText(text, (int)resp.StatusCode), (int)resp.StatusCode);
        using var doc = JsonDocument.Parse(text);
        return new QuickEchoProviderToolConversationResult(
            ExtractOutputText(doc.RootElement),
            ExtractToolCalls(doc.RootElement));
    }

    /// <summary>
    /// The body is serialised with default System.Text.Json options, so dictionary keys go out
    /// exactly as written.
    /// </summary>
    private static HttpRequestMessage BuildRequest(string endpoint, string authGrant, Dictionary<string, object?> body)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            throw new QuickEchoProviderTransportException("invalid_endpoint", "provider endpoint 无效");
        var req = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", authGrant) },
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        return req;
    }

    /// <summary>
    /// With an image the content becomes a two-part array, text first and then an image_url part
    /// whose url is the data URL.
    /// </summary>
    private static object BuildUserContent(string userText, string? clipboardImageDataUrl)
    {
        if (string.IsNullOrWhiteSpace(clipboardImageDataUrl))
            return userText;
        return new object[]
        {
            new Dictionary<string, object?> { ["type"] = "text", ["text"] = userText },
            new Dictionary<string, object?> { ["type"] = "image_url", ["image_url"] = new Dictionary<string, object?> { ["url"] = clipboardImageDataUrl } }
        };
    }

    /// <summary>
    /// Example: "data: {\"a\":1}" gives "{\"a\":1}". The prefix match is ordinal and
    /// case-sensitive.
    /// </summary>
    private static string? SseDataPayload(string? line)
    {
        if (line is null || !line.StartsWith("data:", StringComparison.Ordinal)) return null;
        return line[5..].Trim();
    }

    /// <summary>
    /// Reads only choices[0].delta.content. Malformed JSON, a missing "delta" or a non-array
    /// "choices" throws inside the try and yields null, so one bad event is skipped instead of
    /// ending the stream.
    /// </summary>
    private static string? ExtractStreamDelta(string payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            if (!root.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0) return null;
            var first = choices[0];
            var deltaEl = first.GetProperty("delta");
            if (!deltaEl.TryGetProperty("content", out var contentEl)) return null;
            return contentEl.ValueKind == JsonValueKind.String ? contentEl.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    private static async Task<string> SummarizeErrorAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return SummarizeErrorText(text, (int)resp.StatusCode);
    }

    /// <summary>
    /// Order of choice: an empty or whitespace body gives "provider_http_{status}"; otherwise a
    /// string "message" is used, then a string "detail"; otherwise the raw text, cut to 240
    /// characters. Example: a 502 with an empty body gives "provider_http_502".
    /// </summary>
    private static string SummarizeErrorText(string text, int statusCode)
    {
        if (string.IsNullOrWhiteSpace(text)) return $"provider_http_{statusCode}";
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                return msg.GetString() ?? $"provider_http_{statusCode}";
            if (doc.RootElement.TryGetProperty("detail", out var det) && det.ValueKind == JsonValueKind.String)
                return det.GetString() ?? $"provider_http_{statusCode}";
        }
        catch (JsonException)
        {
            // body 不是 JSON：直接截断原文返回。
        }
        // A JSON body with neither field also lands here and is returned as raw text.
        return text.Length > 240 ? text[..240] : text;
    }

    /// <summary>
    /// Prefers choices[0].message.content, even when it is empty, and falls back to a top-level
    /// string "output_text". Returns "" when neither exists.
    /// </summary>
    private static string ExtractOutputText(JsonElement root)
    {
        if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
        {
            var first = choices[0];
            if (first.TryGetProperty("message", out var message) && message.TryGetProperty("content", out var content))
                return ExtractMessageText(content);
        }
        if (root.TryGetProperty("output_text", out var outputText) && outputText.ValueKind == JsonValueKind.String)
            return outputText.GetString()?.Trim() ?? "";
        return "";
    }

    /// <summary>
    /// String content is trimmed. For array content the non-blank "text" parts are trimmed and
    /// joined with newlines, and any other kind gives "".
    /// </summary>
    private static string ExtractMessageText(JsonElement content)
    {
        if (content.ValueKind == JsonValueKind.String) return content.GetString()?.Trim() ?? "";
        if (content.ValueKind != JsonValueKind.Array) return "";
        var parts = new List<string>();
        foreach (var item in content.EnumerateArray())
        {
            if (item.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(text.GetString()))
                parts.Add(text.GetString()!.Trim());
        }
        return string.Join("\n", parts).Trim();
    }

    /// <summary>
    /// Reads tool_calls from choices[0].message only. It returns an empty list when any step along
    /// that path is missing.
    /// </summary>
    private static IReadOnlyList<QuickEchoProviderToolCall> ExtractToolCalls(JsonElement root)
    {
        var calls = new List<QuickEchoProviderToolCall>();
        if (!root.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
            return calls;
        var first = choices[0];
        if (!first.TryGetProperty("message", out var message) || !message.TryGetProperty("tool_calls", out var toolCallsEl) || toolCallsEl.ValueKind != JsonValueKind.Array)
            return calls;
        var idx = 0;
        foreach (var item in toolCallsEl.EnumerateArray())
        {
            // idx counts every array item, skipped ones included, so a generated id reflects
            // position: a third item with no id becomes "tool_3".
            idx++;
            if (!item.TryGetProperty("function", out var fn)) continue;
            var name = fn.TryGetProperty("name", out var nameEl) ? nameEl.GetString()?.Trim() ?? "" : "";
            if (name.Length == 0) continue;
            // Missing or empty arguments become "{}", so callers always get a JSON object string
            // to parse.
            var args = fn.TryGetProperty("arguments", out var argsEl) ? argsEl.GetString()?.Trim() ?? "{}" : "{}";
            var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString()?.Trim() ?? "" : "";
            calls.Add(new QuickEchoProviderToolCall(id.Length == 0 ? $"tool_{idx}" : id, name, args.Length == 0 ? "{}" : args));
        }
        return calls;
    }
}
