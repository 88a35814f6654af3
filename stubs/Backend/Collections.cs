// Stand-in for the program's backend: one account's records of a kind (notes, events or todos),
// each with a version, and a change log whose sequence numbers are the sync cursors.
using System.Text.Json.Nodes;

namespace PeldeNor.Stubs.Backend;

public sealed class Collection
{
    private static long s_seq;
    private readonly Dictionary<string, JsonObject> _records = new();
    private readonly List<(long Seq, string Id)> _log = new();

    private static long NextSeq() => Interlocked.Increment(ref s_seq);
    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>The latest change of each record after the cursor, oldest first.</summary>
    public IEnumerable<(long Seq, JsonObject Record)> ChangesAfter(long cursor) =>
        _log.Where(e => e.Seq > cursor)
            .GroupBy(e => e.Id)
            .Select(g => (Seq: g.Max(e => e.Seq), Id: g.Key))
            .OrderBy(e => e.Seq)
            .Select(e => (e.Seq, _records[e.Id]));

    public JsonObject NotesPage(string? cursor, string? limit)
    {
        var (after, max) = (ParseCursor(cursor), ParseLimit(limit));
        var changes = ChangesAfter(after).ToList();
        var page = changes.Take(max).ToList();
        var next = page.Count > 0 ? page[^1].Seq : after;
        var upserts = new JsonArray();
        var deletes = new JsonArray();
        foreach (var (_, record) in page)
        {
            if (record["deletedAtMs"] is null) upserts.Add(record.DeepClone());
            else deletes.Add(new JsonObject { ["noteId"] = record["noteId"]!.DeepClone(), ["deletedAtMs"] = record["deletedAtMs"]!.DeepClone(), ["version"] = record["version"]!.DeepClone() });
        }
        return new JsonObject
        {
            ["cursor"] = new JsonObject { ["previous"] = after.ToString(), ["next"] = next.ToString(), ["hasMore"] = changes.Count > page.Count },
            ["snapshot"] = new JsonObject { ["fullSync"] = after == 0, ["serverTimeMs"] = NowMs() },
            ["upserts"] = upserts,
            ["deletes"] = deletes,
        };
    }

    public static JsonObject CalendarPage(Account account, string? cursor, string? limit)
    {
        var (after, max) = (ParseCursor(cursor), ParseLimit(limit));
        var changes = account.Events.ChangesAfter(after).Select(c => (c.Seq, c.Record, IsEvent: true))
            .Concat(account.Todos.ChangesAfter(after).Select(c => (c.Seq, c.Record, IsEvent: false)))
            .OrderBy(c => c.Seq)
            .ToList();
        var page = changes.Take(max).ToList();
        var (events, todos, deletedEvents, deletedTodos) = (new JsonArray(), new JsonArray(), new JsonArray(), new JsonArray());
        foreach (var (_, record, isEvent) in page)
        {
            var deleted = record["deletedAtMs"] is not null;
            var id = record[isEvent ? "eventId" : "todoId"]!.GetValue<string>();
            (isEvent ? deleted ? deletedEvents : events : deleted ? deletedTodos : todos)
                .Add(deleted ? JsonValue.Create(id) : record.DeepClone());
        }
        return new JsonObject
        {
            ["serverCursor"] = (page.Count > 0 ? page[^1].Seq : after).ToString(),
            ["hasMore"] = changes.Count > page.Count,
            ["events"] = events, ["todos"] = todos,
            ["deletedEventIds"] = deletedEvents, ["deletedTodoIds"] = deletedTodos,
        };
    }

