/*
 * Defines an immutable record that identifies one calendar source, with each property serialized
 * to JSON under the camelCase name given in its attribute.
 */
using System.Text.Json.Serialization;

namespace PeldeNor.Calendar;

public sealed record AccountCalendarSourceIdentity(
    [property: JsonPropertyName("sourceId")] string SourceId,
    [property: JsonPropertyName("sourceKind")] string SourceKind,
    [property: JsonPropertyName("connectorId")] string ConnectorId,
    [property: JsonPropertyName("providerKey")] string ProviderKey,
    [property: JsonPropertyName("providerLabel")] string ProviderLabel,
    [property: JsonPropertyName("sourceLabel")] string SourceLabel);
