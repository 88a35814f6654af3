/*
 * Maps account entitlement data to and from JSON through a custom converter, so incoming data with
 * missing or mistyped values still yields a usable record. Reading pulls each field by its exact
 * camelCase name and falls back when a value is absent or of the wrong kind. Writing copies the
 * record into an anonymous object with the same names, so reading back what was written gives the
 * same values.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.Account;

/// <summary>
/// The converter attribute means the read and write rules below govern this type, not the property
/// name attributes alone; a field added here must also be added to both Read and Write.
/// </summary>
[JsonConverter(typeof(ConsumerEntitlementsJsonConverter))]
public sealed record ConsumerEntitlements(
    [property: JsonPropertyName("accountId")]
    string AccountId = "",
    [property: JsonPropertyName("realm")]
    string Realm = "consumer",
    [property: JsonPropertyName("planType")]
    string PlanType = "free",
    [property: JsonPropertyName("billingState")]
    string BillingState = "free",
    [property: JsonPropertyName("paidThroughAtIso")]
    string? PaidThroughAtIso = null,
    [property: JsonPropertyName("lastSuccessfulSettlementAtIso")]
    string? LastSuccessfulSettlementAtIso = null,
    [property: JsonPropertyName("lastCheckoutIntentId")]
    string? LastCheckoutIntentId = null,
    [property: JsonPropertyName("lastProvider")]
    string? LastProvider = null,
    [property: JsonPropertyName("lastProviderTradeIdMasked")]
    string? LastProviderTradeIdMasked = null,
    [property: JsonPropertyName("keys")]
    IReadOnlyList<string>? Keys = null,
    [property: JsonPropertyName("weeklyFreeQuota")]
    int? WeeklyFreeQuota = null,
    [property: JsonPropertyName("dailyFreeQuota")]
    int? DailyFreeQuota = null,
    [property: JsonPropertyName("weeklyBonusQuota")]
    int? WeeklyBonusQuota = null,
    [property: JsonPropertyName("currentQuotaRemaining")]
    int? CurrentQuotaRemaining = null,
    [property: JsonPropertyName("topupQuotaBalance")]
    int TopupQuotaBalance = 0,
    [property: JsonPropertyName("premiumSoftLimitWindowHours")]
    int? PremiumSoftLimitWindowHours = null,
    [property: JsonPropertyName("premiumSoftLimitCount")]
    int? PremiumSoftLimitCount = null,
    [property: JsonPropertyName("echoButtonsEnabled")]
    bool? EchoButtonsEnabled = null,
    [property: JsonPropertyName("adFallbackActive")]
    bool? AdFallbackActive = null,
    [property: JsonPropertyName("diaryEnabled")]
    bool? DiaryEnabled = null,
    [property: JsonPropertyName("planningEnabled")]
    bool? PlanningEnabled = null,
    [property: JsonPropertyName("trialStartedAtIso")]
    string? TrialStartedAtIso = null,
    [property: JsonPropertyName("trialEndsAtIso")]
    string? TrialEndsAtIso = null,
    [property: JsonPropertyName("isLoggedIn")]
    bool IsLoggedIn = false
)
{
    // Gives callers and Write a non-null list, because a record built in code can still hold null
    // Keys while Read always supplies a list.
    public IReadOnlyList<string> KeysOrEmpty => Keys ?? System.Array.Empty<string>();
}

/// <summary>
/// Read is forgiving and never rejects a field for its type; Write always emits every field, with
/// keys as an array.
/// </summary>
internal sealed class ConsumerEntitlementsJsonConverter : JsonConverter<ConsumerEntitlements>
{
    public override ConsumerEntitlements Read(
        ref Utf8JsonReader reader,
        System.Type typeToConvert,
        JsonSerializerOptions options
    )
    {
        // ParseValue takes one whole JSON value and moves the reader past it; the document is
        // disposed on return, and the strings it hands out remain usable afterwards.
        using var document = JsonDocument.ParseValue(ref reader);
        // The root must be a JSON object, since TryGetProperty throws for any other kind; name
        // lookups are case-sensitive whatever the options say.
        var root = document.RootElement;
        return new ConsumerEntitlements(
            AccountId: StringOrDefault(root, "accountId", ""),
            Realm: StringOrDefault(root, "realm", "consumer"),
            PlanType: StringOrDefault(root, "planType", "free"),
            BillingState: StringOrDefault(root, "billingState", "free"),
            PaidThroughAtIso: StringOrNull(root, "paidThroughAtIso"),
            LastSuccessfulSettlementAtIso: StringOrNull(root, "lastSuccessfulSettlementAtIso"),
            LastCheckoutIntentId: StringOrNull(root, "lastCheckoutIntentId"),
            LastProvider: StringOrNull(root, "lastProvider"),
            LastProviderTradeIdMasked: StringOrNull(root, "lastProviderTradeIdMasked"),
            Keys: StringArrayOrEmpty(root, "keys"),
            WeeklyFreeQuota: IntOrNull(root, "weeklyFreeQuota"),
            DailyFreeQuota: IntOrNull(root, "dailyFreeQuota"),
            WeeklyBonusQuota: IntOrNull(root, "weeklyBonusQuota"),
            CurrentQuotaRemaining: IntOrNull(root, "currentQuotaRemaining"),
            TopupQuotaBalance: IntOrDefault(root, "topupQuotaBalance", 0),
            PremiumSoftLimitWindowHours: IntOrNull(root, "premiumSoftLimitWindowHours"),
            PremiumSoftLimitCount: IntOrNull(root, "premiumSoftLimitCount"),
            EchoButtonsEnabled: BoolOrNull(root, "echoButtonsEnabled"),
            AdFallbackActive: BoolOrNull(root, "adFallbackActive"),
            DiaryEnabled: BoolOrNull(root, "diaryEnabled"),
            PlanningEnabled: BoolOrNull(root, "planningEnabled"),
            TrialStartedAtIso: StringOrNull(root, "trialStartedAtIso"),
            TrialEndsAtIso: StringOrNull(root, "trialEndsAtIso"),
            IsLoggedIn: BoolOrDefault(root, "isLoggedIn", false)
        );
    }

    /// <summary>
    /// Serializing an anonymous type avoids calling back into this converter; the passed options
    /// still decide naming and whether null fields are skipped.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        ConsumerEntitlements value,
        JsonSerializerOptions options
    ) =>
        JsonSerializer.Serialize(writer, new
        {
            accountId = value.AccountId,
            realm = value.Realm,
            planType = value.PlanType,
            billingState = value.BillingState,
            paidThroughAtIso = value.PaidThroughAtIso,
            lastSuccessfulSettlementAtIso = value.LastSuccessfulSettlementAtIso,
            lastCheckoutIntentId = value.LastCheckoutIntentId,
            lastProvider = value.LastProvider,
            lastProviderTradeIdMasked = value.LastProviderTradeIdMasked,
            keys = value.KeysOrEmpty,
            weeklyFreeQuota = value.WeeklyFreeQuota,
            dailyFreeQuota = value.DailyFreeQuota,
            weeklyBonusQuota = value.WeeklyBonusQuota,
            currentQuotaRemaining = value.CurrentQuotaRemaining,
            topupQuotaBalance = value.TopupQuotaBalance,
            premiumSoftLimitWindowHours = value.PremiumSoftLimitWindowHours,
            premiumSoftLimitCount = value.PremiumSoftLimitCount,
            echoButtonsEnabled = value.EchoButtonsEnabled,
            adFallbackActive = value.AdFallbackActive,
            diaryEnabled = value.DiaryEnabled,
            planningEnabled = value.PlanningEnabled,
            trialStartedAtIso = value.TrialStartedAtIso,
            trialEndsAtIso = value.TrialEndsAtIso,
            isLoggedIn = value.IsLoggedIn,
        }, options);

    /// <summary>
    /// A present non-string value, such as a number, gives null just as a missing key does.
    /// </summary>
    private static string? StringOrNull(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A present string is kept even if empty, so "realm": "" stays empty rather than becoming
    /// "consumer".
    /// </summary>
    private static string StringOrDefault(JsonElement root, string name, string fallback) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback
            : fallback;

    /// <summary>
    /// Only an absent key or JSON null gives null; any other unreadable value gives 0, so "x" or
    /// 3.5 becomes 0, while "12" becomes 12.
    /// </summary>
    private static int? IntOrNull(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? IntOrDefault(value, 0)
            : null;

    /// <summary>
    /// Absent keys, null and unparseable values all give the fallback.
    /// </summary>
    private static int IntOrDefault(JsonElement root, string name, int fallback) =>
        root.TryGetProperty(name, out var value)
            ? IntOrDefault(value, fallback)
            : fallback;

    /// <summary>
    /// TryGetInt32 fails for fractions and values outside the int range, so those drop to the
    /// fallback as well.
    /// </summary>
    private static int IntOrDefault(JsonElement value, int fallback) =>
        value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var number) => number,
            JsonValueKind.String when int.TryParse(value.GetString(), out var number) => number,
            _ => fallback,
        };

    /// <summary>
    /// Only JSON true or false count; the string "true" or the number 1 gives null.
    /// </summary>
    private static bool? BoolOrNull(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            }
            : null;

    /// <summary>
    /// IsLoggedIn is therefore false unless the payload holds a literal true.
    /// </summary>
    private static bool BoolOrDefault(JsonElement root, string name, bool fallback) =>
        BoolOrNull(root, name) ?? fallback;

    private static IReadOnlyList<string> StringArrayOrEmpty(JsonElement root, string name)
    {
        // A missing key or a non-array value gives an empty list, never null.
        if (!root.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array)
            return System.Array.Empty<string>();

        var values = new List<string>();
        foreach (var element in array.EnumerateArray())
        {
            // Non-string elements are dropped silently; order and duplicates of the strings are
            // kept.
            if (element.ValueKind == JsonValueKind.String && element.GetString() is { } value)
                values.Add(value);
        }
        return values;
    }
}
