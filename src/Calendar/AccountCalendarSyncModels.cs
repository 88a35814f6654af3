using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.Calendar;

/// <summary>
/// Completed, CompletedAtMs and ArchivedAtMs are the only nullable members, so they alone can be
/// left unset.
/// </summary>
public sealed record UpsertCalendarTodoRecordPayload(
	[property: JsonPropertyName("todoId")] string TodoId,
	[property: JsonPropertyName("title")] string Title,
	[property: JsonPropertyName("contentText")] string ContentText,
	[property: JsonPropertyName("timeHintText")] string TimeHintText,
	[property: JsonPropertyName("completed")] bool? Completed,
	[property: JsonPropertyName("status")] string Status,
	[property: JsonPropertyName("sourceTag")] string SourceTag,
	[property: JsonPropertyName("sourceIdentity")] AccountCalendarSourceIdentity SourceIdentity,
	[property: JsonPropertyName("dedupeKey")] string DedupeKey,
	[property: JsonPropertyName("linkedEventId")] string LinkedEventId,
	[property: JsonPropertyName("completedAtMs")] long? CompletedAtMs,
	[property: JsonPropertyName("archivedAtMs")] long? ArchivedAtMs,
	[property: JsonPropertyName("origin")] string Origin);

/// <summary>
/// BaseVersion is nullable here, so an upsert may leave it out.
/// </summary>
public sealed record UpsertCalendarTodoRequest(
	[property: JsonPropertyName("clientMutationId")] string ClientMutationId,
	[property: JsonPropertyName("deviceId")] string DeviceId,
	[property: JsonPropertyName("baseVersion")] int? BaseVersion,
	[property: JsonPropertyName("record")] UpsertCalendarTodoRecordPayload Record);

public sealed record UpsertCalendarTodoResponse(
	[property: JsonPropertyName("ok")] bool Ok,
	[property: JsonPropertyName("record")] AccountCalendarTodoRecord Record,
	[property: JsonPropertyName("appliedChangeSeq")] string AppliedChangeSeq);

/// <summary>
/// BaseVersion is a plain int, so it is always sent, as 0 when it is not set.
/// </summary>
public sealed record DeleteCalendarTodoRequest(
	[property: JsonPropertyName("clientMutationId")] string ClientMutationId,
	[property: JsonPropertyName("deviceId")] string DeviceId,
	[property: JsonPropertyName("baseVersion")] int BaseVersion,
	[property: JsonPropertyName("todoId")] string TodoId);

/// <summary>
/// AppliedChangeSeq is held as a string in both replies, not as a number.
/// </summary>
public sealed record CalendarDeleteResponse(
	[property: JsonPropertyName("ok")] bool Ok,
	[property: JsonPropertyName("entityId")] string EntityId,
	[property: JsonPropertyName("version")] int Version,
	[property: JsonPropertyName("appliedChangeSeq")] string AppliedChangeSeq);
