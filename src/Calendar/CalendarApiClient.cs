using System.Net.Http;
using System.Net.Http.Json;
using PeldeNor.Util;

namespace PeldeNor.Calendar;

public sealed class CalendarApiClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly Func<string?> _tokenProvider;

    public CalendarApiClient(HttpClient http, string baseUrl, Func<string?>? tokenProvider = null)
    {
        _http = http;
        // Trailing slashes are removed because every path begins with '/', so a base ending in '/'
        // does not produce a double slash when the two are joined.
        _baseUrl = baseUrl.TrimEnd('/');
        // Without a provider no token is found, so requests go out without an Authorization header
        // unless a per-call token is passed.
        _tokenProvider = tokenProvider ?? (() => null);
    }

    public Task<AccountCalendarSyncResponse> SyncAsync(
        string? cursor,
        int? limit,
        string? deviceId,
        CancellationToken ct = default) =>
        GetAsync<AccountCalendarSyncResponse>(SyncQuery.BuildSyncPath("/v1/account/calendar/sync", cursor, limit, deviceId), ct);

    public Task<UpsertCalendarEventResponse> UpsertEventAsync(
        UpsertCalendarEventRequest request,
        CancellationToken ct = default,
        string? authToken = null) =>
        PostAsync<UpsertCalendarEventRequest, UpsertCalendarEventResponse>(
            "/v1/account/calendar/events/upsert",
            request,
            ct,
            authToken);

    public Task<CalendarDeleteResponse> DeleteEventAsync(
        DeleteCalendarEventRequest request,
        CancellationToken ct = default,
        string? authToken = null) =>
        PostAsync<DeleteCalendarEventRequest, CalendarDeleteResponse>(
            "/v1/account/calendar/events/delete",
            request,
            ct,
            authToken);

    public Task<UpsertCalendarTodoResponse> UpsertTodoAsync(
        UpsertCalendarTodoRequest request,
        CancellationToken ct = default,
        string? authToken = null) =>
        PostAsync<UpsertCalendarTodoRequest, UpsertCalendarTodoResponse>(
            "/v1/account/calendar/todos/upsert",
            request,
            ct,
            authToken);

    public Task<CalendarDeleteResponse> DeleteTodoAsync(
        DeleteCalendarTodoRequest request,
        CancellationToken ct = default,
        string? authToken = null) =>
        PostAsync<DeleteCalendarTodoRequest, CalendarDeleteResponse>(
            "/v1/account/calendar/todos/delete",
            request,
            ct,
            authToken);

    private async Task<TResp> GetAsync<TResp>(string path, CancellationToken ct)
    {
        // The request and response are disposed when the method returns, after the body has been
        // read.
        using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);
        AddAuth(req);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // Throws HttpRequestException for any non-2xx status before the body is read, so callers
        // never get a decoded error body.
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<TResp>(JsonOpts, ct).ConfigureAwait(false))!;
    }

    private async Task<TResp> PostAsync<TReq, TResp>(
        string path,
        TReq body,
        CancellationToken ct,
        string? authToken = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path)
        {
            Content = JsonContent.Create(body, options: JsonOpts),
        };
        AddAuth(req, authToken);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<TResp>(JsonOpts, ct).ConfigureAwait(false))!;
    }

    private void AddAuth(HttpRequestMessage req, string? authToken = null)
    {
        // A per-call token wins over the provider even when it is empty: passing "" skips the
        // provider, and the empty check below then sends no header at all.
        var token = authToken ?? _tokenProvider();
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// The same options write request bodies and read replies; case-insensitive matching lets reply
    /// properties bind whatever their casing.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts =
        new() { PropertyNameCaseInsensitive = true };
}
