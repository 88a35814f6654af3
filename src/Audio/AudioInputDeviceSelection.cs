using System.IO;
using System.IO.IsolatedStorage;
using NAudio.CoreAudioApi;
using PeldeNor.Util;

namespace PeldeNor.Audio
{
    /// <summary>
    /// The input device the user chose ("" = automatic pick), kept across runs in IsolatedStorage
    /// as ModifierTriggerOptionStore keeps its choice.
    /// </summary>
    public static class AudioInputDeviceSelection
    {
        private const string FileName = "audio.selectedInputDeviceId";
        private static string _selected = Load();

        public static event Action<string>? SelectedDeviceIdChanged;

        public static string SelectedDeviceId
        {
            get => _selected;
            set
            {
                var next = value?.Trim() ?? string.Empty;
                if (string.Equals(_selected, next, StringComparison.Ordinal)) return;
                _selected = next;
                Save(next);
                SelectedDeviceIdChanged?.Invoke(next);
            }
        }

        private static string Load()
        {
            try
            {
                using var iso = IsolatedStorageFile.GetUserStoreForAssembly();
                if (!iso.FileExists(FileName)) return string.Empty;
                using var stream = new IsolatedStorageFileStream(FileName, FileMode.Open, iso);
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd().Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void Save(string id)
        {
            try
            {
                using var iso = IsolatedStorageFile.GetUserStoreForAssembly();
                using var stream = new IsolatedStorageFileStream(FileName, FileMode.Create, iso);
                using var writer = new StreamWriter(stream);
                writer.Write(id);
            }
            catch (Exception ex)
            {
                Logger.Warn("audio_input_selection_save_failed err=" + ex.Message);
            }
        }
    }

    /// <summary>
    /// Ranks capture endpoints by transport: USB first, then built-in or wired, Bluetooth last
    /// (its hands-free profile narrows the audio).
    /// </summary>
    public static class AudioDeviceTransport
    {
        public sealed record CaptureCandidate(string Id, string Name, int Priority, bool IsDefault);

        public const int Bluetooth = 0;
        public const int Wired = 1;
        public const int Usb = 2;

        public static int PriorityOf(MMDevice device) => PriorityOf(device.ID + " " + device.FriendlyName + " " + SafeInstanceId(device));

        internal static int PriorityOf(string description)
        {
            var text = description.ToUpperInvariant();
            if (text.Contains("BTH") || text.Contains("BLUETOOTH") || text.Contains("HANDS-FREE")) return Bluetooth;
            if (text.Contains("USB")) return Usb;
            return Wired;
        }

        /// <summary>Highest priority wins; Windows' default breaks a tie, then the name.</summary>
        public static CaptureCandidate? PickByTransportPriority(IReadOnlyList<CaptureCandidate> candidates) =>
            candidates
                .OrderByDescending(c => c.Priority)
                .ThenByDescending(c => c.IsDefault)
                .ThenBy(c => c.Name, StringComparer.Ordinal)
                .FirstOrDefault();

        private static string SafeInstanceId(MMDevice device)
        {
            try { return device.InstanceId ?? ""; } catch { return ""; }
        }
    }

    /// <summary>Turns the saved selection into a live capture endpoint.</summary>
    public static class AudioInputDeviceResolver
    {
        /// <summary>
        /// The chosen endpoint while it is active; an empty or stale id gives the automatic pick.
        /// Throws when no capture endpoint is active.
        /// </summary>
        public static MMDevice Resolve(MMDeviceEnumerator enumerator, string selectedId)
        {
            // Enumerate flags as default the endpoint the automatic pick chooses.
            var devices = AudioInputDevices.Enumerate();
            string? chosen = devices.FirstOrDefault(d => string.Equals(d.Id, selectedId, StringComparison.OrdinalIgnoreCase)).Id;
            if (!string.IsNullOrEmpty(selectedId) && chosen is null)
                Logger.Warn("audio_input_selection_stale fallback=auto");
            var id = chosen ?? devices.FirstOrDefault(d => d.IsDefault).Id;
            return string.IsNullOrEmpty(id)
                ? throw new InvalidOperationException("no active capture device")
                : enumerator.GetDevice(id);
        }
    }
}
