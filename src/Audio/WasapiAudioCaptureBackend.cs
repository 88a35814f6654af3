/*
 * Captures audio from a WASAPI input endpoint and raises OnChunk with fixed chunks of 1600 samples
 * of 16 kHz mono 16-bit PCM. StartAsync resolves the device and opens a shared-mode capture that
 * asks for the target format. If the device reports another format, a conversion chain is built:
 * buffered provider, then downmix to mono, then WDL resampler. HandleDataAvailable appends either
 * raw or converted bytes to an accumulator, and EmitReadyChunks slices full chunks off it. _sync
 * guards the accumulator, the conversion chain and the running state, which Start/Stop callers and
 * the capture callback thread share.
 */
using PeldeNor.Util;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using NAudio.Wave.SampleProviders;

namespace PeldeNor.Audio
{
    public class WasapiAudioCaptureBackend : IAudioCaptureBackend
    {
        /// <summary>
        /// Held by StartAsync, StopAsync, the capture callback and chunk slicing, so none of them
        /// sees a half-updated capture or accumulator.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Holds converted PCM bytes until a full 3200-byte chunk exists; the initial capacity of
        /// two chunks is 6400 bytes.
        /// </summary>
        private readonly List<byte> _chunkAccumulator = new(AudioSampleBufferConverter.TargetChunkBytes * 2);
        /// <summary>
        /// Scratch buffer for resampler output, grown once to 1600 floats and reused by every
        /// drain.
        /// </summary>
        private float[] _resampleFloatBuffer = Array.Empty<float>();

        public event Action<AudioPcmChunk>? OnChunk;
        /// <summary>
        /// Compared with ex.HResult in LogWasapiFailure, where a match only adds
        /// reason=device_invalidated to the log line.
        /// </summary>
        private const int AudclntDeviceInvalidated = unchecked((int)0x88890004);

        private WasapiCapture? _capture;
        private string? _captureDeviceId;
        private WaveFormat? _captureWaveFormat;
        private bool _isRunning;
        private long _startedAtMs;
        /// <summary>
        /// Together with _startedAtMs, this makes sure the first-callback latency is logged only
        /// once per start.
        /// </summary>
        private bool _firstChunkLogged;

        // Resampling to 16kHz if needed
        private BufferedWaveProvider? _resampleSource;
        /// <summary>
        /// Stays null when the device format already matches the target, which sends captured bytes
        /// straight into the accumulator.
        /// </summary>
        private ISampleProvider? _resampleChain;

