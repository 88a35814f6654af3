using System.IO;
using System.Text.Json;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PeldeNor.Account;
using PeldeNor.Util;

namespace PeldeNor.Calendar;

/// <summary>
/// Runs in one of two modes chosen by the constructor: a fixed directory, where Bind does nothing,
/// or an account-scoped base directory, where Bind picks a per-account snapshot file.
/// </summary>
public sealed class CalendarLocalStore
{
    /// <summary>
    /// Current snapshot file. It becomes null after binding to no account, which turns Persist into
    /// a no-op so state stays in memory only.
    /// </summary>
    private string? _snapshotPath;
    private readonly string? _legacyEventsPath;
    private readonly string? _legacyTodosPath;
    /// <summary>
    /// Set only in account-scoped mode; Bind returns immediately while it is null.
    /// </summary>
    private readonly string? _accountScopeDir;
    /// <summary>
    /// Snapshot in the base directory that predates account binding; the first account bound
    /// inherits it by copy, after which it is deleted.
    /// </summary>
    private readonly string? _globalLegacyPath;
    private string? _boundAccountId;
    /// <summary>
    /// Separates never bound from bound to a null account, so a first Bind(null) still resets
    /// state.
    /// </summary>
    private bool _hasBound;
    /// <summary>
    /// Incremented on every Bind that changes the key; handed out with upsert callbacks and checked
    /// by the Try* methods.
    /// </summary>
    private int _bindGeneration;
    /// <summary>
    /// Per-list counters passed by reference to BulkDropSafetyGate; both are reset to zero on Bind.
    /// </summary>
    private int _eventDropBlockStreak;
    private int _todoDropBlockStreak;
    private string? _syncCursor;

    /// <summary>
    /// Receives the new record and the bind generation captured with it, so the handler can later
    /// confirm through the Try* methods.
    /// </summary>
    public Action<AccountCalendarEventRecord, int>? OnEventUpserted { get; set; }
    public Action<AccountCalendarTodoRecord, int>? OnTodoUpserted { get; set; }
    public Action? OnCalendarDeleted { get; set; }
    public event Action? Changed;

    private void RaiseChanged() => Changed?.Invoke();

