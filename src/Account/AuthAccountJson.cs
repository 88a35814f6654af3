using System.Text.Json.Serialization;

namespace PeldeNor.Account;

/// <summary>认证成功中的 account。</summary>
public sealed record AuthAccountJson(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("phoneMasked")] string PhoneMasked,
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("planType")] string PlanType,
    [property: JsonPropertyName("isGuest")] bool IsGuest);
