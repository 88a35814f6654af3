using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.Calendar;

public sealed record CalendarStoreSnapshot(
    IReadOnlyList<AccountCalendarEventRecord> SyncedEvents,
    IReadOnlyList<AccountCalendarTodoRecord> SyncedTodos,
    CalendarOverlaySnapshot Overlay,
    string? SyncCursor = null);

public sealed class CalendarPendingOverlay
{
    /// <summary>
    /// Keyed by EventKey, not the raw id, so merges can line pending records up with remote ones.
    /// </summary>
    private readonly Dictionary<string, AccountCalendarEventRecord> _pendingEvents = [];
    private readonly Dictionary<string, AccountCalendarTodoRecord> _pendingTodos = [];
    /// <summary>
    /// Keyed by raw id. In a merge a mark hides an id even when a pending record exists for it.
    /// </summary>
    private readonly HashSet<string> _deletedEvents = [];
    private readonly HashSet<string> _deletedTodos = [];
    private readonly object _lock = new();

    public static string EventKey(string eventId) => $"event:{eventId}";
    public static string TodoKey(string todoId, string? dedupeKey) =>
        string.IsNullOrEmpty(dedupeKey) ? $"todo:{todoId}" : $"dedupe:{dedupeKey}";

    public void UpsertPendingEvent(AccountCalendarEventRecord record)
    {
        lock (_lock)
        {
            // Clears any earlier delete mark first, because a standing mark would hide this record
            // in MergeEvents.
            _deletedEvents.Remove(record.EventId);
            _pendingEvents[EventKey(record.EventId)] = record;
        }
    }

    public void RemovePendingEvent(string eventId)
    {
        lock (_lock) { _pendingEvents.Remove(EventKey(eventId)); }
    }

    public void MarkDeletedEvent(string eventId)
    {
        // Leaves any pending record in place. If the mark is cleared later, that record becomes
        // visible again.
        lock (_lock) { _deletedEvents.Add(eventId); }
    }

    public void ClearDeletedEvent(string eventId)
    {
        lock (_lock) { _deletedEvents.Remove(eventId); }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _pendingEvents.Clear();
            _pendingTodos.Clear();
            _deletedEvents.Clear();
            _deletedTodos.Clear();
        }
    }

    public IReadOnlyList<AccountCalendarEventRecord> MergeEvents(IReadOnlyList<AccountCalendarEventRecord> remote)
    {
        lock (_lock)
        {
            var merged = new Dictionary<string, AccountCalendarEventRecord>();
            foreach (var e in remote)
            {
                if (_deletedEvents.Contains(e.EventId)) continue;
                merged[EventKey(e.EventId)] = e;
            }
            // Runs after the remote loop so that a pending record replaces a remote one with the
            // same key.
            foreach (var (k, v) in _pendingEvents)
            {
                if (_deletedEvents.Contains(v.EventId)) continue;
                merged[k] = v;
            }
            return [.. merged.Values];
        }
    }

    public void UpsertPendingTodo(AccountCalendarTodoRecord record)
    {
        lock (_lock)
        {
            _deletedTodos.Remove(record.TodoId);
            _pendingTodos[TodoKey(record.TodoId, record.DedupeKey)] = record;
        }
    }

    public void RemovePendingTodo(string todoId, string? dedupeKey)
    {
        // The dedupe key must match the one used at upsert, or the computed key misses the stored
        // entry.
        lock (_lock) { _pendingTodos.Remove(TodoKey(todoId, dedupeKey)); }
    }

    public void MarkDeletedTodo(string todoId)
    {
        lock (_lock) { _deletedTodos.Add(todoId); }
    }

    public void ClearDeletedTodo(string todoId)
    {
        lock (_lock) { _deletedTodos.Remove(todoId); }
    }

    public IReadOnlyList<AccountCalendarTodoRecord> MergeTodos(IReadOnlyList<AccountCalendarTodoRecord> remote)
    {
        lock (_lock)
        {
            var merged = new Dictionary<string, AccountCalendarTodoRecord>();
            foreach (var t in remote)
            {
                if (_deletedTodos.Contains(t.TodoId)) continue;
                merged[TodoKey(t.TodoId, t.DedupeKey)] = t;
            }
            foreach (var (k, v) in _pendingTodos)
            {
                if (_deletedTodos.Contains(v.TodoId)) continue;
                merged[k] = v;
            }
            return [.. merged.Values];
        }
    }

    public CalendarOverlaySnapshot Export()
    {
        lock (_lock)
        {
            // Copies the collections so that later edits do not show in the snapshot. The record
            // objects themselves are shared.
            return new CalendarOverlaySnapshot(
                PendingEvents: new Dictionary<string, AccountCalendarEventRecord>(_pendingEvents),
                PendingTodos: new Dictionary<string, AccountCalendarTodoRecord>(_pendingTodos),
                DeletedEvents: [.. _deletedEvents],
                DeletedTodos: [.. _deletedTodos]);
        }
    }

    public void Restore(CalendarOverlaySnapshot snapshot)
    {
        lock (_lock)
        {
            // Replaces all state, so anything that was not exported before is lost.
            _pendingEvents.Clear();
            foreach (var (k, v) in snapshot.PendingEvents) _pendingEvents[k] = v;
            _pendingTodos.Clear();
            foreach (var (k, v) in snapshot.PendingTodos) _pendingTodos[k] = v;
            _deletedEvents.Clear();
            foreach (var id in snapshot.DeletedEvents) _deletedEvents.Add(id);
            _deletedTodos.Clear();
            foreach (var id in snapshot.DeletedTodos) _deletedTodos.Add(id);
        }
    }
}

public sealed record CalendarOverlaySnapshot(
    IReadOnlyDictionary<string, AccountCalendarEventRecord> PendingEvents,
    IReadOnlyDictionary<string, AccountCalendarTodoRecord> PendingTodos,
    IReadOnlyList<string> DeletedEvents,
    IReadOnlyList<string> DeletedTodos);
