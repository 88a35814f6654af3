/*
 * Immutable payload values for recording start, stop, pending-submit return and text insertion,
 * plus sealed event records that each wrap one payload and derive from RecordingLifecycleEvent.
 * Most payloads carry TurnId, RootTurnId, Generation and TraceId.
 */
namespace PeldeNor.Dictation;

/// <summary>
/// Recording IPC payloads and lifecycle event records.
/// </summary>
public readonly record struct RecordingStartedPayload(
    string TurnId,
    string RootTurnId,
    int Generation,
    long AtMs,
    string Source,
    string TraceId);

/// <summary>
/// Adds ElapsedMs and Reason, and drops Source; elapsed time fits an int, while AtMs stays long.
/// </summary>
public readonly record struct RecordingStoppedPayload(
    string TurnId,
    string RootTurnId,
    int Generation,
    long AtMs,
    int ElapsedMs,
    string Reason,
    string TraceId);

/// <summary>
/// Record structs compare by value, so equal fields mean equal payloads.
/// </summary>
public readonly record struct PendingSubmitReturnedPayload(
    string TurnId,
    string RootTurnId,
    int Generation,
    string Reason,
    int RetryAttemptIndex,
    long AtMs,
    string SpoolPath,
    string TraceId);

/// <summary>
/// Carries only the text length, not the text, and names turns logically and per attempt.
/// </summary>
public readonly record struct TextInsertedPayload(
    string LogicalTurnId,
    string AttemptTurnId,
    int TextLen,
    string AppName,
    long AtMs,
    string TraceId);

// ─────────────────────────────────────────────────────────────────────────
// Lifecycle/action event records.
// ─────────────────────────────────────────────────────────────────────────

public sealed record ScreenInsertReadyEvent(ScreenInsertReadyPayload Payload)
    : RecordingLifecycleEvent;

/// <summary>
/// Equality compares the wrapped payload.
/// </summary>
public sealed record AbortEvent(AbortPayload Payload)
    : RecordingLifecycleEvent;

/// <summary>
/// User clicked the voice pill.
/// </summary>
public sealed record VoiceClickEvent(VoiceClickPayload Payload)
    : RecordingLifecycleEvent;
