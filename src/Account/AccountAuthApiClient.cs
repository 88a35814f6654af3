/*
 * Wraps the consumer account authentication HTTP endpoints. Each public method trims its inputs
 * and builds a request record, adding the device id where the endpoint takes one. It then sends
 * that record through the shared PostAsync, which posts JSON to the base URL plus a fixed path and
 * turns a non-success status into AccountAuthApiException. Replies from password login,
 * set-password and refresh are converted by ConsumerAuthResponse.ToSnapshot and written into the
 * shared AccountSessionStore, while code sending, code verification and password reset only return
 * the parsed reply. AccountAuthErrorCopy maps the error codes to user-facing text.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.Account;

/// <summary>账号认证成功响应（token 与 account）。</summary>
public sealed record ConsumerAuthResponse(
    [property: JsonPropertyName("token")] AuthTokenJson? Token,
    [property: JsonPropertyName("account")] AuthAccountJson? Account)
{
    /// <summary>
    /// Builds the stored session from a successful auth reply. Only the tokens, the account id and
    /// the masked phone come from the response; the other account fields are fixed literals, so the
    /// PlanType and IsGuest the server sends are not carried over. Token and Account must both be
    /// non-null, or the null-forgiving dereferences throw.
    /// </summary>
    public AccountSessionSnapshot ToSnapshot()
    {
        // Turns the relative lifetime into an absolute Unix millisecond deadline read from the
        // local clock at conversion time, so ExpiresInSec 3600 gives now plus 3,600,000 ms. The
        // 1000L literal keeps the multiplication in long arithmetic.
        var expiresAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Token!.ExpiresInSec * 1000L;
        return new AccountSessionSnapshot(
            new ConsumerTokenBundle(Token.AccessToken, Token.RefreshToken, expiresAtMs),
            new ConsumerAccountInfo(
                Account!.AccountId,
                Account.PhoneMasked,
                null,
                "",
                "-",
                "consumer",
                "",
                "free",
                false));
    }
}

/// <summary>
/// Reply of the forgot-password reset call; it is returned as-is and never written to the session.
/// </summary>
public sealed record AuthForgotPasswordResetResponse(
    [property: JsonPropertyName("reset")] bool Reset,
    [property: JsonPropertyName("reauthRequired")] bool ReauthRequired);

/// <summary>
/// Thrown by PostAsync when the server answers with a non-success status, carrying that status, the
/// error code and the optional auth mode key from the error body.
/// </summary>
public sealed class AccountAuthApiException : Exception
{
    /// <summary>
    /// A blank message makes the exception message fall back to the code.
    /// </summary>
    public AccountAuthApiException(
        System.Net.HttpStatusCode statusCode,
        string code,
        string message,
        string? authModeKey)
        : base(string.IsNullOrWhiteSpace(message) ? code : message)
    {
        StatusCode = statusCode;
        Code = code;
        AuthModeKey = authModeKey;
    }

    public System.Net.HttpStatusCode StatusCode { get; }
    public string Code { get; }
    public string? AuthModeKey { get; }
}

/// <summary>
/// 消费用户账号认证：验证码、密码登录、设置密码、忘记密码与 Token 刷新。
/// </summary>
public sealed class AccountAuthApiClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _deviceId;
    private readonly AccountSessionStore _session;

    public AccountAuthApiClient(HttpClient http, string baseUrl, string deviceId, AccountSessionStore session)
    {
        _http = http;
        // Every path starts with '/', so trailing slashes are stripped here to keep the joined URL
        // to a single slash when the base ends in "/".
        _baseUrl = baseUrl.TrimEnd('/');
        _deviceId = deviceId;
        _session = session;
    }

    /// <summary>发送验证码。purpose 为认证流程标识。</summary>
    public Task<AuthSendCodeResponse?> SendCodeAsync(string phone, string purpose, CancellationToken ct = default) =>
        PostAsync<AuthSendCodeRequest, AuthSendCodeResponse>(
            "/v1/account/auth/send-code",
            new AuthSendCodeRequest(phone.Trim(), purpose, _deviceId),
            ct);

    public Task<AuthVerifyCodeResponse?> VerifyCodeAsync(
        string phone,
        string code,
        string purpose,
        string? requestId,
        CancellationToken ct = default) =>
        PostAsync<AuthVerifyCodeRequest, AuthVerifyCodeResponse>(
            "/v1/account/auth/verify-code",
            new AuthVerifyCodeRequest(
                phone.Trim(),
                code.Trim(),
                purpose,
                _deviceId,
                string.IsNullOrWhiteSpace(requestId) ? null : requestId.Trim()),
            ct);

    public Task<AuthSendCodeResponse?> ForgotPasswordSendCodeAsync(string phone, CancellationToken ct = default) =>
        PostAsync<AuthForgotPasswordSendCodeRequest, AuthSendCodeResponse>(
            "/v1/account/auth/forgot-password/send-code",
            new AuthForgotPasswordSendCodeRequest(phone.Trim(), _deviceId),
            ct);

    public Task<AuthForgotPasswordResetResponse?> ResetForgotPasswordAsync(
        string phone,
        string verificationToken,
        string newPassword,
        CancellationToken ct = default) =>
        PostAsync<AuthForgotPasswordResetRequest, AuthForgotPasswordResetResponse>(
            "/v1/account/auth/forgot-password/reset",
            new AuthForgotPasswordResetRequest(phone.Trim(), verificationToken.Trim(), newPassword),
            ct);

    public Task<ConsumerAuthResponse?> SetPasswordAsync(
        string phone,
        string verificationToken,
        string password,
        CancellationToken ct = default) =>
        AuthAndStoreAsync(
            "/v1/account/auth/set-password",
            new AuthSetPasswordRequest(phone.Trim(), verificationToken.Trim(), password, _deviceId),
            ct);

    public Task<ConsumerAuthResponse?> LoginPasswordAsync(
        string phone,
        string password,
        bool rememberDevice = true,
        CancellationToken ct = default) =>
        AuthAndStoreAsync(
            "/v1/account/auth/login-password",
            new AuthLoginPasswordRequest(phone.Trim(), password, _deviceId, rememberDevice),
            ct);

    /// <summary>使用 RefreshToken 换取新 AccessToken 并写入会话。失败时返回 null。</summary>
    public async Task<ConsumerAuthResponse?> RefreshAsync(CancellationToken ct = default)
    {
        // With no refresh token there is nothing to exchange, so no request is sent.
        var refreshToken = _session.RefreshTokenOrNull;
        if (string.IsNullOrEmpty(refreshToken))
        {
            return null;
        }

        var parsed = await PostAsync<AuthRefreshRequest, ConsumerAuthResponse>(
                "/v1/account/auth/refresh",
                new AuthRefreshRequest(refreshToken, _deviceId),
                ct)
            .ConfigureAwait(false);
        if (parsed is null)
        {
            return null;
        }

        // The snapshot goes through the store's conditional setter, keyed on the refresh token
        // that was sent. When the store refuses it, the caller gets null even though the server
        // call succeeded. Non-success statuses never reach this point, because PostAsync throws
        // for them.
        return _session.SetSessionIfRefreshTokenMatches(refreshToken, parsed.ToSnapshot()) ? parsed : null;
    }

    /// <summary>
    /// Shared by set-password and password login: any non-null reply replaces the session
    /// unconditionally, unlike the conditional write in RefreshAsync.
    /// </summary>
    private async Task<ConsumerAuthResponse?> AuthAndStoreAsync<TReq>(
        string path,
        TReq body,
        CancellationToken ct)
    {
        var parsed = await PostAsync<TReq, ConsumerAuthResponse>(path, body, ct).ConfigureAwait(false);
        if (parsed is not null)
        {
            _session.SetSession(parsed.ToSnapshot());
        }

        return parsed;
    }

    /// <summary>
    /// Used both to write request bodies and to read replies; the case-insensitive setting only
    /// affects reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Returns null when the reply body is the JSON literal null, which is why every caller checks
    /// for null before using the result.
    /// </summary>
    private async Task<TResp?> PostAsync<TReq, TResp>(string path, TReq body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path);
        req.Content = JsonContent.Create(body, options: JsonOpts);
        // The response is disposed when the method ends, so its body is fully read by the awaited
        // calls below before returning.
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            throw await BuildAccountAuthErrorAsync(resp, ct).ConfigureAwait(false);
        }

        return await resp.Content.ReadFromJsonAsync<TResp>(JsonOpts, ct).ConfigureAwait(false);
    }

    private static async Task<AccountAuthApiException> BuildAccountAuthErrorAsync(
        HttpResponseMessage resp,
        CancellationToken ct)
    {
        try
        {
            var body = await resp.Content.ReadFromJsonAsync<AccountAuthErrorBody>(JsonOpts, ct).ConfigureAwait(false);
            // A 503 whose error body lacks a code yields the code "HTTP_503".
            var code = string.IsNullOrWhiteSpace(body?.Code) ? $"HTTP_{(int)resp.StatusCode}" : body!.Code;
            // The message falls back to the status reason phrase, and to the code when there is no
            // reason phrase.
            var message = string.IsNullOrWhiteSpace(body?.Message) ? (resp.ReasonPhrase ?? code) : body!.Message;
            return new AccountAuthApiException(resp.StatusCode, code, message, body?.AuthModeKey);
        }
        catch (JsonException)
        {
            // A body that is not valid JSON still produces an exception, with a code derived from
            // the status, the reason phrase or a fixed text as message, and no auth mode key.
            return new AccountAuthApiException(
                resp.StatusCode,
                $"HTTP_{(int)resp.StatusCode}",
                resp.ReasonPhrase ?? "账号请求失败",
                null);
        }
    }

    private sealed record AccountAuthErrorBody(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("authModeKey")] string? AuthModeKey);
}

public static class AccountAuthErrorCopy
{
    /// <summary>
    /// Several codes share one message, and any code not listed returns the caller's fallback
    /// unchanged.
    /// </summary>
    public static string Resolve(string code, string fallback) =>
        code switch
        {
            "ACCOUNT_PASSWORD_NOT_SET"
                or "ACCOUNT_PASSWORD_LOGIN_REQUIRED" => "该手机号尚未设置密码，请先注册",
            "ACCOUNT_PASSWORD_ALREADY_SET" => "该手机号已设置密码，请直接登录或使用忘记密码",
            "ACCOUNT_PASSWORD_INVALID" => "手机号或密码错误",
            "ACCOUNT_PASSWORD_POLICY_INVALID" => "密码至少 8 位，且必须同时包含字母和数字",
            "ACCOUNT_TOKEN_CREDENTIAL_VERSION_MISMATCH"
                or "ACCOUNT_REFRESH_CREDENTIAL_VERSION_MISMATCH"
                or "ACCOUNT_RESTORE_CREDENTIAL_VERSION_MISMATCH" => "登录态已过期，请重新登录",
            _ => fallback,
        };
}
