using System.Text.Json.Serialization;

namespace PeldeNor.Account;

/// <summary>Request body for sending a verification code.</summary>
public sealed record AuthSendCodeRequest(
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("deviceId")] string DeviceId);

/// <summary>Request body for verifying a code.</summary>
public sealed record AuthVerifyCodeRequest(
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [property: JsonPropertyName("requestId")] string? RequestId);

/// <summary>Request body for setting a password after verification.</summary>
public sealed record AuthSetPasswordRequest(
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("verificationToken")] string VerificationToken,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("deviceId")] string DeviceId);
