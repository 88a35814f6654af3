namespace PeldeNor.Network;

/// <summary>
/// OmniEventType 与 WS wire type 字符串的转换 SSOT（含 unknown 兜底）。
/// </summary>
public static class OmniEventTypeWire
{
    /// <summary>Wire type 字面量</summary>
    public static string ToWire(OmniEventType t) => t switch
    {
        OmniEventType.SessionUpdated => "session.updated",
        OmniEventType.SessionUpdateAck => "session.update.ack",
        OmniEventType.WsReady => "ws_ready",
        OmniEventType.InputAudioBufferCommitted => "input_audio_buffer.committed",
        OmniEventType.InputAudioBufferCleared => "input_audio_buffer.cleared",
        OmniEventType.ResponseOutputItemAdded => "response.output_item.added",
        OmniEventType.ResponseOutputItemDone => "response.output_item.done",
        OmniEventType.ResponseAudioTranscriptDelta => "response.audio_transcript.delta",
        OmniEventType.ResponseTextDelta => "response.text.delta",
        OmniEventType.ResponseOutputTextDelta => "response.output_text.delta",
        OmniEventType.ResponseAudioTranscriptDone => "response.audio_transcript.done",
        OmniEventType.ResponseTextDone => "response.text.done",
        OmniEventType.ResponseOutputTextDone => "response.output_text.done",
        OmniEventType.ResponseCreated => "response.created",
        OmniEventType.ResponseDone => "response.done",
        OmniEventType.Error => "error",
        OmniEventType.InputAudioBufferAppend => "input_audio_buffer.append",
        OmniEventType.InputAudioBufferClear => "input_audio_buffer.clear",
        OmniEventType.InputAudioBufferCommit => "input_audio_buffer.commit",
        OmniEventType.ResponseCreate => "response.create",
        OmniEventType.SessionUpdate => "session.update",
        _ => "unknown",
    };
}