        public Task StartAsync()
        {
            lock (_sync)
            {
                // A second start while running does nothing and reuses the existing capture.
                if (_isRunning) return Task.CompletedTask;

                var startupTiming = Stopwatch.StartNew();
                long resolveEndedMs;
                long createEndedMs;
                long formatEndedMs;
                using var enumerator = new MMDeviceEnumerator();
                MMDevice device;
                try
                {
                    // If resolving throws, no device ID exists yet, so the failure is logged with
                    // "default" and rethrown.
                    device = AudioInputDeviceResolver.Resolve(enumerator, AudioInputDeviceSelection.SelectedDeviceId);
                }
                catch (Exception ex)
                {
                    LogWasapiFailure("init_default_device", "default", ex);
                    throw;
                }

                resolveEndedMs = startupTiming.ElapsedMilliseconds;
                // Disposes the resolved MMDevice when the lock block exits, both on success and on
                // each rethrow below.
                using var selectedDevice = device;
                WasapiCapture capture;
                try
                {
                    capture = CreateCapture(device);
                }
                catch (Exception ex)
                {
                    LogWasapiFailure("audio_client_init", device.ID, ex);
                    throw;
                }

                createEndedMs = startupTiming.ElapsedMilliseconds;
                try
                {
                    // Reading the negotiated format can throw. The half-built capture is then
                    // disposed and the format field cleared before the exception propagates.
                    _captureWaveFormat = capture.WaveFormat;
                }
                catch (Exception ex)
                {
                    LogWasapiFailure("capture_client_get", device.ID, ex);
                    DisposeFailedCapture(capture);
                    throw;
                }
                formatEndedMs = startupTiming.ElapsedMilliseconds;
                _startedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _firstChunkLogged = false;
                // The conversion chain is built before the handlers are attached, so the first
                // callback already sees the right path.
                SetupResampler(_captureWaveFormat);

                // Handlers are attached before StartRecording so the first captured buffer is not
                // missed.
                capture.DataAvailable += HandleDataAvailable;
                capture.RecordingStopped += HandleRecordingStopped;
                try
                {
                    capture.StartRecording();
                }
                catch (Exception ex)
                {
                    LogWasapiFailure("start", device.ID, ex);
                    DisposeFailedCapture(capture);
                    throw;
                }

                // Callbacks that arrive early block on _sync until this block exits; after that
                // they see _isRunning set.
                _capture = capture;
                _captureDeviceId = device.ID;
                _isRunning = true;
                // Each timing value is the gap between two checkpoints. For example, resolve at 12
                // ms and create at 40 ms gives create_ms=28.
                Logger.Info(
                    $"audio_capture_start backend=wasapi device=\"{device.FriendlyName}\" " +
                    $"format={_captureWaveFormat.SampleRate}Hz/{_captureWaveFormat.BitsPerSample}bit/{_captureWaveFormat.Channels}ch " +
                    $"timing resolve_ms={resolveEndedMs} create_ms={createEndedMs - resolveEndedMs} " +
                    $"format_ms={formatEndedMs - createEndedMs} start_ms={startupTiming.ElapsedMilliseconds - formatEndedMs} " +
                    $"total_ms={startupTiming.ElapsedMilliseconds}");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Asks for the target format in shared mode. If that construction throws, it builds a
        /// second capture on the device's own format and logs both formats. The resampler set up
        /// later handles whatever format that capture reports.
        /// </summary>
        private static WasapiCapture CreateCapture(MMDevice device)
        {
            try
            {
                return new WasapiCapture(device)
                {
                    ShareMode = AudioClientShareMode.Shared,
                    WaveFormat = AudioSampleBufferConverter.TargetWaveFormat
                };
            }
            catch
            {
                var fallback = new WasapiCapture(device) { ShareMode = AudioClientShareMode.Shared };
                Logger.Warn(
                    $"audio_capture_format_fallback device=\"{device.FriendlyName}\" " +
                    $"from={AudioSampleBufferConverter.TargetWaveFormat.SampleRate}Hz/16bit/1ch " +
                    $"to={fallback.WaveFormat.SampleRate}Hz/{fallback.WaveFormat.BitsPerSample}bit/{fallback.WaveFormat.Channels}ch");
                return fallback;
            }
        }

        private static void LogWasapiFailure(string step, string deviceId, Exception ex)
        {
            var invalidated = ex.HResult == AudclntDeviceInvalidated ? " reason=device_invalidated" : string.Empty;
            // The HRESULT is printed as eight uppercase hex digits, so negative codes appear in
            // their unsigned form.
            Logger.Error($"audio_capture_{step}_failed backend=wasapi device={deviceId} hr=0x{ex.HResult:X8}{invalidated} msg={ex.Message}");
        }

        /// <summary>
        /// Called while _sync is held. It detaches the handlers, which are harmless to remove if
        /// never attached, disposes the capture and resets the capture fields and the accumulator.
        /// </summary>
        private void DisposeFailedCapture(WasapiCapture capture)
        {
            capture.DataAvailable -= HandleDataAvailable;
            capture.RecordingStopped -= HandleRecordingStopped;
            capture.Dispose();
            _capture = null;
            _captureDeviceId = null;
            _captureWaveFormat = null;
            _chunkAccumulator.Clear();
        }

        /// <summary>
        /// State is cleared under the lock, so callbacks arriving meanwhile find _isRunning false
        /// and drop their data. The stop and dispose then run after the lock is released, so the
        /// callback, which also takes _sync, is not held up behind them.
        /// </summary>
        public Task StopAsync()
        {
            WasapiCapture? captureToStop = null;
            var deviceId = "unknown";
            lock (_sync)
            {
                if (!_isRunning) return Task.CompletedTask;

                captureToStop = _capture;
                deviceId = _captureDeviceId ?? deviceId;
                _capture = null;
                _captureDeviceId = null;
                _captureWaveFormat = null;
                _isRunning = false;
                _chunkAccumulator.Clear();
                DisposeResampler();
            }

            if (captureToStop != null)
            {
                captureToStop.DataAvailable -= HandleDataAvailable;
                captureToStop.RecordingStopped -= HandleRecordingStopped;
                // A stop failure is logged and saved. Dispose still runs in finally, and the saved
                // exception is then rethrown with its original stack, which skips the stop log
                // line.
                ExceptionDispatchInfo? stopErr = null;
                try
                {
                    captureToStop.StopRecording();
                }
                catch (Exception ex)
                {
                    LogWasapiFailure("stop", deviceId, ex);
                    stopErr = ExceptionDispatchInfo.Capture(ex);
                }
                finally
                {
                    captureToStop.Dispose();
                }
                stopErr?.Throw();
            }

            Logger.Info("audio_capture_stop backend=wasapi");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Invoked only from EmitReadyChunks, outside _sync.
        /// </summary>
        protected void EmitChunk(AudioPcmChunk chunk)
        {
            OnChunk?.Invoke(chunk);
        }

        private void HandleDataAvailable(object? sender, WaveInEventArgs e)
        {
            // Measures from StartAsync to the first callback. For example, a start at …000 ms and
            // a first buffer at …085 ms logs 85.
            if (!_firstChunkLogged)
            {
                _firstChunkLogged = true;
                var firstChunkMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _startedAtMs;
                Logger.Info($"audio_capture_first_chunk_ms={firstChunkMs}");
            }

            lock (_sync)
            {
                if (!_isRunning || _captureWaveFormat == null) return;

                // If no resampling needed, format matches target directly
                if (e.BytesRecorded <= 0) return;

                // Pass-through path: the recorded bytes are already 16 kHz mono 16-bit and are
                // copied into the accumulator as they are.
                if (_resampleChain == null || _resampleSource == null)
                {
                    var copy = new ReadOnlySpan<byte>(e.Buffer, 0, e.BytesRecorded).ToArray();
                    _chunkAccumulator.AddRange(copy);
                }
                else
                {
                    // Conversion path: raw device bytes go into the buffered source, then
                    // converted samples are pulled into the accumulator right away.
                    _resampleSource.AddSamples(e.Buffer, 0, e.BytesRecorded);
                    DrainResampledLocked();
                }
            }
            // Runs after the lock is released, so OnChunk subscribers never run while _sync is
            // held.
            EmitReadyChunks();
        }

        /// <summary>
        /// The caller must hold _sync. Floats are clamped to [-1, 1], scaled by 32767, truncated
        /// and stored low byte first. For example, 0.5 becomes 16383 (0x3FFF), stored as 0xFF,
        /// 0x3F, and -1 becomes -32767 (0x8001), stored as 0x01, 0x80.
        /// </summary>
        private void DrainResampledLocked()
        {
            if (_resampleChain == null) return;
            if (_resampleFloatBuffer.Length < AudioSampleBufferConverter.TargetSamplesPerChunk)
                _resampleFloatBuffer = new float[AudioSampleBufferConverter.TargetSamplesPerChunk];
            int read;
            while ((read = _resampleChain.Read(_resampleFloatBuffer, 0, _resampleFloatBuffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    var v = (short)(Math.Clamp(_resampleFloatBuffer[i], -1f, 1f) * short.MaxValue);
                    _chunkAccumulator.Add((byte)(v & 0xFF));
                    _chunkAccumulator.Add((byte)((v >> 8) & 0xFF));
                }
                // A short read means the chain has nothing more to give for now, so the loop stops
                // without another read.
                if (read < _resampleFloatBuffer.Length) break;
            }
        }

        private void SetupResampler(WaveFormat sourceFormat)
        {
            // Any previous chain is dropped first, so a restart with a matching format leaves the
            // pass-through path active.
            DisposeResampler();
            if (AudioSampleBufferConverter.MatchesTarget(sourceFormat))
                return;

            // Holds up to 30 s of device audio and drops input past that. ReadFully false makes
            // reads return only buffered data instead of padding with silence, so no artificial
            // zeros reach the accumulator.
            _resampleSource = new BufferedWaveProvider(sourceFormat)
            {
                BufferDuration = TimeSpan.FromSeconds(30),
                DiscardOnBufferOverflow = true,
                ReadFully = false
            };

            ISampleProvider sampleProvider = _resampleSource.ToSampleProvider();
            // Stereo is mixed at half weight per channel. More than two channels are averaged
            // equally, and mono goes straight on.
            if (sourceFormat.Channels == 2)
                sampleProvider = sampleProvider.ToMono(0.5f, 0.5f);
            else if (sourceFormat.Channels > 2)
                sampleProvider = new ChannelAveragingSampleProvider(sampleProvider);

            // Output is float mono at 16000 Hz, which DrainResampledLocked turns into 16-bit
            // bytes.
            _resampleChain = new WdlResamplingSampleProvider(
                sampleProvider,
                AudioSampleBufferConverter.TargetSampleRate);
        }

        private void DisposeResampler()
        {
            // These providers hold no unmanaged resources, so dropping the references is enough.
            _resampleChain = null;
            _resampleSource = null;
        }

        /// <summary>
        /// Takes one 3200-byte chunk per lock acquisition and emits it outside the lock. For
        /// example, 7000 accumulated bytes yield two chunks and leave 600 bytes. Timestamps record
        /// emission time, so chunks cut from one callback get nearly equal values.
        /// </summary>
        private void EmitReadyChunks()
        {
            while (true)
            {
                byte[]? bytes = null;

                lock (_sync)
                {
                    if (_chunkAccumulator.Count >= AudioSampleBufferConverter.TargetChunkBytes)
                    {
                        bytes = _chunkAccumulator.GetRange(0, AudioSampleBufferConverter.TargetChunkBytes).ToArray();
                        _chunkAccumulator.RemoveRange(0, AudioSampleBufferConverter.TargetChunkBytes);
                    }
                }

                if (bytes != null)
                {
                    var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    EmitChunk(new AudioPcmChunk(timestamp, bytes, AudioSampleBufferConverter.TargetSamplesPerChunk));
                }
                else
                {
                    break;
                }
            }
        }

        private void HandleRecordingStopped(object? sender, StoppedEventArgs e)
        {
            // A stop that ends with an error is only logged here.
            if (e.Exception != null)
            {
                Logger.Error($"audio_capture_recording_stopped_with_error err={e.Exception.Message}");
            }
        }

        /// <summary>
        /// Averages all channels of each frame into one mono sample.
        /// </summary>
        private sealed class ChannelAveragingSampleProvider : ISampleProvider
        {
            private readonly ISampleProvider _source;
            private readonly int _channels;
            private float[] _sourceBuffer = Array.Empty<float>();

            public ChannelAveragingSampleProvider(ISampleProvider source)
            {
                _source = source;
                _channels = source.WaveFormat.Channels;
                // Reports mono float at the source rate, so the resampler after it sees a
                // one-channel input.
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
            }

            public WaveFormat WaveFormat { get; }

            public int Read(float[] buffer, int offset, int count)
            {
                // Asks the source for count × channels samples and returns whole frames. For
                // example, with 6 channels and count 1600 it requests 9600; a read of 9598 gives
                // 1599 frames, and the 4 leftover samples are not used.
                var needed = count * _channels;
                if (_sourceBuffer.Length < needed)
                    _sourceBuffer = new float[needed];
                var read = _source.Read(_sourceBuffer, 0, needed);
                var frames = read / _channels;
                for (int f = 0; f < frames; f++)
                {
                    float sum = 0f;
                    for (int c = 0; c < _channels; c++)
                        sum += _sourceBuffer[f * _channels + c];
                    buffer[offset + f] = sum / _channels;
                }
                return frames;
            }
        }
    }
}
