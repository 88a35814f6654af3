using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PeldeNor.Calendar;
using PeldeNor.Notes;

namespace PeldeNor.Account;

/// <summary>
/// Owns one signed-in session's sync: token refresh, push of local upserts and deletes, and
/// per-account store rebinding. All submits return false rather than throw, except on cancellation.
/// </summary>
public sealed class AccountSyncCoordinator
{
    public static string ResolveBaseUrl()
    {
        var env = System.Environment.GetEnvironmentVariable("LORMETRO_API_BASE_URL");
        // Trailing slashes are trimmed so callers can append "/path" without producing a double
        // slash.
        if (!string.IsNullOrWhiteSpace(env)) return env.TrimEnd('/');
        return "https://api.sync-service.example";
    }

    public AccountSessionStore Session { get; }
    public ConsumerDevice Device { get; }
    public AccountAuthApiClient Auth { get; }
    public AccountProfileApiClient Profile { get; }
    public NotesLocalStore NotesStore { get; }
    public CalendarLocalStore CalendarStore { get; }

    private readonly NotesSyncEngine _notesSync;
    private readonly CalendarSyncEngine _calendarSync;
    private readonly NotesApiClient _notesApi;
    private readonly CalendarApiClient _calendarApi;

    // Serializes single-flight token refresh: concurrent callers share one task.
    private readonly object _refreshLock = new();
    /// <summary>
    /// Null when no refresh is running; set only while a refresh task is still pending, and cleared
    /// by that task itself on completion.
    /// </summary>
    private Task<string?>? _refreshTask;

    // Proactive background refresh. Schedules a single-shot callback before the access token expires
    // so active users don't keep eating the on-demand-401 path AND idle-then-resume users don't end
    // up with an expired access until their next sync fire.
    private readonly object _proactiveLock = new();
    private readonly Func<TimeSpan, CancellationToken, Task> _proactiveDelay;
    private CancellationTokenSource? _proactiveCts;

    // Concurrency guard for parallel submit dedupe.
    // Store callbacks, the login path and explicit Submit{Event,Todo,Note}UpsertAsync
    // callers can race each other. Concurrent callers would duplicate the POST and may
    // produce conflict floods when the server returns LWW versions out of order. Here we
    // serialise per-(generation,entity_id) submit so only one in-flight HTTP request
    // exists per (gen,entity); later callers return false instead of posting again.
    private readonly object _inFlightLock = new();
    private readonly System.Collections.Generic.HashSet<string> _inFlight = new();

    /// <summary>
    /// Construct the account-sync coordinator. `proactiveDelay` lets tests inject a
    /// fake delay implementation so the proactive-refresh scheduler can be exercised
    /// without wall-clock waits.
    /// Production callers leave it null and get Task.Delay.
    /// </summary>
    public AccountSyncCoordinator(
        HttpClient http,
        string? baseUrl = null,
        AccountSessionStore? session = null,
        Func<TimeSpan, CancellationToken, Task>? proactiveDelay = null)
    {
        // An explicit baseUrl wins over the environment variable, which in turn wins over the
        // built-in default.
        var url = baseUrl ?? ResolveBaseUrl();
        Session = session ?? new AccountSessionStore();
        _proactiveDelay = proactiveDelay ?? Task.Delay;
        Device = new ConsumerDevice();
        Auth = new AccountAuthApiClient(http, url, Device.Id, Session);
        Profile = new AccountProfileApiClient(http, url, tokenProvider: () => Session.AccessTokenOrNull);
        _notesApi = new NotesApiClient(http, url, tokenProvider: () => Session.AccessTokenOrNull);
        _calendarApi = new CalendarApiClient(http, url, tokenProvider: () => Session.AccessTokenOrNull);
        NotesStore = new NotesLocalStore();
        CalendarStore = new CalendarLocalStore();
        _notesSync = new NotesSyncEngine(_notesApi, NotesStore, Device.Id);
        _calendarSync = new CalendarSyncEngine(_calendarApi, CalendarStore, Device.Id);

        // Automatic push-on-edit for the account create→edit UX case (all entity types).
        // Callbacks carry (record, generation at create time). The fire-and-forget
        // Submit*UpsertAsync passes that generation through so a delayed task that
        // started before a rebind cannot POST a stale write or overwrite the new-account
        // store with a stale server response.
        CalendarStore.OnEventUpserted = (local, gen) =>
            FireAndForget(SubmitEventUpsertAsync(local, ct: default, writeGeneration: gen));
        CalendarStore.OnTodoUpserted = (local, gen) =>
            FireAndForget(SubmitTodoUpsertAsync(local, ct: default, writeGeneration: gen));

        // Calendar local delete → push DELETE so remote doesn't LWW-resurrect on the next
        // refresh. Entries that never reached the server are
        // confirmed locally without a network round-trip.
        CalendarStore.OnCalendarDeleted = () =>
            FireAndForget(SubmitCalendarDeletesAsync());

        // Notes: push upserts and DELETEs for account edits so the note doesn't resurrect
        // remotely on next refresh.
        NotesStore.OnNoteUpserted = (local, gen) =>
            FireAndForget(SubmitNoteUpsertAsync(local, ct: default, writeGeneration: gen));
        NotesStore.OnNoteDeleted = () =>
            FireAndForget(SubmitNoteDeletesAsync());

        // Subscribe before the initial call so a session change raised during construction is not
        // missed; the direct call performs the first bind and schedules refresh.
        Session.SessionChanged += HandleSessionChanged;
        HandleSessionChanged();
    }

