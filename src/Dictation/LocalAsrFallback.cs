/*
 * Collects raw PCM chunks in an in-memory stream tagged with an owner root, then runs a
 * System.Speech dictation pass over a copy of them. FeedPcm appends audio, and Reset(ownerRoot)
 * discards it and sets the owner. TrySnapshotIfOwner hands out a copy only to the matching root,
 * and that copy goes to RecognizeAsync, which works on a thread-pool task. The buffer and owner
 * share one lock, but recognition runs on the copied array without holding it. Recognition
 * failures are logged and yield an empty string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using System.Text;
using System.Threading.Tasks;
using PeldeNor.Util;

namespace PeldeNor.Dictation;

/// <summary>
/// Buffers 16 kHz mono PCM16 audio for the owning dictation and, on request,
/// runs System.Speech dictation over it as a local recognition fallback.
/// </summary>
public sealed class LocalAsrFallback : IDisposable
{
    /// <summary>
    /// RecognizeAsync declares this rate for the bytes; FeedPcm checks no format, so fed audio must
    /// already be 16 kHz mono PCM16.
    /// </summary>
    private const int Sr = 16000;

    private readonly object _sync = new();
    /// <summary>
    /// Guarded by _sync and replaced rather than cleared by Reset and released by Dispose.
    /// </summary>
    private MemoryStream _buffer = new();
    private string _ownerRoot = "";
    private readonly string _languageTag;
    private bool _disposed;

    public LocalAsrFallback(string languageTag = "zh-CN")
    {
        _languageTag = languageTag;
    }

    public void FeedPcm(ReadOnlyMemory<byte> pcm16)
    {
        // Empty chunks are dropped, and after Dispose all input is ignored.
        if (_disposed || pcm16.Length == 0)
        {
            return;
        }

        lock (_sync)
        {
            _buffer.Write(pcm16.Span);
        }
    }

    /// <summary>Root id of the dictation that owns the current audio buffer, or empty.</summary>
    public string OwnerRoot
    {
        get
        {
            lock (_sync)
            {
                return _ownerRoot;
            }
        }
    }

    public void Reset(string ownerRoot = "")
    {
        lock (_sync)
        {
            // Dropping the audio and setting the new owner happen under one lock, so a snapshot
            // never pairs old audio with a new owner.
            _buffer.Dispose();
            _buffer = new MemoryStream();
            _ownerRoot = ownerRoot;
        }
    }

    public bool HasBufferedAudio
    {
        get
        {
            lock (_sync)
            {
                return _buffer.Length > 0;
            }
        }
    }

    /// <summary>
    /// Snapshot for a specific dictation root (AudioCapture pump may reset between sessions).
    /// </summary>
    public bool TrySnapshotIfOwner(string root, out byte[] pcm)
    {
        lock (_sync)
        {
            // Ordinal match; before any Reset with a root, only an empty root matches.
            if (!string.Equals(root, _ownerRoot, StringComparison.Ordinal))
            {
                pcm = Array.Empty<byte>();
                return false;
            }

            // ToArray copies the whole buffer, so later FeedPcm or Reset calls leave the returned
            // bytes unchanged.
            pcm = _buffer.ToArray();
            return true;
        }
    }

    public Task<string> RecognizeAsync(byte[] pcm)
    {
        if (pcm.Length == 0)
        {
            // Empty input completes at once without creating an engine.
            return Task.FromResult("");
        }
        return Task.Run(() =>
        {
            SpeechRecognitionEngine? engine = null;
            try
            {
                // An unknown tag or a missing recognizer for the culture throws here, and the
                // outer catch turns that into "".
                var culture = new CultureInfo(_languageTag);
                engine = new SpeechRecognitionEngine(culture);
                engine.LoadGrammar(new DictationGrammar());
                using var ms = new MemoryStream(pcm, writable: false);
                engine.SetInputToAudioStream(
                    ms,
                    new SpeechAudioFormatInfo(
                        Sr,
                        AudioBitsPerSample.Sixteen,
                        AudioChannel.Mono));
                var sb = new StringBuilder();
                // Each Recognize call yields one phrase; the loop ends at null (stream exhausted)
                // or InvalidOperationException, and phrases are joined with no separator.
                while (true)
                {
                    RecognitionResult? result;
                    try
                    {
                        result = engine.Recognize();
                    }
                    catch (InvalidOperationException)
                    {
                        break;
                    }
                    if (result is null)
                    {
                        break;
                    }
                    if (!string.IsNullOrEmpty(result.Text))
                    {
                        sb.Append(result.Text);
                    }
                }

                var text = sb.ToString();
                // Only lengths are logged, never the recognized text.
                Logger.Info(
                    $"local_asr_fallback_recognized lang={_languageTag} pcm_bytes={pcm.Length} text_len={text.Length}");
                return text;
            }
            catch (Exception ex)
            {
                Logger.Warn($"local_asr_fallback_unavailable lang={_languageTag} err={ex.Message}");
                return "";
            }
            finally
            {
                // Runs on every path, including failures inside the engine setup.
                engine?.Dispose();
            }
        });
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before the lock so later FeedPcm calls return early.
        _disposed = true;
        lock (_sync)
        {
            _buffer.Dispose();
        }
    }
}
