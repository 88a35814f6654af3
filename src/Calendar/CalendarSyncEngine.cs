using PeldeNor.Localization;

namespace PeldeNor.Calendar;

public sealed class CalendarSyncEngine {
    /// <summary>
    /// One refresh reads at most 8 pages of 500, about 4000 changed records.
    /// </summary>
    private const int PageLimit = 500;
    private const int MaxPages = 8;

    private readonly CalendarApiClient _api;
    private readonly CalendarLocalStore _store;
    private readonly string? _deviceId;

    public CalendarSyncEngine(CalendarApiClient api, CalendarLocalStore store, string? deviceId = null) {
        _api = api;
        _store = store;
        _deviceId = deviceId;
    }

    public async Task<(IReadOnlyList<AccountCalendarEventRecord> Events, IReadOnlyList<AccountCalendarTodoRecord> Todos, string Cursor)> FetchFullSnapshotAsync(
        string? startCursor = null,
        IReadOnlyList<AccountCalendarEventRecord>? eventSeed = null,
        IReadOnlyList<AccountCalendarTodoRecord>? todoSeed = null,
        CancellationToken ct = default) {

        var eventIndex = new Dictionary<string, AccountCalendarEventRecord>();
        var todoIndex = new Dictionary<string, AccountCalendarTodoRecord>();

        if (eventSeed is not null) {
            foreach (var record in eventSeed) {
                eventIndex[record.EventId] = record;
            }
        }
        if (todoSeed is not null) {
            foreach (var record in todoSeed) {
                todoIndex[record.TodoId] = record;
            }
        }

        string? nextCursor = startCursor;
        string? finalCursor = startCursor;
        int remaining = MaxPages;

        while (remaining > 0) {
            remaining--;
            var response = await _api.SyncAsync(nextCursor, PageLimit, _deviceId, ct).ConfigureAwait(false);
            // A null response ends paging and returns what has been merged so far, with the last
            // cursor received.
            if (response is null) {
                break;
            }

            foreach (var record in response.Events) {
                eventIndex[record.EventId] = record;
            }
            foreach (var record in response.Todos) {
                todoIndex[record.TodoId] = record;
            }
            // Deletions run after the upserts of the same page, so an id that is both updated and
            // deleted in one page ends up removed.
            foreach (var deletedId in response.DeletedEventIds) {
                eventIndex.Remove(deletedId);
            }
            foreach (var deletedId in response.DeletedTodoIds) {
                todoIndex.Remove(deletedId);
            }

            finalCursor = response.ServerCursor;

            // Stops when the server reports no more pages, or when the cursor did not advance,
            // which would otherwise repeat the same page.
            if (!response.HasMore || response.ServerCursor == nextCursor) {
                break;
            }

            nextCursor = response.ServerCursor;
        }

        // Items come out in dictionary order, not in server order.
        return (new List<AccountCalendarEventRecord>(eventIndex.Values),
                new List<AccountCalendarTodoRecord>(todoIndex.Values),
                finalCursor!);
    }

    public async Task RefreshAsync(CancellationToken ct = default) {
        // Captured before the fetch and passed along with the result to TryApplySyncedSnapshot.
        int gen = _store.BindGeneration;
        var cursor = _store.SyncCursor;
        // Without a cursor there is no seed, so the fetch starts from the server's beginning and
        // yields only the fetched pages.
        var seedEvents = cursor is not null ? _store.SyncedEventsSnapshot() : null;
        var seedTodos = cursor is not null ? _store.SyncedTodosSnapshot() : null;

        var (events, todos, serverCursor) = await FetchFullSnapshotAsync(
            startCursor: cursor,
            eventSeed: seedEvents,
            todoSeed: seedTodos,
            ct: ct).ConfigureAwait(false);

        _store.TryApplySyncedSnapshot(events, todos, serverCursor, gen);
    }
}
