using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PeldeNor.Calendar;

/// <summary>
/// Positional record, so System.Text.Json fills it through the constructor. The attribute on each
/// generated property sets the JSON key. Only the completed and archived timestamps are nullable,
/// so only they can take a JSON null.
/// </summary>
public sealed record AccountCalendarTodoRecord(
    [property: JsonPropertyName("todoId")] string TodoId,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("contentText")] string ContentText,
    [property: JsonPropertyName("timeHintText")] string TimeHintText,
    [property: JsonPropertyName("completed")] bool Completed,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("sourceTag")] string SourceTag,
    [property: JsonPropertyName("sourceIdentity")] AccountCalendarSourceIdentity SourceIdentity,
    [property: JsonPropertyName("dedupeKey")] string DedupeKey,
    [property: JsonPropertyName("linkedEventId")] string LinkedEventId,
    [property: JsonPropertyName("createdAtMs")] long CreatedAtMs,
    [property: JsonPropertyName("updatedAtMs")] long UpdatedAtMs,
    [property: JsonPropertyName("completedAtMs")] long? CompletedAtMs,
    [property: JsonPropertyName("archivedAtMs")] long? ArchivedAtMs,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("lastMutationId")] string LastMutationId,
    [property: JsonPropertyName("lastMutatedByDeviceId")] string LastMutatedByDeviceId,
    [property: JsonPropertyName("origin")] string Origin);

/// <summary>
/// Deletions arrive as separate id lists rather than as records. A page pairs its serverCursor with
/// the hasMore flag for continued fetching.
/// </summary>
public sealed record AccountCalendarSyncResponse(
    [property: JsonPropertyName("serverCursor")] string ServerCursor,
    [property: JsonPropertyName("hasMore")] bool HasMore,
    [property: JsonPropertyName("events")] IReadOnlyList<AccountCalendarEventRecord> Events,
    [property: JsonPropertyName("todos")] IReadOnlyList<AccountCalendarTodoRecord> Todos,
    [property: JsonPropertyName("deletedEventIds")] IReadOnlyList<string> DeletedEventIds,
    [property: JsonPropertyName("deletedTodoIds")] IReadOnlyList<string> DeletedTodoIds);