    private string? _lastBoundAccountId;
    // Whether this coordinator instance has performed at least one rebind. Gates the
    // "no change → skip" check so the initial bind (which happens to match the
    // null-bound state of a fresh store) still fires the first bind.
    // Without this flag, the same-account skip would prevent the
    // first-time hydration on Windows. Windows stores default to null until bound.
    private bool _hasBoundOnce;

    private void HandleSessionChanged()
    {
        // Always (re)schedule the proactive refresh on every session change — token TTL can
        // change without an account switch. Schedule first so the cancel/reschedule
        // pairing is independent of the rebind path's same-account skip.
        ScheduleProactiveRefresh();

        // Same-account skip is only safe AFTER we've bound at least once: prior to the
        // first bind the store still has accountId=null which equals the initial
        // _lastBoundAccountId null, so the early return would block the
        // first per-account bind.
        var inSession = Session.AccountIdOrNull;
        // Empty and null account ids are treated alike, so signing out always binds the stores to
        // null.
        var target = string.IsNullOrEmpty(inSession) ? null : inSession;
        if (_hasBoundOnce && target == _lastBoundAccountId) return;
        _hasBoundOnce = true;
        _lastBoundAccountId = target;
        // Discard any submit marker still in flight for the previous account — its captured
        // (record, gen) is from the old store. Bind() bumps the generation and the stale-task
        // guard rejects the response, but only if we remove the in-flight marker so the new
        // account's own (record, gen) can re-submit fresh rather than be deduped against the
        // old one.
        lock (_inFlightLock) { _inFlight.Clear(); }
        // Calendar then notes; each Bind bumps that store's BindGeneration, which invalidates any
        // submit that captured the old generation.
        CalendarStore.Bind(target);
        NotesStore.Bind(target);
    }

    private void ScheduleProactiveRefresh()
    {
        lock (_proactiveLock)
        {
            _proactiveCts?.Cancel();
            _proactiveCts = null;
            if (!Session.IsSignedIn) return;
            var expiresAt = Session.AccessExpiresAtMs;
            if (expiresAt <= 0) return; // no valid access expiry known → wait for the
                                       // on-demand 401 path; firing on a fake budget
                                       // would burn refresh-token rotations
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Integer division truncates: 3599999 ms left gives 3599 s. An already-expired token
            // gives a negative TTL, which the 30 s floor below absorbs.
            var ttlSeconds = (expiresAt - nowMs) / 1000;
            var delaySec = ComputeProactiveDelaySeconds(ttlSeconds);
            var cts = new CancellationTokenSource();
            _proactiveCts = cts;
            FireAndForget(RunProactiveRefreshAsync(delaySec, cts));
        }
    }

    /// <summary>
    /// Compute the proactive-refresh delay (seconds) given the access token's remaining
    /// TTL — internal so a unit test can pin the short-TTL edge case.
    /// </summary>
    internal static long ComputeProactiveDelaySeconds(long ttlSeconds)
    {
        // Refresh lead is 10% of the TTL but at least 60 s. Example: TTL 3600 gives lead 360 and
        // delay 3240; TTL 300 gives lead 60 and delay 240; TTL 50 gives delay max(30, -10) = 30.
        var refreshBeforeSec = Math.Max(60L, (long)(ttlSeconds * 0.10));
        return Math.Max(30L, ttlSeconds - refreshBeforeSec);
    }