    public IResult UpsertNote(JsonObject body, string deviceId)
    {
        if (body["note"] is not JsonObject note) return BackendState.Fail(400, "NOTE_INVALID", "note required");
        var id = Id(note, "noteId");
        if (Conflict(id, body)) return BackendState.Fail(409, "NOTE_VERSION_CONFLICT", "base version is stale");
        var existing = _records.GetValueOrDefault(id);
        var now = NowMs();
        var boards = note["boardIds"] as JsonArray ?? new JsonArray();
        var kind = note["kind"]?.DeepClone();
        var record = new JsonObject
        {
            ["noteId"] = id, ["kind"] = kind, ["boardIds"] = boards.DeepClone(),
            ["primaryBoardId"] = boards.Count > 0 ? boards[0]!.DeepClone() : null,
            ["secondaryTagIds"] = new JsonArray(),
            ["workflowState"] = existing?["workflowState"]?.DeepClone() ?? (kind?.ToString() == "todo" ? "active" : null),
            ["sourceTag"] = note["sourceTag"]?.DeepClone() ?? "", ["sourceBadge"] = existing?["sourceBadge"]?.DeepClone() ?? "",
            ["title"] = note["title"]?.DeepClone() ?? "", ["bodyMarkdown"] = note["bodyMarkdown"]?.DeepClone() ?? "",
            ["plainText"] = note["plainText"]?.DeepClone() ?? "", ["attachments"] = new JsonArray(),
            ["starred"] = note["starred"]?.DeepClone() ?? false, ["completed"] = note["completed"]?.DeepClone() ?? existing?["completed"]?.DeepClone() ?? false,
            ["archivedAtMs"] = null, ["questionText"] = "", ["answerText"] = "", ["dedupeKey"] = "",
            ["createdAtMs"] = existing?["createdAtMs"]?.DeepClone() ?? now, ["updatedAtMs"] = now, ["deletedAtMs"] = null,
            ["version"] = Version(existing) + 1,
        };
        Store(id, record);
        return Results.Json(record);
    }

    /// <summary>An event or todo upsert; idField is "eventId" or "todoId".</summary>
    public IResult UpsertCalendar(JsonObject body, string idField, string deviceId)
    {
        if (body["record"] is not JsonObject payload) return BackendState.Fail(400, "CALENDAR_INVALID", "record required");
        var id = Id(payload, idField);
        if (Conflict(id, body)) return BackendState.Fail(409, "CALENDAR_VERSION_CONFLICT", "base version is stale");
        var existing = _records.GetValueOrDefault(id);
        var record = (JsonObject)payload.DeepClone();
        record[idField] = id;
        record["version"] = Version(existing) + 1;
        record["deletedAtMs"] = null;
        if (idField == "eventId")
        {
            var now = DateTimeOffset.UtcNow.ToString("o");
            record["createdAtIso"] = existing?["createdAtIso"]?.DeepClone() ?? now;
            record["updatedAtIso"] = now;
        }
        else
        {
            record["completed"] = record["completed"]?.DeepClone() ?? false;
            record["createdAtMs"] = existing?["createdAtMs"]?.DeepClone() ?? NowMs();
            record["updatedAtMs"] = NowMs();
            record["lastMutationId"] = body["clientMutationId"]?.DeepClone() ?? "";
            record["lastMutatedByDeviceId"] = deviceId;
        }
        var seq = Store(id, record);
        return Results.Json(new JsonObject { ["ok"] = true, ["record"] = record.DeepClone(), ["appliedChangeSeq"] = seq.ToString() });
    }

    public IResult Delete(string idField, string id, Func<string, JsonObject, long, JsonObject> reply)
    {
        if (!_records.TryGetValue(id, out var record) || record["deletedAtMs"] is not null)
            return BackendState.Fail(404, "RECORD_NOT_FOUND", idField + " not found");
        record["deletedAtMs"] = NowMs();
        record["version"] = Version(record) + 1;
        var seq = Store(id, record);
        return Results.Json(reply(id, record, seq));
    }

    private long Store(string id, JsonObject record)
    {
        _records[id] = record;
        var seq = NextSeq();
        _log.Add((seq, id));
        return seq;
    }

    /// <summary>A base version that differs from the stored version is a stale write.</summary>
    private bool Conflict(string id, JsonObject body) =>
        body["baseVersion"] is JsonValue v && v.TryGetValue<int>(out var baseVersion)
        && _records.TryGetValue(id, out var existing) && Version(existing) != baseVersion;

    private static int Version(JsonObject? record) => record?["version"]?.GetValue<int>() ?? 0;

    private static string Id(JsonObject payload, string field) =>
        payload[field] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : Guid.NewGuid().ToString("N");

    private static long ParseCursor(string? cursor) => long.TryParse(cursor, out var c) ? c : 0;

    private static int ParseLimit(string? limit) => int.TryParse(limit, out var l) && l > 0 ? Math.Min(l, 500) : 100;
}
