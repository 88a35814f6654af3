/*
 * Gets an access token for this device. `EnsureTokenAsync` returns the stored session token when
 * it is non-empty; otherwise `GuestLoginAsync` posts the device id and platform "windows" to the
 * guest-login endpoint. Concurrent callers share one pending fetch task, guarded by `_lock`, and
 * the fetch clears that shared field itself when it ends, whether it succeeds, fails or is
 * cancelled. The shown code only reads the session store and returns the fetched token without
 * storing it.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.Account;

/// <summary>
/// Device guest-login. Server: POST /v1/auth/guest-login. Runs when there is no
/// session token.
/// </summary>
public sealed record GuestLoginRequest
{
    /// <summary>
    /// The `JsonPropertyName` attributes on these init properties make the request body use the
    /// keys "deviceId" and "platform".
    /// </summary>
    public GuestLoginRequest(string DeviceId, string Platform)
    {
        this.DeviceId = DeviceId;
        this.Platform = Platform;
    }

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; init; }

    [JsonPropertyName("platform")]
    public string Platform { get; init; }

    public void Deconstruct(out string DeviceId, out string Platform)
    {
        DeviceId = this.DeviceId;
        Platform = this.Platform;
    }
}

public sealed record GuestLoginResponse
{
    public GuestLoginResponse(GuestLoginTokenJson Token)
    {
        this.Token = Token;
    }

    [JsonPropertyName("token")]
    public GuestLoginTokenJson Token { get; init; }

    public void Deconstruct(out GuestLoginTokenJson Token)
    {
        Token = this.Token;
    }
}

public sealed record GuestLoginTokenJson
{
    public GuestLoginTokenJson(string AccessToken)
    {
        this.AccessToken = AccessToken;
    }

    [JsonPropertyName("accessToken")]
    public string AccessToken { get; init; }

    public void Deconstruct(out string AccessToken)
    {
        AccessToken = this.AccessToken;
    }
}

public sealed class GuestLoginClient
{
    /// <summary>
    /// Case-insensitive matching lets response keys bind even when their casing differs from the
    /// attribute names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _deviceId;
    private readonly AccountSessionStore _session;
    /// <summary>
    /// Holds the fetch that is still running, or null when none is. The fetch's finally block
    /// resets it, under `_lock`.
    /// </summary>
    private Task<string>? _inFlight;
    private readonly object _lock = new();

    public GuestLoginClient(HttpClient http, string baseUrl, string deviceId, AccountSessionStore session)
    {
        _http = http;
        // Trailing slashes are trimmed so that appending "/v1/auth/guest-login" gives exactly one
        // slash: a base ending in "/" loses that slash first.
        _baseUrl = baseUrl.TrimEnd('/');
        _deviceId = deviceId;
        _session = session;
    }

    /// <summary>Return existing session token if present; otherwise POST guest-login once (in-flight coalesced).</summary>
    public async Task<string> EnsureTokenAsync(CancellationToken ct = default)
    {
        var existing = _session.AccessTokenOrNull;
        // A null token and an empty token both count as no session and lead to a guest login.
        if (!string.IsNullOrEmpty(existing))
        {
            return existing;
        }

        return await GuestLoginAsync(ct).ConfigureAwait(false);
    }

    public Task<string> GuestLoginAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Only an unfinished task is shared. A finished or faulted task is ignored, so the
            // next call starts a fresh POST. The shared task runs under the first caller's
            // cancellation token, not the tokens of later callers.
            if (_inFlight is { IsCompleted: false } existing)
            {
                return existing;
            }

            // The lock is reentrant. If the fetch completes synchronously, its finally block nulls
            // `_inFlight` first, and the next line then stores a completed task, which the
            // `IsCompleted` check skips.
            var next = FetchGuestTokenAsync(ct);
            _inFlight = next;
            return next;
        }
    }

    private async Task<string> FetchGuestTokenAsync(CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/v1/auth/guest-login");
            req.Content = JsonContent.Create(new GuestLoginRequest(_deviceId, "windows"), options: JsonOpts);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // Only status 200 is accepted; any other code, including other 2xx codes, throws with
            // the numeric status in the message.
            if (resp.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new HttpRequestException($"guest-login http {(int)resp.StatusCode}");
            }

            var body = await resp.Content.ReadFromJsonAsync<GuestLoginResponse>(JsonOpts, ct).ConfigureAwait(false);
            // A null body, a missing token object or a missing access token all become "", which
            // throws below.
            var token = body?.Token?.AccessToken ?? "";
            if (string.IsNullOrEmpty(token))
            {
                throw new HttpRequestException("guest-login empty accessToken");
            }

            return token;
        }
        finally
        {
            // The field is cleared under the same lock that `GuestLoginAsync` uses to read and set
            // it, so the two never interleave.
            lock (_lock)
            {
                _inFlight = null;
            }
        }
    }
}