    private async Task RunProactiveRefreshAsync(long delaySec, CancellationTokenSource cts)
    {
        try
        {
            // Cancelled when a later session change reschedules; that path returns quietly so only
            // the newest schedule fires.
            await _proactiveDelay(TimeSpan.FromSeconds(delaySec), cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Hard guard at fire time: a session-rotating trigger racing us into the delay
        // is sufficient to fire the callback after cancel landed. Re-check signed-in AND
        // that THIS cts was not cancelled before issuing the refresh.
        if (cts.IsCancellationRequested || !Session.IsSignedIn) return;
        try
        {
            // Force a refresh; errors are swallowed: the next user-driven refresh or
            // on-demand 401 path will retry. We never mutate server state from this path.
            Util.Logger.Info($"account_proactive_token_refresh_fire delay_sec={delaySec}");
            await ForceRefreshTokenAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Util.Logger.Warn("account_proactive_token_refresh_fail err=" + ex.Message); }
    }

    /// <summary>
    /// Fire-and-forget an already-scoped task (Submit*UpsertAsync carry their own
    /// (record, generation) so OnXxxUpserted callbacks can queue scoped work then return).
    /// Attaches a continuation that observes (and drops) any exception.
    /// </summary>
    private static void FireAndForget(Task task)
    {
        // Reading Exception marks a faulted task as observed so it is not reported as an
        // unobserved task exception; successful and cancelled tasks skip the continuation.
        task.ContinueWith(static t => { _ = t.Exception; },
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Push a single local note edit to the account server.
    /// Submit gates on (1) signed-in state, (2) the captured generation still matching
    /// NotesStore.BindGeneration (rebind seals stale completions), and (3) in-flight dedupe for the
    /// (gen, note_id) so the OnNoteUpserted fire-and-forget path can't POST twice while a prior call
    /// is still awaiting.
    /// </summary>
    public async Task<bool> SubmitNoteUpsertAsync(
        AccountNoteRecordView local, CancellationToken ct = default, int? writeGeneration = null)
    {
        if (!Session.IsSignedIn) return false;
        var gen = writeGeneration ?? NotesStore.BindGeneration;
        // The key includes the generation, so the same note under a new binding is not deduped
        // against an old in-flight submit.
        var inflightKey = gen + ":note:" + local.NoteId;
        // A false here means another caller is already posting this entity; the record stays
        // pending in the store for a later sweep.
        if (!TryBeginInFlight(inflightKey)) return false; // dedupe parallel callers
        try
        {
            await EnsureFreshTokenAsync(ct).ConfigureAwait(false);
            // Checked after the await because a rebind can happen while the token refresh is in
            // progress.
            if (NotesStore.BindGeneration != gen) return false;
            var token = Session.AccessTokenOrNull;
            // Re-checked right before building the request so the token read and the POST both
            // belong to the same binding.
            if (NotesStore.BindGeneration != gen) return false;
            // Ship sourceTag + starred so direct account-save of
            // an imported note keeps its source bucket and a starred-clear edit isn't dropped;
            // completed is shipped for the same reason, so a toggled todo does not snap back.
            var record = new AccountNotesUpsertNotePayload(
                NoteId: local.NoteId,
                Kind: local.Kind,
                BoardIds: local.BoardIds,
                SourceTag: local.SourceTag,
                Title: local.Title,
                BodyMarkdown: local.BodyMarkdown,
                PlainText: local.PlainText,
                Attachments: Array.Empty<NoteAttachmentRefInput>(),
                Starred: local.Starred,
                Completed: local.Completed);
            var request = new AccountNotesUpsertRequest(
                Note: record,
                ClientMutationId: StableMutationId("note", local.NoteId),
                DeviceId: Device.Id,
                BaseVersion: local.Version <= 1 ? null : local.Version - 1);
            var response = await _notesApi.UpsertAsync(request, ct, token).ConfigureAwait(false);
            if (response is null) return false;
            // The store confirms only if gen still matches, so a response that arrives after a
            // rebind is not written into the new account's store.
            return NotesStore.TryConfirmServerUpsert(response, gen);
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
        finally { EndInFlight(inflightKey); }
    }

    /// <summary>
    /// Push a single local event edit to the account server. No-op (false) when signed out.
    /// Accepts `writeGeneration` so the stale-task guard rejects out-of-turn completions.
    /// </summary>
    public async Task<bool> SubmitEventUpsertAsync(
        AccountCalendarEventRecord local, CancellationToken ct = default, int? writeGeneration = null)
    {
        if (!Session.IsSignedIn) return false;
        var gen = writeGeneration ?? CalendarStore.BindGeneration;
        var inflightKey = gen + ":event:" + local.EventId;
        if (!TryBeginInFlight(inflightKey)) return false;
        // EndInFlight runs in the finally block so any exit path
        // (early return on stale gen, submit success, exception) clears the marker.
        try
        {
            await EnsureFreshTokenAsync(ct).ConfigureAwait(false);
            if (CalendarStore.BindGeneration != gen) return false;
            var token = Session.AccessTokenOrNull;
            if (CalendarStore.BindGeneration != gen) return false;
            var request = new UpsertCalendarEventRequest(
                ClientMutationId: StableMutationId("event", local.EventId),
                DeviceId: Device.Id,
                BaseVersion: local.Version <= 1 ? null : local.Version - 1,
                Record: new UpsertCalendarEventRecordPayload(
                    EventId: local.EventId,
                    Title: local.Title,
                    DescriptionText: local.DescriptionText,
                    StartAtIso: local.StartAtIso,
                    EndAtIso: local.EndAtIso,
                    AllDay: local.AllDay,
                    Location: local.Location,
                    Status: local.Status,
                    SourceTag: local.SourceTag,
                    SourceIdentity: local.SourceIdentity,
                    DedupeKey: local.DedupeKey,
                    CalendarSystem: local.CalendarSystem,
                    RecordKind: local.RecordKind,
                    SeriesId: local.SeriesId,
                    RecurrenceRule: local.RecurrenceRule,
                    RruleText: local.RruleText,
                    ExceptionKind: local.ExceptionKind,
                    InstanceOriginalStartAtIso: local.InstanceOriginalStartAtIso,
                    Origin: EventOrigin(local)));
            var response = await _calendarApi.UpsertEventAsync(request, ct, token).ConfigureAwait(false);
            if (response is null) return false;
            // Only the returned record is confirmed; a gen mismatch makes this return false
            // without touching the store.
            return CalendarStore.TryConfirmServerEventUpsert(response.Record, gen);
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
        finally { EndInFlight(inflightKey); }
    }

    /// <summary>
    /// Push a single local todo edit to the account server. Returns false (so the caller keeps
    /// it pending) when signed out, when a rebind happened meanwhile, or when the server
    /// rejects the write (e.g. LWW conflict). Accepts `writeGeneration` to gate on
    /// stale-completion-after-rebind.
    /// </summary>
    public async Task<bool> SubmitTodoUpsertAsync(
        AccountCalendarTodoRecord local, CancellationToken ct = default, int? writeGeneration = null)
    {
        if (!Session.IsSignedIn) return false;
        var gen = writeGeneration ?? CalendarStore.BindGeneration;
        var inflightKey = gen + ":todo:" + local.TodoId;
        if (!TryBeginInFlight(inflightKey)) return false;
        try
        {
            await EnsureFreshTokenAsync(ct).ConfigureAwait(false);
            if (CalendarStore.BindGeneration != gen) return false;
            var token = Session.AccessTokenOrNull;
            if (CalendarStore.BindGeneration != gen) return false;
            var request = new UpsertCalendarTodoRequest(
                ClientMutationId: StableMutationId("todo", local.TodoId),
                DeviceId: Device.Id,
                BaseVersion: local.Version <= 1 ? null : local.Version - 1,
                Record: new UpsertCalendarTodoRecordPayload(
                    TodoId: local.TodoId,
                    Title: local.Title,
                    ContentText: local.ContentText,
                    TimeHintText: local.TimeHintText,
                    Completed: local.Completed,
                    Status: local.Status,
                    SourceTag: local.SourceTag,
                    SourceIdentity: local.SourceIdentity,
                    DedupeKey: local.DedupeKey,
                    LinkedEventId: local.LinkedEventId,
                    CompletedAtMs: local.CompletedAtMs,
                    ArchivedAtMs: local.ArchivedAtMs,
                    Origin: local.Origin));
            var response = await _calendarApi.UpsertTodoAsync(request, ct, token).ConfigureAwait(false);
            if (response is null) return false;
            return CalendarStore.TryConfirmServerTodoUpsert(response.Record, gen);
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
        finally { EndInFlight(inflightKey); }
    }

    /// <summary>
    /// Perform login. On success refreshes both local stores and then submits any pending
    /// local changes. Caller may supply a CancellationToken tied to UI shutdown.
    /// </summary>
    public async Task<bool> LoginAsync(string phone, string password, CancellationToken ct = default)
    {
        var prof = await Auth.LoginPasswordAsync(phone, password, rememberDevice: true, ct).ConfigureAwait(false);
        if (prof is null) return false;
        // Refresh comes before the pending sweep so local pending records are pushed after the
        // server state has been pulled in.
        await RefreshAllAsync(ct).ConfigureAwait(false);
        // Migration sweep after login. SubmitAllPendingAsync walks the pending
        // upserts and deletes of both stores and POSTs them; the server ingest is idempotent
        // so records the remote already has get the same "ok/unchanged" response.
        await SubmitAllPendingAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Marks a submit key as in flight. Returns false when a parallel caller already holds
    /// the same key (parallel submit dedupe).
    /// </summary>
    private bool TryBeginInFlight(string key)
    {
        lock (_inFlightLock)
        {
            // HashSet.Add returns false for a duplicate, which is what makes this a non-blocking
            // try-acquire.
            return _inFlight.Add(key);
        }
    }

    private void EndInFlight(string key)
    {
        lock (_inFlightLock)
        {
            _inFlight.Remove(key);
        }
    }

    /// <summary>
    /// Ensure an access token exists, refreshing on demand. Returns null when not signed in
    /// or when no refresh token is available.
    /// </summary>
    public async Task<string?> EnsureFreshTokenAsync(CancellationToken ct = default)
    {
        if (!Session.IsSignedIn) return null;
        // A present token is returned even if it is expired; expiry is handled by the proactive
        // timer or a forced refresh after a 401.
        if (Session.AccessTokenOrNull is not null) return Session.AccessTokenOrNull;
        if (string.IsNullOrEmpty(Session.RefreshTokenOrNull)) return null;
        return await RefreshTokenSingleFlightAsync(force: false, ct).ConfigureAwait(false);
    }

    public Task<string?> ForceRefreshTokenAsync(CancellationToken ct = default)
    {
        return RefreshTokenSingleFlightAsync(force: true, ct);
    }

    // Single-flight async refresh: only one underlying HTTP roundtrip runs at a time.
    // `force`: when true, bypasses the "access token present → return current"
    // early-return. Callers that observed a 401 with a non-null token MUST pass `force = true`
    // so a refresh-after-401 actually fires (FetchAccountSnapshotAsync relies on this).
    private Task<string?> RefreshTokenSingleFlightAsync(bool force, CancellationToken ct)
    {
        if (!Session.IsSignedIn) return Task.FromResult<string?>(null);
        if (string.IsNullOrEmpty(Session.RefreshTokenOrNull)) return Task.FromResult<string?>(null);

        lock (_refreshLock)
        {
            // Without force, a token that appeared while the caller waited for the lock is
            // returned instead of rotating again.
            if (!force && Session.AccessTokenOrNull is not null)
            {
                return Task.FromResult(Session.AccessTokenOrNull);
            }
            // Concurrent callers share one refresh so a refresh token is not spent twice.
            if (_refreshTask is not null) return _refreshTask;
            var t = RunRefreshTokenAsync(ct);
            // A task that finished synchronously has already run its finally block; storing it
            // would leave a completed task cached and block every future refresh.
            if (!t.IsCompleted)
            {
                _refreshTask = t;
            }
            return t;
        }
    }

    private async Task<string?> RunRefreshTokenAsync(CancellationToken ct)
    {
        try
        {
            await Auth.RefreshAsync(ct).ConfigureAwait(false);
            return Session.AccessTokenOrNull;
        }
        finally
        {
            lock (_refreshLock)
            {
                // Cleared under the same lock the creator uses, so a new caller never picks up a
                // finished task.
                _refreshTask = null;
            }
        }
    }

    // Profile reads go through AccountProfileApiClient which
    // exposes accountCode / httpStatus on a typed exception. The refresh-on-401 path calls
    // ForceRefreshTokenAsync so a real 401 actually triggers the bearer-rotation hop.
    public async Task<AccountProfileSnapshot?> FetchAccountSnapshotAsync(CancellationToken ct = default)
    {
        var token = await EnsureFreshTokenAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(token)) return null;
        try { return await Profile.LoadAuthoritativeSnapshotAsync(token!, ct).ConfigureAwait(false); }
        catch (AccountProfileRequestException ex) when (IsAccessTokenInvalid(ex))
        {
            var refreshed = await ForceRefreshTokenAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(refreshed)) return null;
            return await Profile.LoadAuthoritativeSnapshotAsync(refreshed!, ct).ConfigureAwait(false);
        }
    }

    private static bool IsAccessTokenInvalid(AccountProfileRequestException ex)
    {
        if (!ex.StatusCode.HasValue) return false;
        var status = ex.StatusCode.Value;
        // Only 401/403 carrying ACCOUNT_TOKEN_INVALID trigger a retry; other auth failures
        // propagate to the caller.
        if (status != System.Net.HttpStatusCode.Unauthorized
            && status != System.Net.HttpStatusCode.Forbidden) return false;
        return string.Equals(ex.AccountCode, "ACCOUNT_TOKEN_INVALID", StringComparison.Ordinal);
    }

    /// <summary>
    /// Refresh both notes and calendar local stores against the server (online authoritative).
    /// Safe to call when signed out → no-ops.
    /// </summary>
    public async Task RefreshAllAsync(CancellationToken ct = default)
    {
        if (!Session.IsSignedIn)
        {
            Util.Logger.Info($"sync_refresh_all_skipped reason=not_signed_in");
            return;
        }
        Util.Logger.Info($"sync_refresh_all_start");
        await EnsureFreshTokenAsync(ct).ConfigureAwait(false);
        // A refresh failure is logged rather than thrown, so LoginAsync still goes on to the
        // pending sweep.
        try
        {
            // Notes refresh runs first; if it throws, the calendar refresh is skipped for this
            // call.
            await _notesSync.RefreshAsync(ct).ConfigureAwait(false);
            await _calendarSync.RefreshAsync(ct).ConfigureAwait(false);
            Util.Logger.Info($"sync_refresh_all_done");
        }
        catch (Exception ex)
        {
            Util.Logger.Warn($"sync_refresh_all_failed err={ex.Message}");
        }
    }

    /// <summary>
    /// Submit all locally-pending upserts and deletes for every entity type. Returns the count
    /// of records confirmed locally. Each drained submit captures the current BindGeneration
    /// and passes it through so stale completions can no-op.
    /// </summary>
    public async Task<int> SubmitAllPendingAsync(CancellationToken ct = default)
    {
        if (!Session.IsSignedIn) return 0;
        await EnsureFreshTokenAsync(ct).ConfigureAwait(false);

        // Capture notes BindGeneration before upserts
        var notesGen = NotesStore.BindGeneration;
        var calGen = CalendarStore.BindGeneration;
        int ok = 0;
        foreach (var note in NotesStore.PendingRecords())
            if (await SubmitNoteUpsertAsync(note, ct, writeGeneration: notesGen).ConfigureAwait(false)) ok++;
        foreach (var ev in CalendarStore.PendingEvents())
            if (await SubmitEventUpsertAsync(ev, ct, writeGeneration: calGen).ConfigureAwait(false)) ok++;
        foreach (var td in CalendarStore.PendingTodos())
            if (await SubmitTodoUpsertAsync(td, ct, writeGeneration: calGen).ConfigureAwait(false)) ok++;
        // Flush locally-deleted tombstones so e.g. a todo removed from the list doesn't
        // reappear. Generation-gated.
        ok += await SubmitNoteDeletesAsync(ct).ConfigureAwait(false);
        ok += await SubmitCalendarDeletesAsync(ct).ConfigureAwait(false);
        return ok;
    }

    /// Push pending local event/todo deletes to the account server so they don't
    /// LWW-resurrect on the next refresh, then confirm them locally. No-op when signed out.
    /// Generation-gated: if a rebind happened during the token await or between calls,
    /// stop so the old account's tombstones don't push to the new account and confirms
    /// don't apply to the new store.
    public async Task<int> SubmitCalendarDeletesAsync(CancellationToken ct = default)
    {
        if (!Session.IsSignedIn) return 0;
        await EnsureFreshTokenAsync(ct).ConfigureAwait(false);
        var gen = CalendarStore.BindGeneration;
        int ok = 0;
        foreach (var (eventId, syncedVersion) in CalendarStore.PendingEventDeletes())
        {
            // Checked on every iteration because each delete awaits and a rebind can land between
            // items.
            if (CalendarStore.BindGeneration != gen) break;
            // Hydration tombstones (synced_version=null) never reached the server; drop directly.
            if (syncedVersion is null)
            {
                // Confirmed with no network call; the delete counts toward the result.
                if (CalendarStore.TryConfirmEventDelete(eventId, gen)) ok++;
                continue;
            }
            try
            {
                var token = Session.AccessTokenOrNull;
                if (CalendarStore.BindGeneration != gen) break;
                // Delete mutation ids are random per attempt, unlike upserts, so a retry is sent
                // as a new mutation.
                var r = await _calendarApi.DeleteEventAsync(new DeleteCalendarEventRequest(System.Guid.NewGuid().ToString("N"), Device.Id, syncedVersion.Value, eventId), ct, token).ConfigureAwait(false);
                // A null response leaves the tombstone pending for the next submit.
                if (r is null) continue;
                if (CalendarStore.TryConfirmEventDelete(eventId, gen)) ok++;
            }
            catch (OperationCanceledException) { throw; }
            catch { /* leave pending; retry next submit */ }
        }
        foreach (var (todoId, syncedVersion) in CalendarStore.PendingTodoDeletes())
        {
            if (CalendarStore.BindGeneration != gen) break;
            if (syncedVersion is null)
            {
                if (CalendarStore.TryConfirmTodoDelete(todoId, gen)) ok++;
                continue;
            }
            try
            {
                var token = Session.AccessTokenOrNull;
                if (CalendarStore.BindGeneration != gen) break;
                var r = await _calendarApi.DeleteTodoAsync(new DeleteCalendarTodoRequest(System.Guid.NewGuid().ToString("N"), Device.Id, syncedVersion.Value, todoId), ct, token).ConfigureAwait(false);
                if (r is null) continue;
                if (CalendarStore.TryConfirmTodoDelete(todoId, gen)) ok++;
            }
            catch (OperationCanceledException) { throw; }
            catch { /* leave pending; retry next submit */ }
        }
        return ok;
    }

    /// Push pending local note deletes to the account server so they don't
    /// LWW-resurrect on the next NotesSync refresh, then confirm them locally. Mirrors
    /// SubmitCalendarDeletesAsync.
    public async Task<int> SubmitNoteDeletesAsync(CancellationToken ct = default)
    {
        if (!Session.IsSignedIn) return 0;
        await EnsureFreshTokenAsync(ct).ConfigureAwait(false);
        var gen = NotesStore.BindGeneration;
        int ok = 0;
        foreach (var (noteId, syncedVersion) in NotesStore.PendingDeletes())
        {
            if (NotesStore.BindGeneration != gen) break;
            if (syncedVersion is null)
            {
                if (NotesStore.TryConfirmDelete(noteId, gen)) ok++;
                continue;
            }
            try
            {
                var token = Session.AccessTokenOrNull;
                if (NotesStore.BindGeneration != gen) break;
                var req = new AccountNotesDeleteRequest(
                    NoteId: noteId,
                    ClientMutationId: System.Guid.NewGuid().ToString("N"),
                    DeviceId: Device.Id,
                    BaseVersion: syncedVersion.Value);
                var r = await _notesApi.DeleteAsync(req, ct, token).ConfigureAwait(false);
                if (r is null) continue;
                if (NotesStore.TryConfirmDelete(noteId, gen)) ok++;
            }
            catch (OperationCanceledException) { throw; }
            catch { /* leave pending; retry next submit */ }
        }
        return ok;
    }

    private static string EventOrigin(AccountCalendarEventRecord local) =>
        // The record carries no origin: manual edits are tagged "manual", every other local
        // write (the voice and Quick Echo paths) comes from Quick Echo.
        string.Equals(local.SourceTag, "manual", StringComparison.OrdinalIgnoreCase) ? "local_manual" : "quick_echo";

    /// <summary>
    /// Entity-id-derived deterministic mutation id. A stable prefix keeps logs/metrics groupable.
    /// mutation_id = md5("<prefix>:<stable_id>").
    /// </summary>
    private static string StableMutationId(string prefix, string stableId)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        var bytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"{prefix}:{stableId}"));
        // MD5 gives exactly 16 bytes, the size a Guid needs. The same prefix and id always map to
        // the same mutation id, so retries of one entity repeat the same id.
        var guid = new Guid(bytes);
        return guid.ToString("N");
    }
}
