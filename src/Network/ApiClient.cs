/*
 * Core HTTP client for the app's backend: it builds URLs from a base address, attaches a bearer
 * token taken from a provider delegate, and maps status codes to ApiError kinds. Most
 * authenticated calls follow the same shape. They read the token, fail with AuthRequired if it is
 * blank, send once, and on 401 or 403 ask the refresh delegate for a new token and resend once;
 * any remaining non-200 status then throws. Two v2 calls read server-sent event streams line by
 * line: execute forwards accumulated text to a callback, while schedule keeps only its done event.
 * Analytics tracking and dispatch outcome reports are best-effort and log failures instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using PeldeNor.Util;

namespace PeldeNor.Network;

// 对标 mac .../Network/APIClient.swift 中新增的 LLM dispatch 段：
// - ResolveLlmDispatchAsync: GET /v2/model/dispatch?purpose=llm.main
// - ReportLlmDispatchOutcome: fire-and-forget POST /v2/model/dispatch/report
// - ParseLlmDispatchCandidates + JsonOptions；模型端点固定为兼容模式地址。
// 只读 accessToken 凭据快照；401/403 时经 forceRefresh 钩子刷新后重试一次。
public partial class ApiClient
{
    /// <summary>
    /// Fallback endpoint stored on every parsed dispatch candidate unless the environment override
    /// below is set.
    /// </summary>
    public const string QuickEchoLlmCompatibleModeEndpoint = "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions";

    /// <summary>
    /// Evaluated on each access, so the environment variable is read again for every parsed
    /// candidate. An unset or empty variable falls back to the constant.
    /// </summary>
    private static string LlmEndpoint =>
        Environment.GetEnvironmentVariable("LORMETRO_LLM_ENDPOINT_URL") is { Length: > 0 } url ? url : QuickEchoLlmCompatibleModeEndpoint;

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    /// <summary>
    /// Invoked on every authenticated request to take the current token; a null or blank result
    /// means not logged in.
    /// </summary>
    private readonly Func<string?>? _accessTokenProvider;
    // mac 对标 forceTokenRefreshOn401：命中 401 时挂起当前请求、经 WindowsLogin
    // 的 EnsureValidAccessTokenAsync（SemaphoreSlim 最多一次真实刷新）拿新 token 后
    // 重发一次；并发请求共享同一次刷新不各自刷。返回 null = 刷新失败/未登录，调用方
    // 保持原 401 行为。调用方（Window）把该委托经 AppServices 传入，主 ApiClient 与
    // ModelCatalogApi 共享，行为对齐。
    private readonly Func<CancellationToken, Task<string?>>? _forceRefreshAccessToken;

    /// <summary>
    /// Both option sets only turn on case-insensitive property matching. JsonOptions decodes
    /// dispatch responses and PromptJsonOptions decodes prompt bundles.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions PromptJsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The HttpClient is passed in rather than created here, and both delegates may be null.
    /// Without a provider, every authenticated call fails as not logged in; without a refresh hook,
    /// 401 and 403 are never retried.
    /// </summary>
    public ApiClient(
        HttpClient http,
        string baseUrl,
        Func<string?>? accessTokenProvider = null,
        Func<CancellationToken, Task<string?>>? forceRefreshAccessToken = null)
    {
        _http = http;
        _baseUrl = baseUrl;
        _accessTokenProvider = accessTokenProvider;
        _forceRefreshAccessToken = forceRefreshAccessToken;
    }

    /// <summary>
    /// All trailing slashes are removed from the base before the path is appended, so the path must
    /// start with "/" and may carry a query string. Example: a base ending in "/api/" plus
    /// "/v1/settings" yields ".../api/v1/settings".
    /// </summary>
    private Uri BuildUrl(string path) => new Uri(_baseUrl.TrimEnd('/') + path);

    // ================= Analytics: POST /v1/events/track =================

    // 对标 mac `APIClient.track` / 后端 `trackEvents`：单次把一批事件送 /v1/events/track。
    // - 空批次直接返回（EventReporter 正常不会发空批）。
    // - 未登录（无 access token）：静默跳过 —— mac 侧由 reporter.flush 先看 isLoggedIn 再发，
    //   这里直接判 token 空即返回，等价且避免白建 HTTP 请求。
    // - 无 401 重试：单次 401 不重试；mac 也不重试（reporter.flush 捕获任意错误后恢复 pendingBatch），对齐。
    // - 2xx/4xx/5xx 都算"处理完"：4xx 重试无意义；5xx 服务端瞬时故障丢这批对 analytics 语义可接受。
    // - 网络异常 catch 吞掉，不冒泡 —— mac Logger.info("analytics_track_err ...") + 继续流程，对齐。
    public async Task TrackEventsAsync(IReadOnlyList<AnalyticsEvent> events, CancellationToken ct = default)
    {
        if (events == null || events.Count == 0) return;
        var token = _accessTokenProvider?.Invoke();
        if (string.IsNullOrWhiteSpace(token))
        {
            // 未登录：对齐 mac reporter.flush 的 `let token = settings.accessToken ?? ""; guard isLoggedIn else { return }`。
            // 不入队、不发请求；事件丢弃（mac 侧同样如此）。
            return;
        }

        try
        {
            // The anonymous object serializes to {"events":[...]}, and each event becomes a
            // dictionary of eventType, occurredAtMs and metadata passed through as given.
            var body = new { events = events.Select(e => new Dictionary<string, object?>
            {
                ["eventType"] = e.EventType,
                ["occurredAtMs"] = e.OccurredAtMs,
                ["metadata"] = e.Metadata,
            }).ToList() };

            using var req = new HttpRequestMessage(HttpMethod.Post, BuildUrl("/v1/events/track"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            // Only the status is used here; the response body is never read.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // mac 同样仅 log 后仍视为 flush 完成 —— 对齐：不重试、不入队、只记日志。
                Logger.Info($"analytics_track_non_ok status={(int)resp.StatusCode} n={events.Count}");
            }
        }
        catch (Exception ex)
        {
            Logger.Info($"analytics_track_err {ex.Message}");
        }
    }

    // 对标 mac `APIClient.resolveLLMDispatch` / 后端 `GET /v2/model/dispatch?purpose=llm.main`。
    // Windows 只把返回值当不透明数据：有序候选，每个候选的 model 值在请求体里原样使用。
    // 只读 200 响应体，非 200 抛 ApiError。
    // 空候选视为失败：对上层而言「没拿到可用模型」等同失败，走 fallback，避免盲发。
    // 401/403 时经 forceRefresh 钩子刷新 token 后重试一次。
    // 未登录 / 非 200 → ApiError（含 kind）；空候选 → ApiError(kind: Unknown)。
    public async Task<IReadOnlyList<LlmDispatchCandidate>> ResolveLlmDispatchAsync(string traceId, CancellationToken ct = default)
    {
        var token = _accessTokenProvider?.Invoke();
        if (string.IsNullOrWhiteSpace(token))
            throw new ApiError("账号未登录，无法获取模型调度", ApiErrorKind.AuthRequired, 401);

        // SendLlmDispatchGetAsync returns status and body without throwing on HTTP errors, so the
        // auth check and the retry decision are made here.
        var (status, body) = await SendLlmDispatchGetAsync(token, ct).ConfigureAwait(false);
        if (status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            // 401/403：拉回重试一次（对齐 mac forceTokenRefreshOn401；刷新失败/未登录返 null 保持原态）。
            var refreshed = _forceRefreshAccessToken is null ? null : await _forceRefreshAccessToken(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(refreshed))
                (status, body) = await SendLlmDispatchGetAsync(refreshed, ct).ConfigureAwait(false);
        }
        // After a failed refresh, the original 401 or 403 reaches this branch and maps to
        // AuthExpired. Exceptions thrown by the send itself are not caught and propagate as they
        // are.
        if (status != System.Net.HttpStatusCode.OK)
        {
            Logger.Warn($"win_llm_dispatch_resolve_fail trace_id={traceId} status={(int)status}");
            throw new ApiError("模型调度获取失败", ToErrorKind(status), (int)status);
        }

        // Malformed JSON makes the parser throw a JsonException that propagates out of this
        // method.
        var candidates = ParseLlmDispatchCandidates(body);
        if (candidates.Count == 0)
        {
            Logger.Warn("win_llm_dispatch_resolve_empty trace_id=" + traceId);
            throw new ApiError("模型调度返回为空", ApiErrorKind.Unknown);
        }
        Logger.Info($"win_llm_dispatch_resolved trace_id={traceId} candidate_count={candidates.Count} " +
                    $"models={string.Join(",", candidates.ConvertAll(c => c.Model))}");
        return candidates;
    }

    // 对标 mac ReportLLMDispatchOutcome：上报某候选的执行结果，失败只发泛化 errorCode。
    // 火后即忘：本地调用返回不 await，失败仅 log，避免把用户请求链阻塞在遥测上。
    // 不重试、不 401 重放。
    public void ReportLlmDispatchOutcome(string candidateId, string outcome,
        string? errorCode = null, int? rttMs = null, string? traceId = null)
    {
        // The task is discarded, so the method returns at once. The token is read inside the task,
        // at the moment the report is sent, and CancellationToken.None keeps the caller's
        // cancellation from stopping it.
        _ = Task.Run(async () =>
        {
            try
            {
                var token = _accessTokenProvider?.Invoke();
                if (string.IsNullOrWhiteSpace(token))
                    return;
                // Optional fields are added only when they are present. Example: outcome "error"
                // with errorCode "timeout", rttMs 1200 and a trace id sends candidateId, outcome,
                // errorCode, rttMs and turnId besides purpose, with the trace id under turnId.
                var body = new Dictionary<string, object?> { ["purpose"] = "llm.main", ["candidateId"] = candidateId, ["outcome"] = outcome };
                if (!string.IsNullOrWhiteSpace(errorCode)) body["errorCode"] = errorCode;
                if (rttMs is not null) body["rttMs"] = rttMs;
                if (!string.IsNullOrWhiteSpace(traceId)) body["turnId"] = traceId;
                using var req = new HttpRequestMessage(HttpMethod.Post, BuildUrl("/v2/model/dispatch/report"));
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using var resp = await _http.SendAsync(req, CancellationToken.None).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    Logger.Warn($"win_llm_dispatch_report_fail candidate={candidateId} outcome={outcome} status={(int)resp.StatusCode}");
            }
            catch (Exception ex)
            {
                Logger.Warn($"win_llm_dispatch_report_fail candidate={candidateId} outcome={outcome} reason={ex.Message}");
            }
        });
    }

    private async Task<(HttpStatusCode, string)> SendLlmDispatchGetAsync(string token, CancellationToken ct)
    {
        // The query is fixed to purpose=llm.main. The no-cache and no-store directives ask caches
        // along the way not to serve or keep a stored candidate list.
        using var req = new HttpRequestMessage(HttpMethod.Get, BuildUrl("/v2/model/dispatch?purpose=llm.main"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        // The body is read for every status so the caller can check it after the retry decision.
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return (resp.StatusCode, body);
    }

    // 解析响应：model / authGrant 缺失的候选跳过；candidateId 缺省取 model，transport 缺省 http，
    // 端点统一用兼容模式地址。
    private static List<LlmDispatchCandidate> ParseLlmDispatchCandidates(string body)
    {
        // A blank body yields an empty list, which ResolveLlmDispatchAsync treats as a failure.
        if (string.IsNullOrWhiteSpace(body)) return new List<LlmDispatchCandidate>();
        var decoded = JsonSerializer.Deserialize<LlmDispatchResponse>(body, JsonOptions);
        var output = new List<LlmDispatchCandidate>();
        // A literal null body or a missing candidates array also gives an empty list.
        if (decoded?.Candidates == null) return output;
        foreach (var item in decoded.Candidates)
        {
            var model = item.Model?.Trim() ?? "";
            var grant = item.AuthGrant?.Trim() ?? "";
            // Values are trimmed before the check, so a whitespace-only model or authGrant drops
            // the candidate. The remaining candidates keep their server order.
            if (model.Length == 0 || grant.Length == 0) continue;
            var transport = string.IsNullOrWhiteSpace(item.Transport) ? "http" : item.Transport!.Trim();
            // Example: {model:" m1 ", authGrant:"g"} with no candidateId or transport yields
            // candidateId "m1", model "m1" and transport "http".
            var candidateId = string.IsNullOrWhiteSpace(item.CandidateId) ? model : item.CandidateId!.Trim();
            // A missing grantTtlSec becomes 0. The candidate's own endpoint field is ignored in
            // favour of the fixed constant, or of LORMETRO_LLM_ENDPOINT_URL where it is set.
            output.Add(new LlmDispatchCandidate(candidateId, model, grant, LlmEndpoint, item.GrantTtlSec ?? 0, transport));
        }
        return output;
    }

    private static ApiErrorKind ToErrorKind(HttpStatusCode status)
    {
        var code = (int)status;
        // The auth test must come before the 4xx range check, or 401 and 403 would map to
        // ClientError4xx. Examples: 404 gives ClientError4xx, 502 gives ServerError5xx, and 0 or
        // 304 give Unknown.
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return ApiErrorKind.AuthExpired;
        if (code >= 500) return ApiErrorKind.ServerError5xx;
        if (code >= 400) return ApiErrorKind.ClientError4xx;
        return ApiErrorKind.Unknown;
    }

    // ================= Prompt bundle: GET /v1/prompt/check?deviceId&hash =================

    public async Task<PromptBundleCheckResult> PromptBundleCheckAsync(string deviceId, string localHash, CancellationToken ct = default)
    {
        // The hash parameter is left out when there is no local hash, and both values are
        // percent-escaped. This call sends no Authorization header.
        var hashQuery = string.IsNullOrEmpty(localHash) ? "" : "&hash=" + Uri.EscapeDataString(localHash);
        var url = BuildUrl("/v1/prompt/check?deviceId=" + Uri.EscapeDataString(deviceId) + hashQuery);
        // Status 0 marks that there is no usable response yet. It is reset to 0 after a caught
        // exception, so a status from an earlier attempt cannot pass the OK check.
        var status = (System.Net.HttpStatusCode)0;
        var body = "";
        const int maxAttempts = 3;
        // Up to three attempts are made. A 429 or 5xx response, a transport error or a timeout
        // leads to a retry; any other status, including other 4xx codes, ends the loop at once.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
                status = resp.StatusCode;
                body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // On the third attempt, a 429 or 5xx stays in status; the loop then ends and the
                // throw below is reached.
                if (status == System.Net.HttpStatusCode.TooManyRequests || (int)status >= 500)
                {
                    Logger.Warn($"prompt_bundle_check_retry attempt={attempt} status={(int)status}");
                }
                else
                {
                    break;
                }
            }
            catch (Exception ex) when ((ex is System.Net.Http.HttpRequestException || ex is System.IO.IOException) && attempt < maxAttempts - 1)
            {
                Logger.Warn($"prompt_bundle_check_retry attempt={attempt} reason={ex.Message}");
                status = (System.Net.HttpStatusCode)0;
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested && attempt < maxAttempts - 1)
            {
                // 超时抛 TaskCanceledException，走重试
                Logger.Warn($"prompt_bundle_check_retry attempt={attempt} reason=timeout {ex.Message}");
                status = (System.Net.HttpStatusCode)0;
            }
            // backoff if not last attempt
            if (attempt < maxAttempts - 1)
            {
                // The backoff doubles each time: 500 ms after attempt 0 and 1000 ms after attempt
                // 1. The delay honours ct and throws if it is cancelled.
                await Task.Delay(TimeSpan.FromMilliseconds(500 * (1 << attempt)), ct).ConfigureAwait(false);
            }
        }
        // Any remaining non-OK status, such as a third 503, becomes an ApiError.
        if (status != System.Net.HttpStatusCode.OK)
            throw new ApiError("prompt bundle check 失败", ToErrorKind(status), (int)status);

        using var outer = JsonDocument.Parse(body);
        var root = outer.RootElement;
        // changed is true unless the field is exactly JSON false, so a missing or non-boolean
        // field counts as changed.
        var changed = !(root.TryGetProperty("changed", out var ch) && ch.ValueKind == JsonValueKind.False);
        var newHash = root.TryGetProperty("bundleHash", out var hv) && hv.ValueKind == JsonValueKind.String
            ? (hv.GetString() ?? "") : "";
        if (!changed)
            return new PromptBundleCheckResult(false, newHash, null);

        // The whole response body is decoded as the PromptBundle, so bundle fields are read from
        // the top level, next to changed and bundleHash.
        var bundle = JsonSerializer.Deserialize<PromptBundle>(body, PromptJsonOptions);
        return new PromptBundleCheckResult(true, newHash, bundle);
    }


    // ================= Quick Echo execute: POST /v1/quick-echo/execute =================

    // 取默认 token 快照；未登录直接拒绝。非 200 铺成 ApiError（含 kind）。
    // 401/403 时查有无 forceTokenRefresh 钩子：有则拉回 WindowsLogin.EnsureValidAccessTokenAsync
    // 单例刷新队列（最多一次真实刷新）再重试一次；钩子为空（兼容路径）或刷新结果无效则落回 mac 当前 401 路径。
    public async Task<QuickEchoExecuteResponse> QuickEchoExecuteAsync(
        string slotIdWire,
        string inputText,
        string? deviceId,
        string? deviceName = null,
        CancellationToken ct = default)
    {
        var token = _accessTokenProvider?.Invoke();
        if (string.IsNullOrWhiteSpace(token))
            throw new ApiError("账号未登录，无法解析回声格 prompt", ApiErrorKind.AuthRequired, 401);

        var (status, body) = await SendQuickEchoExecuteAsync(token, slotIdWire, inputText, deviceId, deviceName, ct).ConfigureAwait(false);
        if (status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            // 401/403：拉回重试一次（对齐 mac forceTokenRefreshOn401；刷新失败/未登录返 null 保持原态）。
            var refreshed = _forceRefreshAccessToken is null ? null : await _forceRefreshAccessToken(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(refreshed))
                (status, body) = await SendQuickEchoExecuteAsync(refreshed, slotIdWire, inputText, deviceId, deviceName, ct).ConfigureAwait(false);
        }
        if (status != System.Net.HttpStatusCode.OK)
        {
            // The backend code is attached to the ApiError and logged as "-" when it is absent.
            var code = TryParseBackendCode(body);
            Logger.Warn($"win_quick_echo_execute_fail slot={slotIdWire} status={(int)status} code={code ?? "-"}");
            throw new ApiError("回声格 prompt 解析失败", ToErrorKind(status), (int)status, code);
        }
        return ParseQuickEchoExecuteResponse(body);
    }

    // 构造并发送一次带 Bearer 的 POST 请求（using 确保每次重试的 req/resp 都释放）。
    private async Task<(System.Net.HttpStatusCode, string)> SendQuickEchoExecuteAsync(
        string token,
        string slotIdWire,
        string inputText,
        string? deviceId,
        string? deviceName,
        CancellationToken ct)
    {
        // slotId and inputText are always sent; deviceId and deviceName are added only when
        // non-blank.
        var body = new Dictionary<string, object?> { ["slotId"] = slotIdWire, ["inputText"] = inputText };
        if (!string.IsNullOrWhiteSpace(deviceId)) body["deviceId"] = deviceId;
        if (!string.IsNullOrWhiteSpace(deviceName)) body["deviceName"] = deviceName;

        using var req = new HttpRequestMessage(HttpMethod.Post, BuildUrl("/v1/quick-echo/execute"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        var respBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return (resp.StatusCode, respBody);
    }

    // 对齐 mac `QuickEchoExecuteResponse.decode`：只读 {slotId, contract.label/outputMode,
    // resolved.promptVersion/promptText/outputMode/translationTarget}，其余字段丢弃。
    // promptText 缺失 → ApiError(kind: Unknown)。
    private static QuickEchoExecuteResponse ParseQuickEchoExecuteResponse(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // slotId becomes "" when missing; only promptText is required.
        var slotId = StringField(root, "slotId");

        // A missing or non-object section stays the default JsonElement of kind Undefined. Every
        // read of it checks for Object first, because TryGetProperty throws on other kinds.
        var contract = root.TryGetProperty("contract", out var contractEl) && contractEl.ValueKind == JsonValueKind.Object
            ? contractEl : default;
        var resolved = root.TryGetProperty("resolved", out var resolvedEl) && resolvedEl.ValueKind == JsonValueKind.Object
            ? resolvedEl : default;

        var promptText = resolved.ValueKind == JsonValueKind.Object ? StringField(resolved, "promptText") : "";
        if (promptText.Length == 0)
            throw new ApiError("Quick echo execute prompt missing", ApiErrorKind.Unknown);

        var parsedContract = new QuickEchoExecuteContract(
            contract.ValueKind == JsonValueKind.Object ? StringField(contract, "label") : "",
            contract.ValueKind == JsonValueKind.Object ? StringField(contract, "outputMode") : ""
        );
        // resolved is known to be an Object here, since a non-object resolved leaves promptText
        // empty and throws above. translationTarget is kept untrimmed and is null rather than ""
        // when absent.
        var parsedResolved = new QuickEchoExecuteResolved(
            StringField(resolved, "promptVersion"),
            promptText,
            StringField(resolved, "outputMode"),
            resolved.TryGetProperty("translationTarget", out var tt) && tt.ValueKind == JsonValueKind.String ? tt.GetString() : null
        );

        return new QuickEchoExecuteResponse(slotId, parsedContract, parsedResolved);
    }

    // 错误体里尝试抠 `code` 字段拼到 ApiError，便于上层日志/UI 按业务码分支。
    // 失败（非 JSON / 无 code）返 null —— 调用方会继续用 HTTP 5xx/4xx 路径兜底。
    private static string? TryParseBackendCode(string body)
    {
        // Only a string code is returned; a numeric code field yields null.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns the trimmed string value, or "" when the field is missing, null or not a string.
    /// element must be a JSON object, which is why callers check ValueKind first where that is
    /// uncertain.
    /// </summary>
    private static string StringField(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";

    // 取 Unix 毫秒时间戳；runtime_seed 用于让后端兜底时区日期类提示词（今天/明天/本周）等换算能落对。
    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // 取本机相对 UTC 的分钟偏移（东八区 +480）；runtime_seed 配套字段，让后端兜底换算日期类提示词能落对用户所在时区。
    private static int TzOffsetMinutes() => (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;

    // ---------- QE richRelay v2：九宫格 execute / schedule ----------
    //
    // 鉴权 / token 复读复用 QuickEchoExecuteAsync 同构：未登录 AuthRequired 401；401/403 经
    // forceRefresh 钩子刷新后重试一次。
    // execute 与 schedule 均走 SSE：execute 按 data:{type} 聚合 delta，chunk 走 onChunk 回调；
    // schedule 只取 done 事件整包解析。

    // POST /v2/quick-echo/execute（SSE 流式）：onChunk 接 accumulated，chunk 到达即回调；
    // 容忍乱序/未知 type；流结束时以 done 事件为最终结果。
    public async Task<QuickEchoExecuteV2Result> QuickEchoExecuteV2Async(
        string slotWire, string asrText, string? translationTarget, string? deviceId,
        Action<string>? onChunk = null,
        CancellationToken ct = default, string? articleKind = null)
    {
        var token = _accessTokenProvider?.Invoke();
        if (string.IsNullOrWhiteSpace(token))
            throw new ApiError("账号未登录，无法执行九宫格", ApiErrorKind.AuthRequired, 401);

        // Each attempt returns a result record instead of throwing, so an auth failure shows up
        // through RetryAuth.
        var result = await SendExecuteV2Async(token, slotWire, asrText, translationTarget, deviceId, articleKind, onChunk, ct).ConfigureAwait(false);
        // RetryAuth is set before any stream reading, so onChunk has not been called when the
        // request is resent.
        if (result.RetryAuth)
        {
            var refreshed = _forceRefreshAccessToken is null ? null : await _forceRefreshAccessToken(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(refreshed))
                result = await SendExecuteV2Async(refreshed, slotWire, asrText, translationTarget, deviceId, articleKind, onChunk, ct).ConfigureAwait(false);
        }
        // A null Value covers both a non-200 status and a 200 stream with no done event. The
        // second case has Status 200 and code SSE_NO_DONE, which ToErrorKind maps to Unknown. An
        // unrefreshed 401 or 403 maps to AuthExpired.
        if (result.Value is null)
            throw new ApiError("九宫格执行失败", ToErrorKind((System.Net.HttpStatusCode)result.Status), result.Status, result.BackendCode);
        return result.Value;
    }

    // 返回 (value 成功 / null 失败, status, backendCode, retryAuth)：retryAuth=true 时由外层用 token 复读重试一次。
    private async Task<ExecuteV2Attempt> SendExecuteV2Async(
        string token, string slotWire, string asrText, string? translationTarget, string? deviceId, string? articleKind,
        Action<string>? onChunk,
        CancellationToken ct)
    {
        // Body keys are sent as written: asr_text and runtime_seed in snake case, and
        // translationTarget, deviceId and articleKind in camel case, added only when non-blank.
        var body = new Dictionary<string, object?>
        {
            ["asr_text"] = asrText,
            ["slot"] = slotWire,
            ["runtime_seed"] = new Dictionary<string, object?> { ["nowMs"] = NowMs(), ["tzOffsetMinutes"] = TzOffsetMinutes() },
        };
        if (!string.IsNullOrWhiteSpace(translationTarget)) body["translationTarget"] = translationTarget;
        if (!string.IsNullOrWhiteSpace(deviceId)) body["deviceId"] = deviceId;
        if (!string.IsNullOrWhiteSpace(articleKind)) body["articleKind"] = articleKind;

        using var req = new HttpRequestMessage(HttpMethod.Post, BuildUrl("/v2/quick-echo/execute"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        // ResponseHeadersRead returns as soon as headers arrive, so events are handled while the
        // body is still streaming.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // 401/403 由外层 retry（复读 token 重试一次）；其余非 200 直接返回失败结果。
        if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            return new ExecuteV2Attempt(null, (int)resp.StatusCode, null, RetryAuth: true);
        if (resp.StatusCode != System.Net.HttpStatusCode.OK)
        {
            var errBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            Logger.Warn($"win_qe_v2_execute_fail slot={slotWire} status={(int)resp.StatusCode}");
            return new ExecuteV2Attempt(null, (int)resp.StatusCode, TryParseBackendCode(errBody), RetryAuth: false);
        }

        // SSE 流式：逐行读 data: {json}，按 type 收。done 记下最终结果，chunk 走 onChunk 回调。
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var accumulated = new StringBuilder();
        QuickEchoExecuteV2Result? done = null;
        // Reads until the server closes the stream, and ct cancels a pending read.
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            // Lines that do not start with data: are ignored, such as event names, ids, comments
            // and blank separators.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            // Drops the five characters of "data:" and trims, so "data: {...}" and "data:{...}"
            // parse the same way.
            var json = line.Substring(5).Trim();
            if (json.Length == 0 || json == "[DONE]") continue;
            QuickEchoSseEvent evt;
            // A line that is not valid JSON is skipped rather than ending the stream.
            try { evt = ParseSseEvent(json); } catch (JsonException) { continue; }
            switch (evt.Type)
            {
                case "chunk":
                    if (string.IsNullOrEmpty(evt.Delta)) break;
                    // onChunk receives the full text so far, not the delta. Example: deltas "Hel"
                    // then "lo" give callbacks "Hel" then "Hello".
                    accumulated.Append(evt.Delta);
                    onChunk?.Invoke(accumulated.ToString());  // 回调调用方
                    break;
                case "reset":
                    // finalize 失败回退：丢弃已累积的 delta + 让消费方清空累积文本（对齐 mac onSSEChunk(_,false)）。
                    accumulated.Clear();
                    onChunk?.Invoke("");
                    break;
                case "done":
                    // A later done event replaces an earlier one. A missing finalText falls back
                    // to the text accumulated up to this point, and a missing card_state falls
                    // back to "success".
                    done = new QuickEchoExecuteV2Result(
                        evt.FinalText ?? accumulated.ToString(),
                        evt.CardState ?? "success",
                        evt.Slot ?? slotWire,
                        evt.OutputMode ?? "",
                        evt.StoredToNotes,
                        evt.NoteBoardId,
                        evt.NoteId
                    );
                    break;
                default:
                    break;
            }
        }
        // Without a done event the attempt fails with status 200 and backend code SSE_NO_DONE,
        // even if chunks were already delivered.
        return done is null ? new ExecuteV2Attempt(null, 200, "SSE_NO_DONE", RetryAuth: false) : new ExecuteV2Attempt(done, 200, null, RetryAuth: false);
    }

    // 对齐 mac `QuickEchoV2.SSEEvent.decode`：读 type 外其余字段可选。type 缺失/非字符串时 type=""（容忍）。
    private static QuickEchoSseEvent ParseSseEvent(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Strings are read without trimming and absent keys give null, except Type, which becomes
        // "". StoredToNotes is true only for JSON true.
        return new QuickEchoSseEvent(
            Type: StrKey("type", ref root) ?? "",
            Delta: StrKey("delta", ref root),
            FinalText: StrKey("finalText", ref root),
            CardState: StrKey("card_state", ref root),
            Slot: StrKey("slot", ref root),
            OutputMode: StrKey("outputMode", ref root),
            StoredToNotes: BoolKey("storedToNotes", ref root),
            NoteBoardId: StrKey("noteBoardId", ref root),
            NoteId: StrKey("noteId", ref root)
        );
    }

    /// <summary>
    /// Unlike StringField, this helper returns null for a missing key and does not trim; root must
    /// be a JSON object.
    /// </summary>
    private static string? StrKey(string key, ref JsonElement root)
        => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool BoolKey(string key, ref JsonElement root)
        => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    // POST /v2/quick-echo/schedule：SSE 流读到结束，只取 done 事件整包解析。
    // 任意 SSE 行都会回调 onKeepAlive，供调用方的看门狗续期。
    public async Task<QuickEchoScheduleV2Result> QuickEchoScheduleV2Async(
        string asrText, string? deviceId, CancellationToken ct = default, Action? onKeepAlive = null)
    {
        var token = _accessTokenProvider?.Invoke();
        if (string.IsNullOrWhiteSpace(token))
            throw new ApiError("账号未登录，无法建日程", ApiErrorKind.AuthRequired, 401);

        // The send helper returns every non-OK status, including 401 and 403, as a status and body
        // pair rather than throwing.
        var (status, body) = await SendScheduleV2Async(token, asrText, deviceId, ct, onKeepAlive).ConfigureAwait(false);
        if (status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            var refreshed = _forceRefreshAccessToken is null ? null : await _forceRefreshAccessToken(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(refreshed))
                (status, body) = await SendScheduleV2Async(refreshed, asrText, deviceId, ct, onKeepAlive).ConfigureAwait(false);
        }
        if (status != System.Net.HttpStatusCode.OK)
        {
            Logger.Warn($"win_qe_v2_schedule_fail status={(int)status}");
            throw new ApiError("建日程失败", ToErrorKind(status), (int)status, TryParseBackendCode(body));
        }
        // On OK, the body is only the done event's JSON. If the stream ended without one, the body
        // is "" and JsonDocument.Parse throws a JsonException to the caller.
        return ParseScheduleV2Response(body);
    }

    private async Task<(System.Net.HttpStatusCode, string)> SendScheduleV2Async(string token, string asrText, string? deviceId, CancellationToken ct, Action? onKeepAlive = null)
    {
        var body = new Dictionary<string, object?>
        {
            ["asr_text"] = asrText,
            ["runtime_seed"] = new Dictionary<string, object?> { ["nowMs"] = NowMs(), ["tzOffsetMinutes"] = TzOffsetMinutes() },
        };
        if (!string.IsNullOrWhiteSpace(deviceId)) body["deviceId"] = deviceId;

        using var req = new HttpRequestMessage(HttpMethod.Post, BuildUrl("/v2/quick-echo/schedule"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // Completing on headers lets lines be read, and onKeepAlive fire, while the server is
        // still sending.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (resp.StatusCode != System.Net.HttpStatusCode.OK)
        {
            var respBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (resp.StatusCode, respBody);
        }
        // SSE 流式：读到流结束，记下最后一个 data:{type:"done"}；每行都喂看门狗。
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string? doneJson = null;
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            // Runs before any filtering, so blank separators and comment lines also count as
            // activity.
            onKeepAlive?.Invoke(); // 任意 SSE 行都喂看门狗
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var json = line.Substring(5).Trim();
            if (json.Length == 0) continue;
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Only the type field is checked, and a later done line overwrites an earlier one.
                if (doc.RootElement.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() == "done")
                    doneJson = json;
            }
            catch (JsonException) { /* 容忍乱序/未知 type */ }
        }
        // Status is always OK on this path, and the caller parses the returned done JSON.
        return (resp.StatusCode, doneJson ?? "");
    }

    // 对齐 mac `QuickEchoV2.ScheduleExecuteResponse.decode`（容忍未知字段 + fallbackToTodo 兜底）。
    private static QuickEchoScheduleV2Result ParseScheduleV2Response(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var created = new List<QuickEchoScheduleV2Created>();
        // Entries are read in array order. A missing kind or title becomes "", and the other
        // fields stay null.
        if (root.TryGetProperty("created", out var arrEl) && arrEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arrEl.EnumerateArray())
            {
                created.Add(new QuickEchoScheduleV2Created(
                    Kind: StrElem("kind", item) ?? "",
                    Title: StrElem("title", item) ?? "",
                    WhenText: StrElem("whenText", item),
                    EventId: StrElem("eventId", item),
                    TodoId: StrElem("todoId", item),
                    StartAtIso: StrElem("startAtIso", item),
                    RecurrenceFreq: StrElem("recurrenceFreq", item)
                ));
            }
        }
        // card_state defaults to "success", and fallbackToTodo is true only for JSON true.
        return new QuickEchoScheduleV2Result(
            CardState: StrElem("card_state", root) ?? "success",
            Kind: StrElem("kind", root),
            Created: created,
            FallbackToTodo: root.TryGetProperty("fallbackToTodo", out var ft) && ft.ValueKind == JsonValueKind.True,
            Summary: StrElem("summary", root)
        );
    }

    private static string? StrElem(string key, JsonElement element)
        => element.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Wire shape of the dispatch response, decoded by JsonOptions, with the JsonPropertyName
    /// attributes fixing the expected field names.
    /// </summary>
    private sealed record LlmDispatchResponse(
        [property: JsonPropertyName("candidates")] List<LlmDispatchCandidateWire>? Candidates);

    private sealed record LlmDispatchCandidateWire(
        [property: JsonPropertyName("candidateId")] string? CandidateId,
        [property: JsonPropertyName("model")] string? Model,
        [property: JsonPropertyName("authGrant")] string? AuthGrant,
        [property: JsonPropertyName("endpoint")] string? Endpoint,
        [property: JsonPropertyName("grantTtlSec")] int? GrantTtlSec,
        [property: JsonPropertyName("transport")] string? Transport);

    /// <summary>
    /// Outcome of one v2 execute request. Value is set only on success, and Status is the HTTP
    /// status (200 for stream outcomes). BackendCode comes from an error body or is SSE_NO_DONE,
    /// and RetryAuth is true only for 401 or 403.
    /// </summary>
    private sealed record ExecuteV2Attempt(
        QuickEchoExecuteV2Result? Value,
        int Status,
        string? BackendCode,
        bool RetryAuth);

    /// <summary>
    /// One decoded SSE data line. Type is "" when missing, and SendExecuteV2Async acts only on
    /// chunk, reset and done.
    /// </summary>
    private sealed record QuickEchoSseEvent(
        string Type,
        string? Delta,
        string? FinalText,
        string? CardState,
        string? Slot,
        string? OutputMode,
        bool StoredToNotes,
        string? NoteBoardId,
        string? NoteId);
}
