using System.Collections.Generic;

namespace PeldeNor.QuickEcho;

/// <summary>
/// 快记 LLM 路由注入的能力合同 DTO（纯内存，无 I/O）。
/// </summary>
public sealed record VoiceQuickEchoCapabilityContract(
    string? SlotId,
    string? SourceKind,
    string? ExecutionKind,
    string? AvailabilityVerdict,
    // 提示词绑定的字段名（仅标签）
    IReadOnlyList<string>? PromptBindingKeys
);
