/*
 * Declares value-equal records for a runtime bundle: model runtime settings wrapped with a hash,
 * revision and ISO update time; a fetch outcome that can report not-modified; and user setting
 * strings.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using PeldeNor.Util;

namespace PeldeNor.Network;

/// <summary>强类型 model_runtime。</summary>
public sealed record QuickEchoModelRuntime(
    string Endpoint,
    string Model,
    string ModelAlias,
    string LogicalModelAlias,
    bool EnableSearch,
    bool EnableThinking,
    string ToolSchemaVersion);

public sealed record QuickEchoRuntimeBundle(
    string BundleHash,
    int Revision,
    string UpdatedAtIso,
    QuickEchoModelRuntime ModelRuntime);

/// <summary>
/// The record itself does not tie Bundle's nullness to NotModified, so both may need checking.
/// </summary>
public sealed record QuickEchoRuntimeBundleFetchOutcome(
    bool NotModified,
    QuickEchoRuntimeBundle? Bundle);

public sealed record QuickEchoUserSettings(
    string TranslationTarget,
    string Personalized1,
    string Personalized2,
    string Personalized3);
