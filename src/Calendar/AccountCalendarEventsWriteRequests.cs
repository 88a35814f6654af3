/*
 * Describes the JSON bodies for writing account calendar events. An upsert request wraps one event
 * payload together with a client mutation id, a device id and an optional base version. Its
 * response returns the resulting record and an applied change sequence, and a delete request names
 * the event by id. Every property has an explicit JsonPropertyName, so the field names on the wire
 * stay fixed whatever naming policy the serializer uses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.Calendar;

/// <summary>
/// RecurrenceRule is a nullable JsonElement, so whatever JSON sits under "recurrenceRule" is kept
/// as a raw element rather than bound to a typed model, and the field may be null.
/// </summary>
public sealed record UpsertCalendarEventRecordPayload(
    [property: JsonPropertyName("eventId")] string EventId,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("descriptionText")] string DescriptionText,
    [property: JsonPropertyName("startAtIso")] string StartAtIso,
    [property: JsonPropertyName("endAtIso")] string EndAtIso,
    [property: JsonPropertyName("allDay")] bool AllDay,
    [property: JsonPropertyName("location")] string Location,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("sourceTag")] string SourceTag,
    [property: JsonPropertyName("sourceIdentity")] AccountCalendarSourceIdentity SourceIdentity,
    [property: JsonPropertyName("dedupeKey")] string DedupeKey,
    [property: JsonPropertyName("calendarSystem")] string CalendarSystem,
    [property: JsonPropertyName("recordKind")] string RecordKind,
    [property: JsonPropertyName("seriesId")] string SeriesId,
    [property: JsonPropertyName("recurrenceRule")] JsonElement? RecurrenceRule,
    [property: JsonPropertyName("rruleText")] string RruleText,
    [property: JsonPropertyName("exceptionKind")] string ExceptionKind,
    [property: JsonPropertyName("instanceOriginalStartAtIso")] string InstanceOriginalStartAtIso,
    [property: JsonPropertyName("origin")] string Origin);

/// <summary>
/// BaseVersion is nullable here but not in the delete request, so an upsert can be sent with no
/// version.
/// </summary>
public sealed record UpsertCalendarEventRequest(
    [property: JsonPropertyName("clientMutationId")] string ClientMutationId,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("baseVersion")] int? BaseVersion,
    [property: JsonPropertyName("record")] UpsertCalendarEventRecordPayload Record);

/// <summary>
/// AppliedChangeSeq is bound as a string, not a number.
/// </summary>
public sealed record UpsertCalendarEventResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("record")] AccountCalendarEventRecord Record,
    [property: JsonPropertyName("appliedChangeSeq")] string AppliedChangeSeq);

public sealed record DeleteCalendarEventRequest(
    [property: JsonPropertyName("clientMutationId")] string ClientMutationId,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("baseVersion")] int BaseVersion,
    [property: JsonPropertyName("eventId")] string EventId);
