/*
 * Defines an immutable calendar event record whose System.Text.Json names come from attributes on
 * each positional parameter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.Calendar;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property rather than on the
/// constructor parameter. The first eleven parameters are required. A caller who passes only those
/// gets calendarSystem "gregorian", recordKind "single", version 1, empty strings, and null
/// recurrenceRule and deletedAtMs.
/// </summary>
public sealed record AccountCalendarEventRecord(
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
    [property: JsonPropertyName("calendarSystem")] string CalendarSystem = "gregorian",
    [property: JsonPropertyName("recordKind")] string RecordKind = "single",
    [property: JsonPropertyName("seriesId")] string SeriesId = "",
    [property: JsonPropertyName("recurrenceRule")] JsonElement? RecurrenceRule = null,
    [property: JsonPropertyName("rruleText")] string RruleText = "",
    [property: JsonPropertyName("exceptionKind")] string ExceptionKind = "",
    [property: JsonPropertyName("instanceOriginalStartAtIso")] string InstanceOriginalStartAtIso = "",
    [property: JsonPropertyName("createdAtIso")] string CreatedAtIso = "",
    [property: JsonPropertyName("updatedAtIso")] string UpdatedAtIso = "",
    [property: JsonPropertyName("version")] int Version = 1,
    [property: JsonPropertyName("deletedAtMs")] long? DeletedAtMs = null);
