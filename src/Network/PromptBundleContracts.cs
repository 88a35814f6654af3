/*
 * Plain records carry LLM dispatch candidates, prompt sync results and bundle check results, while
 * the PromptBundle family maps a JSON bundle's camelCase properties through System.Text.Json
 * attributes. PromptBundle reduces its omniStandard section to a PromptSyncResult.
 */
using System.Text.Json.Serialization;

namespace PeldeNor.Network;

/// <summary>
/// Candidate model endpoint for LLM dispatch.
/// </summary>
public sealed record LlmDispatchCandidate(
    string CandidateId,
    string Model,
    string AuthGrant,
    string Endpoint,
    int GrantTtlSec,
    string Transport);

/// <summary>
/// Prompt sync result.
/// </summary>
public sealed record PromptSyncResult(
    string PromptVersion,
    string PromptHash,
    string StandardPromptText);

/// <summary>
/// Result of a prompt bundle check.
/// </summary>
public sealed record PromptBundleCheckResult(
    bool Changed,
    string? BundleHash,
    PromptBundle? Bundle);

/// <summary>
/// Standard prompt section whose three fields ToPromptSyncResult copies in a different order:
/// version, hash, text.
/// </summary>
public sealed record PromptBundleOmniStandard(
    [property: JsonPropertyName("promptText")] string PromptText,
    [property: JsonPropertyName("promptVersion")] string PromptVersion,
    [property: JsonPropertyName("promptHash")] string PromptHash);

/// <summary>
/// Echo prompt texts, a default one and a scene2 one.
/// </summary>
public sealed record PromptBundleEcho(
    [property: JsonPropertyName("defaultPromptText")] string DefaultPromptText,
    [property: JsonPropertyName("scene2PromptText")] string Scene2PromptText);

/// <summary>
/// Three quick-echo slot prompt texts, each bound to its own JSON name.
/// </summary>
public sealed record PromptBundleQuickEchoSlots(
    [property: JsonPropertyName("promptWriterPromptText")] string PromptWriterPromptText,
    [property: JsonPropertyName("preciseInputPromptText")] string PreciseInputPromptText,
    [property: JsonPropertyName("translateZhEnPromptText")] string TranslateZhEnPromptText);

/// <summary>
/// Control-plane prompt bundle.
/// </summary>
public sealed record PromptBundle(
    [property: JsonPropertyName("bundleHash")] string BundleHash,
    [property: JsonPropertyName("builtAtIso")] string BuiltAtIso,
    [property: JsonPropertyName("omniStandard")] PromptBundleOmniStandard OmniStandard,
    [property: JsonPropertyName("echoBundle")] PromptBundleEcho EchoBundle,
    [property: JsonPropertyName("quickEchoSlots")] PromptBundleQuickEchoSlots QuickEchoSlots)
{
    public PromptSyncResult ToPromptSyncResult()
    {
        // OmniStandard may still be null after deserialization when the JSON omits it; then the
        // result is ("unset", "", ""), and each null field falls back the same way.
        return new PromptSyncResult(
            OmniStandard?.PromptVersion ?? "unset",
            OmniStandard?.PromptHash ?? "",
            OmniStandard?.PromptText ?? "");
    }
}
