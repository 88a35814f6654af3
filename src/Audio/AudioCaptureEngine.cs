namespace PeldeNor.Audio
{
    /// <summary>
    /// Facade used by the rest of the app to interact with the current audio capture backend.
    /// </summary>
    public class AudioCaptureEngine
    {
        private readonly IAudioCaptureBackend _backend;

        public event Action<AudioPcmChunk>? OnChunk;

        public AudioCaptureEngine(IAudioCaptureBackend backend)
        {
            _backend = backend;
            // Re-raise backend chunks through this facade's own event so subscribers never attach
            // to the backend directly; the lambda keeps the backend referencing this engine.
            _backend.OnChunk += c => OnChunk?.Invoke(c);
        }

        public Task StartAsync()
        {
            return _backend.StartAsync();
        }

        public Task StopAsync()
        {
            return _backend.StopAsync();
        }
    }
}
