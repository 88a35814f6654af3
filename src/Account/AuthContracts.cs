/*
 * Records that carry the JSON bodies for phone-and-password login, token refresh and password
 * reset by verification code, with the responses for sending a code, verifying it and issuing
 * tokens. Each positional parameter becomes a property whose wire name is fixed by
 * JsonPropertyName, so the camelCase keys hold whatever naming policy the serializer uses.
 */
using System.Text.Json.Serialization;

namespace PeldeNor.Account;

/// <summary>
/// The property: target puts the attribute on the generated property, which the serializer reads,
/// instead of on the constructor parameter.
/// </summary>
public sealed record AuthLoginPasswordRequest(
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("rememberDevice")] bool RememberDevice);

public sealed record AuthRefreshRequest(
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("deviceId")] string DeviceId);

public sealed record AuthForgotPasswordSendCodeRequest(
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("deviceId")] string DeviceId);

public sealed record AuthForgotPasswordResetRequest(
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("verificationToken")] string VerificationToken,
    [property: JsonPropertyName("newPassword")] string NewPassword);

/// <summary>
/// Both durations are whole seconds, as the Sec suffix states.
/// </summary>
public sealed record AuthSendCodeResponse(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("expiresInSec")] int ExpiresInSec,
    [property: JsonPropertyName("resendAfterSec")] int ResendAfterSec,
    [property: JsonPropertyName("delivery")] string Delivery,
    [property: JsonPropertyName("debugCode")] string DebugCode);

public sealed record AuthVerifyCodeResponse(
    [property: JsonPropertyName("verificationToken")] string VerificationToken,
    [property: JsonPropertyName("expiresInSec")] int ExpiresInSec,
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("nextStep")] string NextStep);

/// <summary>
/// ExpiresInSec counts seconds.
/// </summary>
public sealed record AuthTokenJson(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("tokenType")] string TokenType,
    [property: JsonPropertyName("expiresInSec")] int ExpiresInSec);
