/*
 * Three readonly record structs bundle long timestamps, a counter and flags into immutable values
 * compared by value, describing connection health, finalize-stage progress and mid-turn cutover.
 */
namespace PeldeNor.Network;

public readonly record struct OmniHealthSnapshot(
    bool IsReady,
    int SessionEpoch,
    long LastReadyAtMs,
    long LastRxAtMs,
    long LastPingOkAtMs,
    long LastPingFailAtMs,
    long BlackholeSuspectUntilMs);

/// <summary>
/// Unlike the cutover record, this one pairs its timestamps with booleans and a wait-phase value.
/// </summary>
public readonly record struct OmniFinalizeStageTelemetry(
    long CommitSentAtMs,
    long CommitAckAtMs,
    long CreateSentAtMs,
    long ResponseDoneAtMs,
    OmniFinalizeWaitPhase WaitPhase,
    bool CommitSent,
    bool CommitAckSeen,
    bool ResponseCreateSent,
    bool FirstResponsePacketSeen,
    bool ResponseDoneSeen);

public readonly record struct OmniMidTurnCutoverTelemetry(
    long ClearAckAtMs,
    long CommitSentAtMs,
    long CommitAckAtMs);
