/*
 * Holds the access and refresh tokens plus the access expiry in milliseconds, mapped to camelCase
 * JSON names.
 */
using System.Text.Json.Serialization;

namespace PeldeNor.Account;

public sealed record ConsumerTokenBundle(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("accessExpiresAtMs")] long AccessExpiresAtMs);
