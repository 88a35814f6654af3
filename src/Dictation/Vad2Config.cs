/*
 * Loads a VAD configuration from JSON into an init-only object with a chain section and a runtime
 * section. Each loader deserializes into private DTOs. Project then requires both sections and
 * copies every field into Vad2ChainCfg and Vad2RuntimeCfg. The embedded loader feeds the manifest
 * resource through the stream path, so every input passes the same checks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace PeldeNor.Dictation;

/// <summary>
/// v5_baseline 체인 cfg + 런타임 cfg 의 읽기 전용 carrier.
///
/// embedded asset (= v5_baseline.json copy) 를 단일 source 로 로드.
/// snake_case JSON 는 `[JsonPropertyName]` 매핑.
/// </summary>
public sealed class Vad2Config
{
    /// <summary>
    /// This must match the manifest name of the embedded JSON, or LoadEmbedded throws.
    /// </summary>
    public const string EmbeddedResourceName = "PeldeNor.Dictation.V5_baseline.json";

    public string Name { get; init; } = "";

    /// <summary>
    /// Chain and Runtime are not required by the type, but Project either throws or sets both.
    /// </summary>
    public Vad2ChainCfg Chain { get; init; }
    public Vad2RuntimeCfg Runtime { get; init; }

    /// <summary>
    /// A null naming policy leaves C# names unchanged, so matching depends on the JsonPropertyName
    /// attributes. Trailing commas and comments in the file are accepted rather than failing the
    /// parse.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = null,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// The section objects are nullable so that a missing chain_cfg or runtime_cfg can be detected
    /// after parsing.
    /// </summary>
    private sealed class V5BaselineDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("name")] public string? Name { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("source")] public string? Source { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("chain_cfg")] public ChainDto? ChainCfg { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("runtime_cfg")] public RuntimeDto? RuntimeCfg { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("hypothesis")] public string? Hypothesis { get; set; }
    }

    /// <summary>
    /// Numbers absent from the JSON stay 0 here, and that 0 passes straight into the config without
    /// an error.
    /// </summary>
    private sealed class ChainDto
    {
        /// <summary>
        /// A fractional or quoted value for an int field makes deserialization throw a
        /// JsonException.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("cold_start")] public int cold_start { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("lookahead")] public int lookahead { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("unit_silence_gate")] public int unit_silence_gate { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("gate_kr_margin")] public float gate_kr_margin { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("gate_hangover")] public int gate_hangover { get; set; }
    }

    private sealed class RuntimeDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("snr_norm_ref")] public float snr_norm_ref { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("dbfs_norm_ref")] public float dbfs_norm_ref { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("ndf_base")] public float ndf_base { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("ndf_range")] public float ndf_range { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("ndf_alpha")] public float ndf_alpha { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("kr_pivot")] public float kr_pivot { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("kr_slope")] public float kr_slope { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("kr_floor")] public float kr_floor { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("atempo_aggressiveness")] public float atempo_aggressiveness { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("atempo_alpha")] public float atempo_alpha { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("silthr_margin_db")] public float silthr_margin_db { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("silthr_alpha")] public float silthr_alpha { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("denoise_strength")] public float denoise_strength { get; set; }
    }

    /// <summary>embedded asset 단일 source 로드.</summary>
    public static Vad2Config LoadEmbedded()
    {
        // The resource lookup uses the assembly that defines this type, not the caller's assembly.
        var asm = typeof(Vad2Config).Assembly;
        // GetManifestResourceStream returns null for an unknown name, and that becomes an
        // InvalidOperationException naming the resource. The stream is disposed when this method
        // returns, after parsing has finished.
        using var stream = asm.GetManifestResourceStream(EmbeddedResourceName)
            ?? throw new InvalidOperationException(
                $"vad2 cfg embedded resource not found: {EmbeddedResourceName}");
        return LoadFromStream(stream);
    }

    /// <summary>
    /// Reads the stream as one JSON document, and the caller keeps ownership of the stream.
    /// </summary>
    public static Vad2Config LoadFromStream(Stream stream)
    {
        // A literal JSON null yields a null DTO, which is reported as an error instead of
        // producing an empty config.
        var dto = JsonSerializer.Deserialize<V5BaselineDto>(stream, JsonOpts)
            ?? throw new InvalidOperationException("vad2 cfg deserialize null");
        return Project(dto);
    }

    public static Vad2Config LoadFromJson(string json)
    {
        var dto = JsonSerializer.Deserialize<V5BaselineDto>(json, JsonOpts)
            ?? throw new InvalidOperationException("vad2 cfg deserialize null");
        return Project(dto);
    }

    /// <summary>
    /// The section checks run here, after deserialization, because the DTO allows null. For
    /// example, a document with chain_cfg but no runtime_cfg throws the runtime_cfg message.
    /// </summary>
    private static Vad2Config Project(V5BaselineDto dto)
    {
        if (dto.ChainCfg is null)
            throw new InvalidOperationException("vad2 cfg missing chain_cfg");
        if (dto.RuntimeCfg is null)
            throw new InvalidOperationException("vad2 cfg missing runtime_cfg");
        // This is a field-by-field copy. A new JSON field needs a DTO property, a matching config
        // property and a line here, or it never reaches the result.
        return new Vad2Config
        {
            Name = dto.Name ?? "",
            Chain = new Vad2ChainCfg
            {
                cold_start = dto.ChainCfg.cold_start,
                lookahead = dto.ChainCfg.lookahead,
                unit_silence_gate = dto.ChainCfg.unit_silence_gate,
                gate_kr_margin = dto.ChainCfg.gate_kr_margin,
                gate_hangover = dto.ChainCfg.gate_hangover,
            },
            Runtime = new Vad2RuntimeCfg
            {
                snr_norm_ref = dto.RuntimeCfg.snr_norm_ref,
                dbfs_norm_ref = dto.RuntimeCfg.dbfs_norm_ref,
                ndf_base = dto.RuntimeCfg.ndf_base,
                ndf_range = dto.RuntimeCfg.ndf_range,
                ndf_alpha = dto.RuntimeCfg.ndf_alpha,
                kr_pivot = dto.RuntimeCfg.kr_pivot,
                kr_slope = dto.RuntimeCfg.kr_slope,
                kr_floor = dto.RuntimeCfg.kr_floor,
                atempo_aggressiveness = dto.RuntimeCfg.atempo_aggressiveness,
                atempo_alpha = dto.RuntimeCfg.atempo_alpha,
                silthr_margin_db = dto.RuntimeCfg.silthr_margin_db,
                silthr_alpha = dto.RuntimeCfg.silthr_alpha,
                denoise_strength = dto.RuntimeCfg.denoise_strength,
            },
        };
    }
}
