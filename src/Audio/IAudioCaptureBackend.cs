/*
 * Defines an audio source that starts and stops asynchronously and hands out PCM data through the
 * OnChunk event, plus a three-way microphone permission status.
 */
using System;
using System.Threading.Tasks;

namespace PeldeNor.Audio;

public interface IAudioCaptureBackend
{
    event Action<AudioPcmChunk> OnChunk;

    Task StartAsync();

    Task StopAsync();
}

public enum MicPermissionStatus
{
    Allowed,
    Denied,
    Unknown,
}
