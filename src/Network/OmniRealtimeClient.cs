/*
 * Enumerates realtime event types and the phases of waiting during finalize. All members have
 * implicit values, so SessionUpdated and Idle are each 0, and reordering the members renumbers
 * every later one.
 */
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PeldeNor.Network;

public enum OmniEventType
{
    SessionUpdated,
    SessionUpdateAck,
    WsReady,
    InputAudioBufferCommitted,
    InputAudioBufferCleared,
    ResponseOutputItemAdded,
    ResponseOutputItemDone,
    ResponseAudioTranscriptDelta,
    ResponseTextDelta,
    ResponseOutputTextDelta,
    ResponseAudioTranscriptDone,
    ResponseTextDone,
    ResponseOutputTextDone,
    ResponseCreated,
    ResponseDone,
    Error,
    InputAudioBufferAppend,
    InputAudioBufferClear,
    InputAudioBufferCommit,
    ResponseCreate,
    SessionUpdate,
}

/// <summary>
/// Idle comes first, so a default-initialized value of this type is Idle.
/// </summary>
public enum OmniFinalizeWaitPhase
{
    Idle,
    CommitAckWait,
    ResponseResultWait,
}
