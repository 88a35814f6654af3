/*
 * Defines the capture pipeline's target PCM format, 16 kHz mono 16-bit, and its chunk size, and
 * checks whether a device format can skip conversion.
 */
using NAudio.Wave;

namespace PeldeNor.Audio
{
    public static class AudioSampleBufferConverter
    {
        public const int TargetSampleRate = 16000;
        public const int TargetChannels = 1;
        public const int TargetBitsPerSample = 16;

        public static readonly WaveFormat TargetWaveFormat = new(TargetSampleRate, TargetBitsPerSample, TargetChannels);

        public const int TargetSamplesPerChunk = 1600;
        /// <summary>
        /// 1600 samples at 16 kHz is 100 ms, and each 16-bit sample takes 2 bytes.
        /// </summary>
        public const int TargetChunkBytes = 3200; // 1600 Samples * 2 Bytes

        public static bool MatchesTarget(WaveFormat sourceFormat)
        {
            return sourceFormat.Encoding == WaveFormatEncoding.Pcm
                && sourceFormat.SampleRate == TargetSampleRate
                && sourceFormat.Channels == TargetChannels
                && sourceFormat.BitsPerSample == TargetBitsPerSample;
        }
    }
}
