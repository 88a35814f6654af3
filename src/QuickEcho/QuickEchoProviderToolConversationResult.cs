/*
 * Holds a provider reply's text together with a list of tool calls.
 */
using System.Collections.Generic;

namespace PeldeNor.QuickEcho;

public sealed record QuickEchoProviderToolConversationResult(
    string Text,
    IReadOnlyList<QuickEchoProviderToolCall> ToolCalls);
