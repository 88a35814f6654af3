/*
 * Fetches the Quick Echo runtime bundle and reads and writes the Quick Echo user settings over
 * HTTP, then turns the JSON responses into typed records. The bundle fetch can send an
 * If-None-Match value, always in quotes, under a 15-second linked timeout, and it reports a 304 as
 * not-modified with no bundle. Both settings calls go through one helper. That helper requires an
 * access token, resends once with a refreshed token on 401 or 403, and turns any final non-200
 * status into an ApiError. The parsers use StringField from the other part of this class, so
 * absent or non-string fields become empty strings and defaults are filled in afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PeldeNor.Util;

namespace PeldeNor.Network;

// APIClient 的 Quick Echo runtime bundle 与设置段：
// - FetchQuickEchoRuntimeBundleAsync: GET /v1/quick-echo/runtime-bundle
//   解析 bundleHash / modelRuntime，支持 If-None-Match → 304。
// - Get/PutQuickEchoSettingsAsync: GET/PUT /v1/settings（翻译目标语言 + 三条个性化指令）。
public partial class ApiClient
{
    // 15s 超时；带 If-None-Match 时服务端可回 304，此时不带新 bundle。
    public async Task<QuickEchoRuntimeBundleFetchOutcome> FetchQuickEchoRuntimeBundleAsync(string? ifNoneMatch, CancellationToken ct = default)
    {
        // The linked source cancels on either the caller's token or the 15-second timer. The same
        // token guards both the send and the body read, so a slow body also counts against the 15
        // seconds.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));
        using var req = new HttpRequestMessage(HttpMethod.Get, BuildUrl("/v1/quick-echo/runtime-bundle"));
        if (!string.IsNullOrEmpty(ifNoneMatch))
        {
            // Example: abc is sent as "abc" with quotes added, and a value that already starts
            // with a double quote is sent unchanged. TryAddWithoutValidation keeps the header
            // parser from rejecting the value's format.
            var etag = ifNoneMatch.StartsWith('"') ? ifNoneMatch : "\"" + ifNoneMatch + "\"";
            req.Headers.TryAddWithoutValidation("If-None-Match", etag);
        }
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, timeoutCts.Token).ConfigureAwait(false);
        // 304 is checked before the 2xx test because it falls outside 200–299 and would otherwise
        // be thrown as an error. Its body is never read.
        if (resp.StatusCode == HttpStatusCode.NotModified)
            return new QuickEchoRuntimeBundleFetchOutcome(true, null);

        var body = await resp.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
        var code = (int)resp.StatusCode;
        // Any other non-2xx status, including other 3xx codes, becomes an ApiError whose kind
        // comes from ToErrorKind; for example, 503 gives ServerError5xx.
        if (code < 200 || code >= 300)
            throw new ApiError("runtime bundle 拉取失败", ToErrorKind(resp.StatusCode), code);
        return new QuickEchoRuntimeBundleFetchOutcome(false, ParseQuickEchoRuntimeBundle(body));
    }

    // 响应可能包在 data 里；bundleHash、modelRuntime.endpoint/modelAlias 缺失即视为坏包。
    // model 缺省时回落到 modelAlias。
    private static QuickEchoRuntimeBundle ParseQuickEchoRuntimeBundle(string body)
    {
        // Malformed JSON throws a JsonException out of the fetch call rather than an ApiError.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // If the root has a data property that is an object, fields are read from it; otherwise
        // they are read from the root, so both wrapped and flat responses parse.
        var data = root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object ? dataEl : root;

        var bundleHash = StringField(data, "bundleHash");
        if (bundleHash.Length == 0)
            throw new ApiError("QuickEcho runtime bundle missing bundleHash", ApiErrorKind.Unknown);

        if (!data.TryGetProperty("modelRuntime", out var runtime) || runtime.ValueKind != JsonValueKind.Object)
            throw new ApiError("QuickEcho runtime bundle missing modelRuntime", ApiErrorKind.Unknown);

        var endpoint = StringField(runtime, "endpoint");
        var modelAlias = StringField(runtime, "modelAlias");
        if (endpoint.Length == 0 || modelAlias.Length == 0)
            throw new ApiError("QuickEcho runtime bundle missing endpoint/modelAlias", ApiErrorKind.Unknown);

        var model = StringField(runtime, "model");
        // revision falls back to 0 when it is absent or not a 32-bit integer. enableSearch and
        // enableThinking are true only for a JSON true, so the string "true" gives false. Example:
        // model "" with modelAlias "alias-a" stores "alias-a" both as the model and as the alias.
        return new QuickEchoRuntimeBundle(
            bundleHash,
            data.TryGetProperty("revision", out var rev) && rev.TryGetInt32(out var revision) ? revision : 0,
            StringField(data, "updatedAtIso"),
            new QuickEchoModelRuntime(
                endpoint,
                model.Length > 0 ? model : modelAlias,
                modelAlias,
                StringField(runtime, "logicalModelAlias"),
                runtime.TryGetProperty("enableSearch", out var search) && search.ValueKind == JsonValueKind.True,
                runtime.TryGetProperty("enableThinking", out var thinking) && thinking.ValueKind == JsonValueKind.True,
                StringField(runtime, "toolSchemaVersion")));
    }

    // ================= Quick Echo settings: GET/PUT /v1/settings =================

    public Task<QuickEchoUserSettings> GetQuickEchoSettingsAsync(CancellationToken ct = default)
        => SendSettingsAsync(HttpMethod.Get, null, ct);

    /// <summary>
    /// Builds a nested object with the target at the top level and the three prompts under
    /// quickEchoCustomPrompts. A null argument is serialized as JSON null rather than left out, and
    /// the response body is parsed as the returned settings.
    /// </summary>
    public Task<QuickEchoUserSettings> PutQuickEchoSettingsAsync(
        string translationTarget, string personalized1, string personalized2, string personalized3,
        CancellationToken ct = default)
    {
        var payload = new Dictionary<string, object?>
        {
            ["quickEchoTranslationTarget"] = translationTarget,
            ["quickEchoCustomPrompts"] = new Dictionary<string, object?>
            {
                ["personalized1"] = personalized1,
                ["personalized2"] = personalized2,
                ["personalized3"] = personalized3,
            },
        };
        return SendSettingsAsync(HttpMethod.Put, payload, ct);
    }

    // 未登录直接拒绝；401/403 经 forceRefresh 钩子刷新后重试一次；
    // 非 200 优先用后端 message，否则给出通用读取/保存失败提示。
    private async Task<QuickEchoUserSettings> SendSettingsAsync(HttpMethod method, Dictionary<string, object?>? payload, CancellationToken ct)
    {
        // The token is read once per call, so a refresh during this call only affects the resend.
        var token = _accessTokenProvider?.Invoke();
        if (string.IsNullOrWhiteSpace(token))
            throw new ApiError("账号未登录，无法读写快捷指令设置", ApiErrorKind.AuthRequired, 401);

        // If no refresh hook exists or it returns a blank token, the original 401 or 403 stays in
        // status and reaches the error branch below with kind AuthExpired.
        var (status, body) = await SendSettingsOnceAsync(token, method, payload, ct).ConfigureAwait(false);
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            var refreshed = _forceRefreshAccessToken is null ? null : await _forceRefreshAccessToken(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(refreshed))
                (status, body) = await SendSettingsOnceAsync(refreshed, method, payload, ct).ConfigureAwait(false);
        }
        if (status != HttpStatusCode.OK)
        {
            // Example: a PUT answered with 500 and no message field produces the generic
            // save-failed text with HTTP 500, and the log tag becomes win_settings_put_fail from
            // the lowercased method name.
            var message = TryParseTopLevelMessage(body)
                ?? $"设置{(method == HttpMethod.Get ? "读取" : "保存")}失败 (HTTP {(int)status})";
            Logger.Warn($"win_settings_{method.Method.ToLowerInvariant()}_fail status={(int)status}");
            throw new ApiError(message, ToErrorKind(status), (int)status);
        }
        return ParseQuickEchoSettings(body);
    }

    /// <summary>
    /// A fresh HttpRequestMessage is built on each call because HttpClient will not send the same
    /// request message twice, and this is what makes the single resend possible. The body is read
    /// for every status so the caller can pull an error message from it.
    /// </summary>
    private async Task<(HttpStatusCode, string)> SendSettingsOnceAsync(string token, HttpMethod method, Dictionary<string, object?>? payload, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, BuildUrl("/v1/settings"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (payload != null)
            req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        var respBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return (resp.StatusCode, respBody);
    }

    // 翻译目标缺省为 "en"；个性化指令缺失时为空串。
    private static QuickEchoUserSettings ParseQuickEchoSettings(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // prompts stays the default JsonElement, of kind Undefined, when the property is absent or
        // not an object. Each read below checks for Object first, because TryGetProperty throws on
        // any other kind.
        var prompts = root.TryGetProperty("quickEchoCustomPrompts", out var promptsEl) && promptsEl.ValueKind == JsonValueKind.Object
            ? promptsEl : default;
        var target = StringField(root, "quickEchoTranslationTarget");
        return new QuickEchoUserSettings(
            target.Length > 0 ? target : "en",
            prompts.ValueKind == JsonValueKind.Object ? StringField(prompts, "personalized1") : "",
            prompts.ValueKind == JsonValueKind.Object ? StringField(prompts, "personalized2") : "",
            prompts.ValueKind == JsonValueKind.Object ? StringField(prompts, "personalized3") : "");
    }

    /// <summary>
    /// Returns the string message field of an error body, or null. The bare catch turns an empty or
    /// non-JSON body, or a non-object root, into null, so the caller falls back to its generic
    /// text.
    /// </summary>
    private static string? TryParseTopLevelMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() : null;
        }
        catch
        {
            return null;
        }
    }
}
