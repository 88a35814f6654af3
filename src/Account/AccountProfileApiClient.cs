/*
 * Calls the account profile and entitlements endpoints over HTTP and returns typed results.
 * GetAsync builds each request, and AddAuth attaches a bearer token taken from the argument or
 * from the token provider. A non-success status becomes an AccountProfileRequestException, with
 * its code and message read from the JSON error body when possible. LoadAuthoritativeSnapshotAsync
 * fetches both resources concurrently.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.Account;

public sealed record AccountMeResponse(
    [property: JsonPropertyName("account")] ConsumerAccountInfo Account);

public sealed record AccountProfileSnapshot(
    ConsumerAccountInfo? Account,
    ConsumerEntitlements? Entitlements);

public sealed class AccountProfileRequestException : HttpRequestException
{
    public string AccountCode { get; }

    /// <summary>
    /// The HTTP status goes to the base exception, and the server's error code is kept separately
    /// in AccountCode.
    /// </summary>
    public AccountProfileRequestException(
        System.Net.HttpStatusCode statusCode,
        string accountCode,
        string message)
        : base(message, null, statusCode)
    {
        AccountCode = accountCode;
    }
}

public sealed class AccountProfileApiClient
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly Func<string?> _tokenProvider;

    public AccountProfileApiClient(HttpClient http, string baseUrl, Func<string?>? tokenProvider = null)
    {
        _http = http;
        // A trailing slash is trimmed so that joining with paths that start with "/" gives a
        // single slash; for example, "base/" becomes "base".
        _baseUrl = baseUrl.TrimEnd('/');
        // The default provider returns null, so requests with no explicit token carry no
        // Authorization header.
        _tokenProvider = tokenProvider ?? (() => null);
    }

    public async Task<ConsumerAccountInfo> AccountMeAsync(
        string? accessToken = null, CancellationToken ct = default)
    {
        var resp = await GetAsync<AccountMeResponse>("/v1/account/me", accessToken, ct)
            .ConfigureAwait(false);
        // A JSON null body yields a placeholder account with an empty id and "-" as the phone,
        // which the panel treats as having no phone.
        return resp?.Account ?? new ConsumerAccountInfo("", null, null, "", "-", "consumer", "", "free", false);
    }

    public async Task<ConsumerEntitlements> AccountEntitlementsAsync(
        string? accessToken = null, CancellationToken ct = default)
    {
        var entitlements = await GetAsync<ConsumerEntitlements>(
                "/v1/account/entitlements", accessToken, ct)
            .ConfigureAwait(false);
        return entitlements ?? new ConsumerEntitlements("", "consumer", "free", "free");
    }

    public async Task<AccountProfileSnapshot> LoadAuthoritativeSnapshotAsync(
        string accessToken,
        CancellationToken ct = default)
    {
        var accountTask = AccountMeAsync(accessToken, ct);
        var entitlementTask = AccountEntitlementsAsync(accessToken, ct);
        // Both requests run at once, and WhenAll rethrows if either fails. The awaits below only
        // read the finished results.
        await Task.WhenAll(accountTask, entitlementTask).ConfigureAwait(false);
        var account = await accountTask.ConfigureAwait(false);
        var entitlements = await entitlementTask.ConfigureAwait(false);
        return new AccountProfileSnapshot(account, entitlements);
    }

    private async Task<TResp?> GetAsync<TResp>(string path, string? accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);
        AddAuth(req, accessToken);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw await BuildAccountExceptionAsync(resp, ct).ConfigureAwait(false);
        return await resp.Content.ReadFromJsonAsync<TResp>(JsonOpts, ct).ConfigureAwait(false);
    }

    private static async Task<AccountProfileRequestException> BuildAccountExceptionAsync(
        HttpResponseMessage resp,
        CancellationToken ct)
    {
        var code = "";
        // Default text if the body gives nothing; for example, a 404 response gives "Account
        // request failed with HTTP 404".
        var message = $"Account request failed with HTTP {(int)resp.StatusCode}";
        try
        {
            var body = await resp.Content.ReadFromJsonAsync<AccountErrorBody>(JsonOpts, ct)
                .ConfigureAwait(false);
            code = body?.Code ?? "";
            message = body?.Message ?? message;
        }
        catch { }
        return new AccountProfileRequestException(resp.StatusCode, code, message);
    }

    private void AddAuth(HttpRequestMessage req, string? accessToken)
    {
        // A non-blank explicit token wins; otherwise the provider's token is used. A blank result
        // adds no header.
        var token = string.IsNullOrWhiteSpace(accessToken)
            ? _tokenProvider()
            : accessToken;
        if (!string.IsNullOrWhiteSpace(token))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }
}

// internal error body DTO for JSON deserialization.
internal sealed record AccountErrorBody(
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("message")] string? Message);
