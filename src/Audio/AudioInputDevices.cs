using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldeNor.Audio
{
    /// <summary>
    /// Stable snapshot of a capture (recording) endpoint. Captured by value so consumers don't
    /// have to manage MMDevice lifetimes; the underlying MMDevice is disposed before return.
    /// </summary>
    public readonly record struct AudioInputDeviceInfo(string Id, string Name, bool IsDefault);

    /// <summary>
    /// Enumeration and change notifications for active capture endpoints.
    /// The MMDeviceEnumerator is held for the process lifetime so COM stays stable and
    /// default-device callbacks actually fire.
    /// </summary>
    public static class AudioInputDevices
    {
        private static readonly MMDeviceEnumerator Enumerator = new();
        private static readonly EndpointNotificationClient NotificationClient = new();

        public static event Action<AudioInputDeviceInfo?>? DefaultInputDeviceChanged;

        static AudioInputDevices()
        {
            Enumerator.RegisterEndpointNotificationCallback(NotificationClient);
            // Forward the COM-thread callback to the static event.
            NotificationClient.DefaultInputDeviceChanged += info =>
            {
                DefaultInputDeviceChanged?.Invoke(info);
            };
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try { Enumerator.UnregisterEndpointNotificationCallback(NotificationClient); } catch { /* best effort */ }
            };
        }

        /// <summary>Snapshot of currently-active capture endpoints.</summary>
        public static IReadOnlyList<AudioInputDeviceInfo> Enumerate()
        {
            var collection = Enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            // Resolve the default endpoint once per enumerate rather than per row.
            var defaultDevice = TryGetDefault();
            var defaultId = defaultDevice?.ID;
            // Priority and Windows' role-default flag are gathered per endpoint so the shared
            // transport rule can choose among them after the loop.
            var candidates = new List<(string Id, string Name, int Priority, bool IsDefault)>(collection.Count);
            for (int i = 0; i < collection.Count; i++)
            {
                // Each MMDevice is disposed at the end of its iteration; only its ID, name and
                // priority survive in the tuple.
                using var device = collection[i];
                candidates.Add((
                    device.ID,
                    device.FriendlyName,
                    AudioDeviceTransport.PriorityOf(device),
                    string.Equals(device.ID, defaultId, StringComparison.OrdinalIgnoreCase)));
            }
            // The default endpoint is released only after the loop, since its ID was read up front
            // for comparison.
            defaultDevice?.Dispose();
            // With no active endpoints or no pick, autoPickId is empty, so no row ends up flagged
            // as default.
            var autoPickId = AudioDeviceTransport.PickByTransportPriority(
                candidates.Select(d => new AudioDeviceTransport.CaptureCandidate(d.Id, d.Name, d.Priority, d.IsDefault)).ToList())?.Id ?? "";

            // Flag IsDefault by which endpoint Auto would actually pick — not by Windows'
            // role default.
            return candidates.Select(d => new AudioInputDeviceInfo(
                d.Id,
                d.Name,
                string.Equals(d.Id, autoPickId, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        public static AudioInputDeviceInfo? GetDefault()
        {
            using var device = TryGetDefault();
            return device is null
                ? null
                : new AudioInputDeviceInfo(device.ID, device.FriendlyName, IsDefault: true);
        }

        private static MMDevice? TryGetDefault()
        {
            try
            {
                // Console role is the one the notification client filters on, so lookups and
                // change events agree on which default is meant.
                return Enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            }
            catch
            {
                // Any failure, including having no capture endpoint at all, is reported as null
                // instead of an exception.
                return null;
            }
        }

        private sealed class EndpointNotificationClient : IMMNotificationClient
        {
            public event Action<AudioInputDeviceInfo?>? DefaultInputDeviceChanged;

            public void OnDefaultDeviceChanged(DataFlow flow, Role role, string? defaultDeviceId)
            {
                // Changes for render endpoints or the Communications and Multimedia roles are
                // ignored.
                if (flow != DataFlow.Capture || role != Role.Console) return;
                // The default is re-read rather than built from defaultDeviceId, so listeners get
                // a name too, or null if the lookup fails.
                var info = AudioInputDevices.GetDefault();
                Util.Logger.Info($"audio_input_default_changed device_id={defaultDeviceId}");
                DefaultInputDeviceChanged?.Invoke(info);
            }

            // Other callbacks: we only care about default-capture changes, but COM requires a full impl.
            public void OnDeviceAdded(string pwstrDeviceId) { }
            public void OnDeviceRemoved(string deviceId) { }
            public void OnDeviceStateChanged(string deviceId, DeviceState newState) { }
            public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
        }
    }
}
