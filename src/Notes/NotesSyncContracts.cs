/*
 * Declares immutable records for the JSON shapes of note upserts, note deletes and paged note
 * sync; each property is bound to an explicit camelCase name, so the wire format does not depend
 * on serializer naming options.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.Notes;

/// <summary>
/// BaseVersion is nullable here, so an upsert may be sent without one; under default serializer
/// options a null is written as an explicit null rather than left out.
/// </summary>
public sealed record AccountNotesUpsertRequest(
    [property: JsonPropertyName("note")] AccountNotesUpsertNotePayload Note,
    [property: JsonPropertyName("clientMutationId")] string ClientMutationId,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("baseVersion")] int? BaseVersion);

/// <summary>
/// Unlike an upsert, a delete has a non-nullable BaseVersion, so it always names the version it
/// targets.
/// </summary>
public sealed record AccountNotesDeleteRequest(
    [property: JsonPropertyName("noteId")] string NoteId,
    [property: JsonPropertyName("clientMutationId")] string ClientMutationId,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("baseVersion")] int BaseVersion);

public sealed record AccountNotesDeleteResponse(
    [property: JsonPropertyName("deleted")] bool Deleted,
    [property: JsonPropertyName("noteId")] string NoteId,
    [property: JsonPropertyName("deletedAtMs")] long DeletedAtMs);

public sealed record NotesSyncCursor(
    [property: JsonPropertyName("previous")] string Previous,
    [property: JsonPropertyName("next")] string Next,
    [property: JsonPropertyName("hasMore")] bool HasMore);

public sealed record NotesSyncSnapshot(
    [property: JsonPropertyName("fullSync")] bool FullSync,
    [property: JsonPropertyName("serverTimeMs")] long ServerTimeMs);

public sealed record NotesSyncDeletedRecord(
    [property: JsonPropertyName("noteId")] string NoteId,
    [property: JsonPropertyName("deletedAtMs")] long DeletedAtMs,
    [property: JsonPropertyName("version")] int Version);

/// <summary>
/// Upserts and Deletes are separate lists, so one page can both add and remove notes; HasMore on
/// the Cursor tells the caller whether more pages follow.
/// </summary>
public sealed record AccountNotesSyncResponse(
    [property: JsonPropertyName("cursor")] NotesSyncCursor Cursor,
    [property: JsonPropertyName("snapshot")] NotesSyncSnapshot Snapshot,
    [property: JsonPropertyName("upserts")] IReadOnlyList<AccountNoteRecordView> Upserts,
    [property: JsonPropertyName("deletes")] IReadOnlyList<NotesSyncDeletedRecord> Deletes);
