/*
 * Immutable record bundling what one tool-enabled provider request needs: endpoint, auth grant,
 * model alias, feature flags, prompts, prior messages, tool messages and tool definitions.
 */
using System.Collections.Generic;

namespace PeldeNor.QuickEcho;

/// <summary>
/// ClipboardImageDataUrl defaults to null, so callers without an image can omit it.
/// </summary>
public sealed record QuickEchoProviderToolConversationInput(
    string ProviderEndpoint,
    string AuthGrant,
    string ModelAlias,
    bool EnableSearch,
    bool EnableThinking,
    string SystemPrompt,
    string UserText,
    IReadOnlyList<Dictionary<string, object?>> HistoryMessages,
    IReadOnlyList<Dictionary<string, object?>> ToolMessages,
    IReadOnlyList<Dictionary<string, object?>> Tools,
    string? ClipboardImageDataUrl = null);
