/*
 * Immutable record holding a call's id, name and arguments as unparsed JSON text.
 */
namespace PeldeNor.QuickEcho;

public sealed record QuickEchoProviderToolCall(
    string Id,
    string Name,
    string ArgumentsJson);
