/*
 * Calls the account notes HTTP API: sync is a GET, and upsert and delete are JSON POSTs, all sent
 * through the injected HttpClient. Each request attaches a bearer token from the per-call value or
 * from the provider, throws on a non-success status, and reads the JSON reply with
 * case-insensitive property names.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.Notes;

public sealed class NotesApiClient
{
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    readonly HttpClient _http;
    readonly string _baseUrl;
    readonly Func<string?> _tokenProvider;

    public NotesApiClient(HttpClient http, string baseUrl, Func<string?>? tokenProvider = null)
    {
        _http = http;
        // Trimming the trailing slash keeps the base plus a path starting with a slash from
        // doubling the slash.
        _baseUrl = baseUrl.TrimEnd('/');
        // Without a provider no token is returned, so requests go out without Authorization unless
        // a call passes one.
        _tokenProvider = tokenProvider ?? (() => null);
    }

    public Task<AccountNotesSyncResponse> SyncAsync(string? cursor, int? limit, string deviceId, CancellationToken ct = default)
        => GetAsync<AccountNotesSyncResponse>(Util.SyncQuery.BuildSyncPath("/v1/account/notes/sync", cursor, limit, deviceId), ct);

    public Task<AccountNoteRecordView> UpsertAsync(AccountNotesUpsertRequest request, CancellationToken ct = default, string? authToken = null)
        => PostAsync<AccountNotesUpsertRequest, AccountNoteRecordView>("/v1/account/notes/upsert", request, ct, authToken);

    public Task<AccountNotesDeleteResponse> DeleteAsync(AccountNotesDeleteRequest request, CancellationToken ct = default, string? authToken = null)
        => PostAsync<AccountNotesDeleteRequest, AccountNotesDeleteResponse>("/v1/account/notes/delete", request, ct, authToken);

    async Task<TResp> GetAsync<TResp>(string path, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);
        AddAuth(req);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<TResp>(JsonOpts, ct).ConfigureAwait(false))!;
    }

    async Task<TResp> PostAsync<TReq, TResp>(string path, TReq body, CancellationToken ct, string? authToken = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path)
        {
            Content = JsonContent.Create(body, options: JsonOpts)
        };
        AddAuth(req, authToken);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // A non-2xx status throws HttpRequestException before the body is read.
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<TResp>(JsonOpts, ct).ConfigureAwait(false))!;
    }

    void AddAuth(HttpRequestMessage req, string? authToken = null)
    {
        // A per-call token wins over the provider; null or empty means no header. Sync passes no
        // token, so it always uses the provider.
        var token = authToken ?? _tokenProvider();
        if (!string.IsNullOrEmpty(token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }
}
