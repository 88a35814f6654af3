using System.Collections.Generic;

namespace PeldeNor.Network;

/// <summary>QuickEcho — execute request contract (label and output mode).</summary>
public sealed record QuickEchoExecuteContract(
    string Label,
    string OutputMode);

/// <summary>QuickEcho — resolved prompt and output settings.</summary>
public sealed record QuickEchoExecuteResolved(
    string PromptVersion,
    string PromptText,
    string OutputMode,
    string TranslationTarget);

/// <summary>QuickEcho — execute response (slot id, contract and resolved settings).</summary>
public sealed record QuickEchoExecuteResponse(
    string SlotId,
    QuickEchoExecuteContract Contract,
    QuickEchoExecuteResolved Resolved);

/// <summary>QuickEcho — execute result.</summary>
public sealed record QuickEchoExecuteV2Result(
    string FinalText,
    string CardState,
    string Slot,
    string OutputMode,
    bool StoredToNotes,
    string NoteBoardId,
    string NoteId);

/// <summary>QuickEcho — created schedule item.</summary>
public sealed record QuickEchoScheduleV2Created(
    string Kind,
    string Title,
    string WhenText,
    string EventId,
    string TodoId,
    string StartAtIso,
    string RecurrenceFreq);

/// <summary>QuickEcho — schedule result.</summary>
public sealed record QuickEchoScheduleV2Result(
    string CardState,
    string Kind,
    IReadOnlyList<QuickEchoScheduleV2Created> Created,
    bool FallbackToTodo,
    string Summary);
