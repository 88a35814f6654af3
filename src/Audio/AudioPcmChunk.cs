namespace PeldeNor.Audio
{
    /// <summary>
    /// A 100ms chunk of 16kHz 1ch 16bit signed mono PCM.
    /// </summary>
    public readonly record struct AudioPcmChunk(long TimestampMs, ReadOnlyMemory<byte> Pcm16Bytes, int SampleCount);
}
