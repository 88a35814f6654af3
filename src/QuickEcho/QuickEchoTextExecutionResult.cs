/*
 * Immutable result records for the text, inspiration and echo execution paths, each carrying the
 * generated output with its prompt version. ShortcutInsertText defaults to null when not supplied.
 */
namespace PeldeNor.QuickEcho;

public sealed record QuickEchoTextExecutionResult(
    string OutputText,
    string ContractLabel,
    string PromptVersion,
    string OutputMode,
    string? ShortcutInsertText = null);

public sealed record QuickEchoInspirationExecutionResult(
    string OutputText,
    string Title,
    string PromptVersion);

public sealed record QuickEchoEchoResult(
    string OutputText,
    string PromptVersion);