    /// <summary>
    /// Guards all mutable state; callbacks and Changed are invoked only after it is released.
    /// </summary>
    private readonly object _lock = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };
    private readonly List<AccountCalendarEventRecord> _syncedEvents = new();
    private readonly List<AccountCalendarTodoRecord> _syncedTodos = new();
    private readonly CalendarPendingOverlay _overlay = new();

    /// <summary>
    /// With dir, data lives in calendar-snapshot.json there and Bind is disabled. Otherwise the
    /// base directory, defaulting under LocalApplicationData, is used, and the global snapshot is
    /// loaded until an account is bound. Directory creation errors are ignored.
    /// </summary>
    public CalendarLocalStore(string? dir = null, string? accountScopeBaseDir = null)
    {
        if (dir != null)
        {
            try { Directory.CreateDirectory(dir); } catch { }
            _snapshotPath = Path.Combine(dir, "calendar-snapshot.json");
            _legacyEventsPath = Path.Combine(dir, "calendar-events.json");
            _legacyTodosPath = Path.Combine(dir, "calendar-todos.json");
            Load();
            return;
        }
        var baseDir = accountScopeBaseDir
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeTro");
        try { Directory.CreateDirectory(baseDir); } catch { }
        _accountScopeDir = baseDir;
        _globalLegacyPath = Path.Combine(baseDir, "calendar-snapshot.json");
        _legacyEventsPath = Path.Combine(baseDir, "calendar-events.json");
        _legacyTodosPath = Path.Combine(baseDir, "calendar-todos.json");
        _snapshotPath = _globalLegacyPath;
        Load();
    }

    /// <summary>
    /// Null and empty ids both mean no account. Rebinding the same key does nothing; any other key
    /// clears synced lists, overlay, cursor and streaks before loading that account's file, so no
    /// records carry across accounts.
    /// </summary>
    public void Bind(string? accountId)
    {
        var key = string.IsNullOrEmpty(accountId) ? null : accountId;
        lock (_lock)
        {
            if (_accountScopeDir == null) return;
            if (_hasBound && key == _boundAccountId) return;
            _hasBound = true;
            _boundAccountId = key;
            _bindGeneration++;
            _syncedEvents.Clear();
            _syncedTodos.Clear();
            _overlay.Clear();
            _syncCursor = null;
            _eventDropBlockStreak = 0;
            _todoDropBlockStreak = 0;
            if (key != null)
            {
                // The file name uses a 16-hex-character digest prefix of the id rather than the
                // raw id.
                var scoped = Path.Combine(_accountScopeDir, "calendar-snapshot-" + SanitizeAccountKey(key) + ".json");
                // If this account has no file yet but the global snapshot exists, it is copied so
                // the first bound account inherits it.
                if (!File.Exists(scoped) && _globalLegacyPath != null && File.Exists(_globalLegacyPath))
                {
                    try { File.Copy(_globalLegacyPath, scoped); } catch { }
                }
                // Prefers the scoped file. If the copy failed, it reads the global file directly.
                // If neither exists, it points at the scoped path so the first Persist creates it.
                _snapshotPath = File.Exists(scoped) ? scoped : (_globalLegacyPath != null && File.Exists(_globalLegacyPath) ? _globalLegacyPath : scoped);
                Load();
                // The global file is deleted only once the scoped file is the one in use, so a
                // failed copy never removes the only copy.
                if (_snapshotPath == scoped && _globalLegacyPath != null && File.Exists(_globalLegacyPath))
                {
                    try { File.Delete(_globalLegacyPath); } catch { }
                }
            }
            else
            {
                // With no account bound, nothing is written to disk until a real account is bound.
                _snapshotPath = null;
            }
        }
        RaiseChanged();
    }

    public int BindGeneration { get { lock (_lock) return _bindGeneration; } }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and keeps the first 8 of the 32 hash bytes, giving 16
    /// lowercase hex characters.
    /// </summary>
    private static string SanitizeAccountKey(string accountId)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(accountId));
        return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    /// <summary>
    /// Applies the pending overlay on top of the synced list; callers must already hold _lock.
    /// </summary>
    private List<AccountCalendarEventRecord> MergedEvents() => _overlay.MergeEvents(_syncedEvents).ToList();

    private List<AccountCalendarTodoRecord> MergedTodos() => _overlay.MergeTodos(_syncedTodos).ToList();

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while sync mutates the
    /// store.
    /// </summary>
    public IReadOnlyList<AccountCalendarEventRecord> SyncedEventsSnapshot()
    {
        lock (_lock) return _syncedEvents.ToList();
    }

    public IReadOnlyList<AccountCalendarTodoRecord> SyncedTodosSnapshot()
    {
        lock (_lock) return _syncedTodos.ToList();
    }

    /// <summary>
    /// The setter persists immediately but does not raise Changed.
    /// </summary>
    public string? SyncCursor
    {
        get { lock (_lock) return _syncCursor; }
        set { lock (_lock) { _syncCursor = value; Persist(); } }
    }

    public IReadOnlyList<AccountCalendarEventRecord> PendingEvents()
    {
        lock (_lock) return _overlay.Export().PendingEvents.Values.ToList();
    }

    public IReadOnlyList<AccountCalendarTodoRecord> PendingTodos()
    {
        lock (_lock) return _overlay.Export().PendingTodos.Values.ToList();
    }

    /// <summary>
    /// The expected version comes from the synced copy. It is null when the id was never synced,
    /// such as an event created and deleted locally before upload.
    /// </summary>
    public IReadOnlyList<(string EventId, int? ExpectedVersion)> PendingEventDeletes()
    {
        lock (_lock)
        {
            var list = new List<(string, int?)>();
            foreach (var id in _overlay.Export().DeletedEvents)
                list.Add((id, _syncedEvents.FirstOrDefault(e => e.EventId == id)?.Version));
            return list;
        }
    }

    public IReadOnlyList<(string TodoId, int? ExpectedVersion)> PendingTodoDeletes()
    {
        lock (_lock)
        {
            var list = new List<(string, int?)>();
            foreach (var id in _overlay.Export().DeletedTodos)
                list.Add((id, _syncedTodos.FirstOrDefault(t => t.TodoId == id)?.Version));
            return list;
        }
    }

    /// <summary>
    /// The server acknowledged the delete. Dropping both the synced copy and the deletion mark
    /// keeps the id from reappearing in PendingEventDeletes.
    /// </summary>
    public void ConfirmEventDelete(string eventId)
    {
        lock (_lock)
        {
            _syncedEvents.RemoveAll(e => e.EventId == eventId);
            _overlay.ClearDeletedEvent(eventId);
            Persist();
        }
        RaiseChanged();
    }

    public void ConfirmTodoDelete(string todoId)
    {
        lock (_lock)
        {
            _syncedTodos.RemoveAll(t => t.TodoId == todoId);
            _overlay.ClearDeletedTodo(todoId);
            Persist();
        }
        RaiseChanged();
    }

    /// <summary>
    /// Behaves like ConfirmEventDelete, but returns false without changes when Bind has advanced
    /// the generation since expectedGeneration was captured.
    /// </summary>
    public bool TryConfirmEventDelete(string eventId, int expectedGeneration)
    {
        lock (_lock)
        {
            if (_bindGeneration != expectedGeneration) return false;
            _syncedEvents.RemoveAll(e => e.EventId == eventId);
            _overlay.ClearDeletedEvent(eventId);
            Persist();
        }
        RaiseChanged();
        return true;
    }

    public bool TryConfirmTodoDelete(string todoId, int expectedGeneration)
    {
        lock (_lock)
        {
            if (_bindGeneration != expectedGeneration) return false;
            _syncedTodos.RemoveAll(t => t.TodoId == todoId);
            _overlay.ClearDeletedTodo(todoId);
            Persist();
        }
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// After merging pending edits, hides records that carry DeletedAtMs.
    /// </summary>
    public IReadOnlyList<AccountCalendarEventRecord> Events()
    {
        lock (_lock) return MergedEvents().Where(e => !e.DeletedAtMs.HasValue).ToList();
    }

    public IReadOnlyList<AccountCalendarTodoRecord> Todos(bool includeCompleted = true)
    {
        lock (_lock)
        {
            return MergedTodos()
                .Where(t => !t.ArchivedAtMs.HasValue)
                .Where(t => includeCompleted || !t.Completed)
                .OrderByDescending(t => t.UpdatedAtMs)
                .ToList();
        }
    }

    public IReadOnlyList<AccountCalendarEventRecord> EventsOn(DateOnly day)
    {
        lock (_lock)
        {
            return SortByInstant(MergedEvents().Where(e =>
                !e.DeletedAtMs.HasValue && CoversDay(e, day)));
        }
    }

    /// <summary>One pass: bucket expanded occurrences by covered day for the visible range.</summary>
    public IReadOnlyDictionary<DateOnly, IReadOnlyList<AccountCalendarEventRecord>> EventsGroupedByDay(
        DateOnly windowStartDay, DateOnly windowEndDay)
    {
        lock (_lock)
        {
            // The window runs from midnight UTC of the first day to midnight UTC after the last
            // day, exclusive. For example, days D to D+6 give a seven-day window.
            var windowStart = new DateTimeOffset(windowStartDay.Year, windowStartDay.Month, windowStartDay.Day, 0, 0, 0, TimeSpan.Zero);
            var windowEnd = new DateTimeOffset(windowEndDay.Year, windowEndDay.Month, windowEndDay.Day, 0, 0, 0, TimeSpan.Zero).AddDays(1);
            var grouped = new Dictionary<DateOnly, List<AccountCalendarEventRecord>>();
            foreach (var e in MergedEvents().Where(e => !e.DeletedAtMs.HasValue))
            {
                foreach (var day in CoveredDays(e, windowStart, windowEnd))
                {
                    // Non-recurring events yield all their covered days regardless of the window,
                    // so days outside the requested range are dropped here.
                    if (day < windowStartDay || day > windowEndDay) continue;
                    if (!grouped.TryGetValue(day, out var list)) grouped[day] = list = new List<AccountCalendarEventRecord>();
                    list.Add(e);
                }
            }

            // Each day's bucket uses the same ordering as EventsOn.
            return grouped.ToDictionary(kv => kv.Key, kv => SortByInstant(kv.Value) as IReadOnlyList<AccountCalendarEventRecord>);
        }
    }

    /// <summary>
    /// Orders by parsed start instant, with ties going to the larger UpdatedAtIso string. When
    /// either start fails to parse, it falls back to ordinal order of the raw start strings with
    /// the same tie-break.
    /// </summary>
    private static List<AccountCalendarEventRecord> SortByInstant(IEnumerable<AccountCalendarEventRecord> events)
    {
        // Each start is parsed once here rather than on every comparison.
        var keyed = events.Select(e => (e, Parsed: ParseInstant(e.StartAtIso))).ToList();
        keyed.Sort((x, y) =>
        {
            if (x.Parsed is { } xa && y.Parsed is { } ya)
            {
                var c = xa.CompareTo(ya);
                if (c != 0) return c;
                return string.CompareOrdinal(y.e.UpdatedAtIso, x.e.UpdatedAtIso);
            }

            var cmp = string.CompareOrdinal(x.e.StartAtIso, y.e.StartAtIso);
            if (cmp != 0) return cmp;
            return string.CompareOrdinal(y.e.UpdatedAtIso, x.e.UpdatedAtIso);
        });
        return keyed.Select(x => x.e).ToList();
    }

    /// <summary>
    /// Null, blank or unparseable input gives null. RoundtripKind keeps a trailing Z or an explicit
    /// offset as written.
    /// </summary>
    private static DateTimeOffset? ParseInstant(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        return DateTimeOffset.TryParse(
            iso,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind,
            out var parsed)
            ? parsed
            : null;
    }

    private static bool CoversDay(AccountCalendarEventRecord e, DateOnly day)
    {
        // The expansion window runs from midnight UTC 31 days before day to midnight UTC after it.
        // Only recurring events use it; a single event is tested on its own span.
        var windowStart = new DateTimeOffset(day.Year, day.Month, day.Day, 0, 0, 0, TimeSpan.Zero).AddDays(-31);
        var windowEnd = new DateTimeOffset(day.Year, day.Month, day.Day, 0, 0, 0, TimeSpan.Zero).AddDays(1);
        foreach (var covered in CoveredDays(e, windowStart, windowEnd))
            if (covered == day) return true;
        return false;
    }

    private static IEnumerable<DateOnly> CoveredDays(AccountCalendarEventRecord e, DateTimeOffset windowStart, DateTimeOffset windowEnd)
    {
        // An unparseable start yields no days, and an unparseable end collapses the event to its
        // start instant.
        if (!DateTimeOffset.TryParse(e.StartAtIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var s)) yield break;
        if (!DateTimeOffset.TryParse(e.EndAtIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var rawEnd)) rawEnd = s;
        // An event counts as recurring when marked series_master or when any RRULE text is
        // present. Otherwise its one start/end pair is used and the window is ignored.
        IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End)> occurrences = string.Equals(
                e.RecordKind,
                "series_master",
                StringComparison.Ordinal)
            || !string.IsNullOrEmpty(e.RruleText)
            ? CalendarRecurringRuleHelper.ExpandOccurrences(
                e.RruleText,
                e.RecurrenceRule,
                s,
                rawEnd,
                windowStart,
                windowEnd)
            : new[] { (s, rawEnd) };

        foreach (var (start, occurrenceRawEnd) in occurrences)
        {
            // Coverage for all-day versus timed ranges is decided by CalendarAllDayBoundary.
            var coverage = CalendarAllDayBoundary.CoverageInterval(
                start,
                occurrenceRawEnd,
                e.AllDay,
                origin: "",
                sourceTag: e.SourceTag);
            // Days come from each boundary's own clock date. Every day from StartDay up to but
            // excluding EndExclusiveDay is yielded: StartDay D with end D+2 yields D and D+1, and
            // an end at or before the start yields nothing.
            var cursor = DateOnly.FromDateTime(coverage.StartDay.DateTime);
            DateOnly endDay = DateOnly.FromDateTime(coverage.EndExclusiveDay.DateTime);
            while (cursor < endDay)
            {
                yield return cursor;
                cursor = cursor.AddDays(1);
            }
        }
    }

    /// <summary>
    /// Creates a new record with a 32-hex-character GUID id when eventId is null or empty, and
    /// replaces otherwise. The lookup includes pending records, so repeated local edits keep
    /// CreatedAtIso and raise Version 1, 2, 3 and so on.
    /// </summary>
    public AccountCalendarEventRecord UpsertEvent(
        string? eventId, string title, string descriptionText, string startAtIso, string endAtIso,
        bool allDay = false, string? location = null, string sourceTag = "voice",
        string status = "confirmed", string? rruleText = null, System.Text.Json.JsonElement? recurrenceRule = null,
        string? seriesId = null)
    {
        AccountCalendarEventRecord r;
        int gen;
        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var id = string.IsNullOrEmpty(eventId) ? Guid.NewGuid().ToString("N") : eventId;
            var prev = MergedEvents().FirstOrDefault(e => e.EventId == id);
            var created = prev?.CreatedAtIso ?? now;
            var version = (prev?.Version ?? 0) + 1;
            // Only when both ends parse are they normalized and rewritten at second precision with
            // an explicit offset, so a trailing Z becomes +00:00 and fractional seconds are
            // dropped. Otherwise the raw strings are stored unchanged.
            if (DateTimeOffset.TryParse(startAtIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedStart)
                && DateTimeOffset.TryParse(endAtIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedEnd))
            {
                var (normStart, normEnd) = CalendarAllDayBoundary.NormalizeRequestRange(parsedStart, parsedEnd, allDay, "", sourceTag);
                startAtIso = normStart.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
                endAtIso = normEnd.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
            }

            // Any non-empty rruleText makes the record a series master whose SeriesId defaults to
            // its own id; a recurrenceRule without text still yields single.
            var recordKind = string.IsNullOrEmpty(rruleText) ? "single" : "series_master";
            var derivedSeriesId = recordKind == "single"
                ? null
                : (string.IsNullOrWhiteSpace(seriesId) ? id : seriesId);

            // SourceIdentity and DedupeKey carry over from the previous version, and a new event
            // gets an empty DedupeKey.
            r = new AccountCalendarEventRecord(
                id, title, descriptionText, startAtIso, endAtIso, allDay, location,
                Status: status, SourceTag: sourceTag,
                SourceIdentity: prev?.SourceIdentity!, DedupeKey: prev?.DedupeKey ?? "",
                RecordKind: recordKind, SeriesId: derivedSeriesId!,
                RecurrenceRule: recurrenceRule, RruleText: rruleText!,
                CreatedAtIso: created, UpdatedAtIso: now, Version: version);
            // The record is stored only as pending; the synced list changes when the server
            // confirms it.
            _overlay.UpsertPendingEvent(r);
            Persist();
            // The generation is captured inside the lock so the callback's value matches the
            // binding that produced the record.
            gen = _bindGeneration;
        }
        OnEventUpserted?.Invoke(r, gen);
        RaiseChanged();
        return r;
    }

    /// <summary>
    /// Times are Unix milliseconds. Archive, link, device and origin fields carry over from the
    /// previous version. Each call gets a fresh LastMutationId, and CompletedAtMs is reset to now
    /// on every save with completed set to true.
    /// </summary>
    public AccountCalendarTodoRecord UpsertTodo(
        string? todoId, string title, string contentText,
        string? timeHintText = null, bool completed = false, string sourceTag = "voice")
    {
        AccountCalendarTodoRecord r;
        int gen;
        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var id = string.IsNullOrEmpty(todoId) ? Guid.NewGuid().ToString("N") : todoId;
            var prev = MergedTodos().FirstOrDefault(t => t.TodoId == id);
            var created = prev?.CreatedAtMs ?? now;
            var version = (prev?.Version ?? 0) + 1;
            r = new AccountCalendarTodoRecord(
                id, title, contentText, timeHintText!, completed,
                Status: completed ? "completed" : "active",
                SourceTag: sourceTag,
                SourceIdentity: prev?.SourceIdentity!, DedupeKey: prev?.DedupeKey ?? "",
                LinkedEventId: prev?.LinkedEventId ?? "",
                CreatedAtMs: created, UpdatedAtMs: now,
                CompletedAtMs: completed ? now : null, ArchivedAtMs: prev?.ArchivedAtMs,
                Version: version, LastMutationId: Guid.NewGuid().ToString("N"),
                LastMutatedByDeviceId: prev?.LastMutatedByDeviceId ?? "", Origin: prev?.Origin ?? "voice");
            _overlay.UpsertPendingTodo(r);
            Persist();
            gen = _bindGeneration;
        }
        OnTodoUpserted?.Invoke(r, gen);
        RaiseChanged();
        return r;
    }

    public AccountCalendarTodoRecord? ToggleTodo(string todoId)
    {
        AccountCalendarTodoRecord? existing;
        lock (_lock)
        {
            existing = MergedTodos().FirstOrDefault(t => t.TodoId == todoId);
        }
        if (existing == null) return null;
        // UpsertTodo is called outside the lock so its callbacks do not run while the lock is held.
        return UpsertTodo(existing.TodoId, existing.Title, existing.ContentText,
            existing.TimeHintText, !existing.Completed, existing.SourceTag);
    }

    /// <summary>
    /// Returns false for unknown ids. Otherwise it marks the id deleted and drops any pending
    /// upsert, so an event never uploaded appears in PendingEventDeletes with no expected version.
    /// </summary>
    public bool DeleteEvent(string eventId)
    {
        lock (_lock)
        {
            if (!MergedEvents().Any(e => e.EventId == eventId)) return false;
            _overlay.MarkDeletedEvent(eventId);
            _overlay.RemovePendingEvent(eventId);
            Persist();
        }
        OnCalendarDeleted?.Invoke();
        RaiseChanged();
        return true;
    }

    public bool DeleteTodo(string todoId)
    {
        lock (_lock)
        {
            var existing = MergedTodos().FirstOrDefault(t => t.TodoId == todoId);
            if (existing == null) return false;
            var dedupeKey = existing.DedupeKey;
            _overlay.MarkDeletedTodo(todoId);
            // The overlay removal receives the record's dedupe key along with its id.
            _overlay.RemovePendingTodo(todoId, dedupeKey);
            Persist();
        }
        OnCalendarDeleted?.Invoke();
        RaiseChanged();
        return true;
    }

    // ---------- apply remote sync snapshot ----------

    public void ApplySyncedSnapshot(IReadOnlyList<AccountCalendarEventRecord> events, IReadOnlyList<AccountCalendarTodoRecord> todos)
    {
        lock (_lock)
        {
            _syncedEvents.Clear();
            _syncedEvents.AddRange(events);
            _syncedTodos.Clear();
            _syncedTodos.AddRange(todos);
            Persist();
        }
        RaiseChanged();
    }

    /// <summary>
    /// Returns false only on a generation mismatch; when a list is blocked by the gate, it still
    /// returns true.
    /// </summary>
    public bool TryApplySyncedSnapshot(
        IReadOnlyList<AccountCalendarEventRecord> events,
        IReadOnlyList<AccountCalendarTodoRecord> todos,
        string? cursor,
        int expectedGeneration)
    {
        lock (_lock)
        {
            if (_bindGeneration != expectedGeneration) return false;
            // Each list is gated separately against its own streak, so one can be replaced while
            // the other keeps its old contents.
            var evOk = BulkDropSafetyGate.ResolveBulkAccept(_syncedEvents.Count, events.Count, ref _eventDropBlockStreak);
            var tdOk = BulkDropSafetyGate.ResolveBulkAccept(_syncedTodos.Count, todos.Count, ref _todoDropBlockStreak);
            if (!evOk || !tdOk)
                Logger.Warn($"calendar_bulk_replace_blocked ev_accept={evOk} td_accept={tdOk} ev_old={_syncedEvents.Count} ev_new={events.Count} td_old={_syncedTodos.Count} td_new={todos.Count}");
            if (evOk)
            {
                _syncedEvents.Clear();
                _syncedEvents.AddRange(events);
            }
            if (tdOk)
            {
                _syncedTodos.Clear();
                _syncedTodos.AddRange(todos);
            }
            // The cursor is stored only when both lists were accepted; any block clears it to
            // null.
            _syncCursor = evOk && tdOk ? cursor : null;
            Persist();
        }
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Replaces the synced record with the server's copy, or appends it, then drops the pending
    /// edit so the server version shows through.
    /// </summary>
    public void ConfirmServerEventUpsert(AccountCalendarEventRecord server)
    {
        lock (_lock)
        {
            var idx = _syncedEvents.FindIndex(e => e.EventId == server.EventId);
            if (idx >= 0) _syncedEvents[idx] = server; else _syncedEvents.Add(server);
            _overlay.RemovePendingEvent(server.EventId);
            Persist();
        }
        RaiseChanged();
    }

    public void ConfirmServerTodoUpsert(AccountCalendarTodoRecord server)
    {
        lock (_lock)
        {
            var idx = _syncedTodos.FindIndex(t => t.TodoId == server.TodoId);
            if (idx >= 0) _syncedTodos[idx] = server; else _syncedTodos.Add(server);
            _overlay.RemovePendingTodo(server.TodoId, server.DedupeKey);
            Persist();
        }
        RaiseChanged();
    }

    public bool TryConfirmServerEventUpsert(AccountCalendarEventRecord server, int expectedGeneration)
    {
        lock (_lock)
        {
            if (_bindGeneration != expectedGeneration) return false;
            var idx = _syncedEvents.FindIndex(e => e.EventId == server.EventId);
            if (idx >= 0) _syncedEvents[idx] = server; else _syncedEvents.Add(server);
            _overlay.RemovePendingEvent(server.EventId);
            Persist();
        }
        RaiseChanged();
        return true;
    }

    public bool TryConfirmServerTodoUpsert(AccountCalendarTodoRecord server, int expectedGeneration)
    {
        lock (_lock)
        {
            if (_bindGeneration != expectedGeneration) return false;
            var idx = _syncedTodos.FindIndex(t => t.TodoId == server.TodoId);
            if (idx >= 0) _syncedTodos[idx] = server; else _syncedTodos.Add(server);
            _overlay.RemovePendingTodo(server.TodoId, server.DedupeKey);
            Persist();
        }
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Converts to the date in the machine's local time zone, unlike the UTC-midnight windows used
    /// elsewhere. On failure it returns false with the default date.
    /// </summary>
    private static bool TryParseIsoDate(string iso, out DateOnly day)
    {
        if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dto))
        {
            day = DateOnly.FromDateTime(dto.LocalDateTime);
            return true;
        }

        day = default;
        return false;
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_snapshotPath))
            {
                var snap = JsonSerializer.Deserialize<CalendarStoreSnapshot>(File.ReadAllText(_snapshotPath), JsonOpts);
                if (snap != null)
                {
                    if (snap.SyncedEvents != null) { _syncedEvents.Clear(); _syncedEvents.AddRange(snap.SyncedEvents); }
                    if (snap.SyncedTodos != null) { _syncedTodos.Clear(); _syncedTodos.AddRange(snap.SyncedTodos); }
                    if (snap.Overlay != null) _overlay.Restore(snap.Overlay);
                    _syncCursor = snap.SyncCursor;
                    return;
                }
            }

            if (File.Exists(_legacyEventsPath))
            {
                var evs = JsonSerializer.Deserialize<List<AccountCalendarEventRecord>>(File.ReadAllText(_legacyEventsPath), JsonOpts);
                if (evs != null) foreach (var e in evs) _overlay.UpsertPendingEvent(e);
            }

            if (File.Exists(_legacyTodosPath))
            {
                var todos = JsonSerializer.Deserialize<List<AccountCalendarTodoRecord>>(File.ReadAllText(_legacyTodosPath), JsonOpts);
                if (todos != null) foreach (var t in todos) _overlay.UpsertPendingTodo(t);
            }

            // Writes the new snapshot first and deletes the separate files only if the snapshot
            // now exists, since Persist swallows write errors.
            if (File.Exists(_legacyEventsPath) || File.Exists(_legacyTodosPath))
            {
                Persist();
                if (File.Exists(_snapshotPath))
                {
                    try { File.Delete(_legacyEventsPath!); } catch { }
                    try { File.Delete(_legacyTodosPath!); } catch { }
                }
            }
        }
        catch
        {
            // On any read or parse failure, a copy of the snapshot is kept as .bak, overwriting an
            // earlier one. Whatever was loaded before the failure stays in memory.
            try { if (_snapshotPath != null && File.Exists(_snapshotPath)) File.Copy(_snapshotPath, _snapshotPath + ".bak", true); } catch { }
        }
    }

    /// <summary>
    /// Rewrites the whole file from copies of current state. Callers hold _lock except during
    /// construction. Write errors are swallowed, so memory can differ from disk.
    /// </summary>
    private void Persist()
    {
        if (_snapshotPath == null) return;
        try
        {
            var snap = new CalendarStoreSnapshot(
                _syncedEvents.ToList(),
                _syncedTodos.ToList(),
                _overlay.Export(),
                _syncCursor);
            File.WriteAllText(_snapshotPath, JsonSerializer.Serialize(snap, JsonOpts));
        }
        catch { }
    }
}
