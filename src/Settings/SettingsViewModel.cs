/*
 * The settings page's view model keeps three preferences in step between bindable properties and
 * shared stores: the recording microphone, the Omni 3.5 Flash toggle and the recording trigger
 * option. It also mirrors recording start and stop into a status text. The constructor loads each
 * preference only when its persist flag is set, subscribes to external mic changes and the
 * recording lifecycle bus, then builds the mic list. Every mic change goes through
 * SetSelectedMicDeviceId, which raises notifications for both the id and the display name.
 * Handlers marshal to the WPF dispatcher, and Dispose removes both subscriptions.
 */
using PeldeNor.Audio;
using PeldeNor.Network;
using PeldeNor.Dictation;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PeldeNor.Settings;

/// <summary>
/// 设置页的视图模型:
///  - 输入音频源 (跟随系统默认 / 指定输入设备)
///  - Omni 3.5 Flash 开关 (存 IsolatedStorage,跨启动保留)
///  - 录音触发键选择与录音状态显示
/// </summary>
public sealed class SettingsViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Production form: uses the real device enumerator, with persistence and recording observation
    /// all turned on.
    /// </summary>
    public SettingsViewModel() : this(micEnumerator: null) { }

    /// <summary>
    /// Test seam: production callers use the parameterless form which falls back to
    /// <see cref="AudioInputDevices.Enumerate"/>. Tests inject a fake enumerator.
    /// </summary>
    public SettingsViewModel(
        System.Func<System.Collections.Generic.IReadOnlyList<PeldeNor.Audio.AudioInputDeviceInfo>>? micEnumerator,
        bool persistMicSelection = true,
        bool persistOmni35 = true,
        bool persistTriggerOption = true,
        bool observeRecordingLifecycle = true)
    {
        _micEnumerator = micEnumerator ?? AudioInputDevices.Enumerate;
        _persistMicSelection = persistMicSelection;
        _persistOmni35 = persistOmni35;
        _persistTriggerOption = persistTriggerOption;
        // Read from isolated storage only when persisting; otherwise the toggle starts off.
        _isOmni35Enabled = persistOmni35 && LoadOmni35Enabled();
        // Without persistence the VM starts on the empty id, which every method here treats as
        // system default.
        _selectedMicDeviceId = persistMicSelection ? AudioInputDeviceSelection.SelectedDeviceId : string.Empty;
        _selectedTriggerOptionRaw = persistTriggerOption
            ? PeldeNor.Globe.ModifierTriggerOptionStore.SelectedOption.RawValue
            : PeldeNor.Globe.ModifierTriggerOption.Default.RawValue;
        // Pushed even when false, so the global override always matches the VM's starting state.
        OmniModelOverride.IsEnabled = _isOmni35Enabled;
        if (persistMicSelection)
        {
            // Sync if the user (or another part of the app) changes selection while this VM is live.
            AudioInputDeviceSelection.SelectedDeviceIdChanged += HandleExternalMicSelectionChanged;
            // Recorded so Dispose unsubscribes only when this constructor actually subscribed.
            _subscribedToMicSelection = true;
        }
        // Must run after _selectedMicDeviceId is set, because the refresh reads
        // SelectedMicDeviceId. If the stored device is no longer enumerated, it immediately falls
        // back to the empty id.
        RefreshMicList();

        if (observeRecordingLifecycle)
        {
            // The returned handle is kept so Dispose can end the subscription.
            _recordingLifecycleSubscription = RecordingLifecycleBus.Shared.Subscribe(OnRecordingLifecycleEvent);
        }
    }

    private readonly System.Func<System.Collections.Generic.IReadOnlyList<PeldeNor.Audio.AudioInputDeviceInfo>> _micEnumerator;

    /// <summary>When false, selection mutations are not persisted and no change
    /// events are subscribed.</summary>
    private readonly bool _persistMicSelection;

    /// <summary>When false, the Omni 3.5 Flash preference is not persisted.</summary>
    private readonly bool _persistOmni35;

    /// <summary>When false, the trigger preference is not persisted.</summary>
    private readonly bool _persistTriggerOption;

    private readonly bool _subscribedToMicSelection;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Dispose()
    {
        // Null-conditional because the subscription is skipped when observeRecordingLifecycle is
        // false.
        _recordingLifecycleSubscription?.Dispose();
        if (_subscribedToMicSelection)
        {
            AudioInputDeviceSelection.SelectedDeviceIdChanged -= HandleExternalMicSelectionChanged;
        }
    }

    // ---- Omni 3.5 Flash (binary toggle) ----

    private const string Omni35FileName = "LORMETRO_OMNI_MODEL_35_FLASH.enabled";

    private bool _isOmni35Enabled;
    public bool IsOmni35Enabled
    {
        get => _isOmni35Enabled;
        set
        {
            // The guard avoids rewriting the file and raising a notification when the value is
            // unchanged.
            if (_isOmni35Enabled == value) return;
            _isOmni35Enabled = value;
            OmniModelOverride.IsEnabled = value;
            if (_persistOmni35) SaveOmni35Enabled(value);
            OnPropertyChanged();
        }
    }

    // ---- 录音状态 ----
    //
    // "录音中"的状态通过 RecordingLifecycleBus 广播;SettingsViewModel 订阅后刷新状态文案。
    // ToggleRecording 请求 LormeTroAppDelegate 切换录音。

    private bool _isRecording;
    public bool IsRecording
    {
        get => _isRecording;
        private set
        {
            if (_isRecording == value) return;
            _isRecording = value;
            OnPropertyChanged();
            // RecordingStatusText is computed from _isRecording, so its binding must be told as
            // well.
            OnPropertyChanged(nameof(RecordingStatusText));
        }
    }

    public string RecordingStatusText =>
        _isRecording
            ? PeldeNor.Localization.AppL10n.Tr("settings.rec.status.recording")
            : PeldeNor.Localization.AppL10n.Tr("settings.rec.status.idle");

    public void ToggleRecording()
    {
        // This only sends a request. IsRecording changes later, when the bus delivers a started or
        // stopped event.
        AppLifecycle.LormeTroAppDelegate.RequestToggleRecording();
    }

    private readonly System.IDisposable? _recordingLifecycleSubscription;

    public System.Collections.Generic.IReadOnlyList<PeldeNor.Globe.ModifierTriggerOption> AvailableTriggerOptions =>
        PeldeNor.Globe.ModifierTriggerOption.All;

    private string _selectedTriggerOptionRaw;
    public string SelectedTriggerOptionRaw
    {
        get => _selectedTriggerOptionRaw;
        set
        {
            // The comparison uses the normalized raw value, so input that normalizes to the
            // current option is a no-op and stores nothing.
            var normalized = PeldeNor.Globe.ModifierTriggerOption.FromRawValue(value);
            if (string.Equals(_selectedTriggerOptionRaw, normalized.RawValue, System.StringComparison.Ordinal))
                return;
            _selectedTriggerOptionRaw = normalized.RawValue;
            if (_persistTriggerOption)
                PeldeNor.Globe.ModifierTriggerOptionStore.SelectedOption = normalized;
            OnPropertyChanged();
            // Both shortcut texts are derived from the selected option and must refresh with it.
            OnPropertyChanged(nameof(RecordingTriggerText));
            OnPropertyChanged(nameof(QuickEchoShortcutText));
        }
    }

    public string RecordingTriggerText => SelectedTriggerOption.ShortDisplayName;

    /// <summary>
    /// For example, a ShortDisplayName of "Ctrl" yields "Ctrl + Alt".
    /// </summary>
    public string QuickEchoShortcutText => SelectedTriggerOption.ShortDisplayName + " + Alt";

    private PeldeNor.Globe.ModifierTriggerOption SelectedTriggerOption =>
        PeldeNor.Globe.ModifierTriggerOption.FromRawValue(SelectedTriggerOptionRaw);

    private string _micSelectionStatusText = "";
    public string MicSelectionStatusText
    {
        get => _micSelectionStatusText;
        private set
        {
            if (string.Equals(_micSelectionStatusText, value, System.StringComparison.Ordinal))
                return;
            _micSelectionStatusText = value;
            OnPropertyChanged();
        }
    }

    private System.Collections.Generic.IReadOnlyList<RecordingInputDeviceOption> _availableMicDevices = System.Array.Empty<RecordingInputDeviceOption>();
    public System.Collections.Generic.IReadOnlyList<RecordingInputDeviceOption> AvailableMicDevices
    {
        get => _availableMicDevices;
        private set
        {
            // There is no equality check: every assignment, including each refresh, raises both
            // notifications.
            _availableMicDevices = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedMicDisplayName));
        }
    }

    private string _selectedMicDeviceId;
    public string SelectedMicDeviceId
    {
        get => _selectedMicDeviceId;
        set
        {
            // Null becomes empty and whitespace is trimmed, so " abc " is stored as "abc". A user
            // choice also clears any earlier fallback message.
            var normalized = (value ?? string.Empty).Trim();
            SetSelectedMicDeviceId(normalized, persist: true);
            MicSelectionStatusText = "";
        }
    }

    /// <summary>Display name for the currently selected mic. Falls back to the
    /// system-default entry when not resolvable.</summary>
    public string SelectedMicDisplayName
    {
        get
        {
            // Matching here ignores case. The fallback chain is the empty-id row that
            // RefreshMicList puts first, then the localized system-default text.
            var match = AvailableMicDevices.FirstOrDefault(d =>
                string.Equals(d.Id, SelectedMicDeviceId, System.StringComparison.OrdinalIgnoreCase));
            return match?.DisplayName
                ?? AvailableMicDevices.FirstOrDefault(d => d.Id.Length == 0)?.DisplayName
                ?? PeldeNor.Localization.AppL10n.Tr("settings.rec.systemDefault");
        }
    }

    public void RefreshMicList()
    {
        var items = new System.Collections.Generic.List<RecordingInputDeviceOption>();
        // Row 0 is always the empty-id system-default entry. It is flagged as default only when no
        // specific device is selected.
        items.Add(new RecordingInputDeviceOption("", PeldeNor.Localization.AppL10n.Tr("settings.rec.systemDefault"), SelectedMicDeviceId.Length == 0));

        string currentSelection = SelectedMicDeviceId;
        // An empty selection needs no device, so it counts as available from the start.
        bool currentSelectionStillAvailable = currentSelection.Length == 0;

        try
        {
            foreach (var device in _micEnumerator())
            {
                // A device the enumerator reports as default gets a localized tag appended, such
                // as "USB Mic (tag)".
                var label = device.IsDefault ? $"{device.Name} ({PeldeNor.Localization.AppL10n.Tr("settings.rec.defaultTag")})" : device.Name;
                items.Add(new RecordingInputDeviceOption(device.Id, label, device.IsDefault));
                if (string.Equals(device.Id, currentSelection, System.StringComparison.OrdinalIgnoreCase))
                    currentSelectionStillAvailable = true;
            }
        }
        catch
        {
            // Any exception adds a placeholder row and keeps the rows added before the failure.
            // The selection then stays unconfirmed, so a specific device falls back below.
            items.Add(new RecordingInputDeviceOption("__unavailable", "未检测到可用麦克风", false));
        }

        // Auto-fallback: if the persisted device is no longer present, fall back
        // to system default and let the user know, so the selection shown is not stale.
        if (!currentSelectionStillAvailable)
        {
            // The reset is persisted. Row 0 is then copied with a fallback label and marked as
            // default, so the list reflects the change.
            SetSelectedMicDeviceId("", persist: true);
            items[0] = items[0] with { DisplayName = "系统默认 (已回退)", IsDefault = true };
            MicSelectionStatusText = "已选择的麦克风暂不可用，已回到系统默认。";
        }
        else if (currentSelection.Length == 0)
        {
            // The status is cleared only when nothing specific is selected. A still-present device
            // leaves the existing text alone.
            MicSelectionStatusText = "";
        }

        // Assigned last so bindings receive the finished list, including the rewritten row 0.
        AvailableMicDevices = items;
    }

    /// <summary>
    /// This is the single path for changing the mic id. Pass persist false for values that came
    /// from the shared selection, so they are not written back to it.
    /// </summary>
    private void SetSelectedMicDeviceId(string normalized, bool persist)
    {
        if (string.Equals(_selectedMicDeviceId, normalized, System.StringComparison.Ordinal))
            return;
        _selectedMicDeviceId = normalized;
        if (persist && _persistMicSelection)
        {
            AudioInputDeviceSelection.SelectedDeviceId = normalized;
        }
        OnPropertyChanged(nameof(SelectedMicDeviceId));
        OnPropertyChanged(nameof(SelectedMicDisplayName));
    }

    private void OnRecordingLifecycleEvent(RecordingLifecycleEvent ev)
    {
        // Computed before the filter. Only started and stopped events pass, and any other
        // lifecycle event is ignored.
        bool recording = ev is RecordingStartedEvent;
        if (ev is not RecordingStartedEvent && ev is not RecordingStoppedEvent)
            return;
        // WPF state changes must marshal to the Dispatcher. When called off-UI we use
        // BeginInvoke.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF Application, or when already on the UI thread, the property is set
        // synchronously.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new System.Action(() => IsRecording = recording));
        }
        else
        {
            IsRecording = recording;
        }
    }

    private void HandleExternalMicSelectionChanged(string selectedDeviceId)
    {
        // External changes refresh the device list; the status line is set only when
        // a specific device was selected and the selection fell back to system default.
        //
        // Marshal to the WPF dispatcher when the event arrives from a non-UI thread,
        // since PropertyChanged must be raised on the UI thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new System.Action(() => ApplyExternalMicSelection(selectedDeviceId)));
            // The return prevents the change from also being applied on the calling thread.
            return;
        }
        ApplyExternalMicSelection(selectedDeviceId);
    }

    private void ApplyExternalMicSelection(string selectedDeviceId)
    {
        // Captured before the update: whether this VM held a specific device.
        bool wasOwnSelection = SelectedMicDeviceId.Length > 0;
        SetSelectedMicDeviceId(selectedDeviceId, persist: false);
        // The refresh may itself fall back if the new id is not among the enumerated devices.
        RefreshMicList();
        // For example, if the VM held "abc" and the external change sets "", the user is told the
        // mic fell back to system default.
        if (wasOwnSelection && selectedDeviceId.Length == 0)
        {
            MicSelectionStatusText = "已选择的麦克风暂不可用，已回到系统默认。";
        }
    }

    private static bool LoadOmni35Enabled()
    {
        try
        {
            using var store = IsolatedStorageFile.GetUserStoreForAssembly();
            // A missing file means the toggle has never been saved, so it reads as off.
            if (!store.FileExists(Omni35FileName)) return false;
            using var stream = new IsolatedStorageFileStream(Omni35FileName, FileMode.Open, store);
            using var reader = new StreamReader(stream);
            // The content must parse as a bool, case-insensitively. Anything else, or any
            // exception, reads as false.
            return bool.TryParse(reader.ReadToEnd(), out var v) && v;
        }
        catch { return false; }
    }

    private static void SaveOmni35Enabled(bool enabled)
    {
        try
        {
            using var store = IsolatedStorageFile.GetUserStoreForAssembly();
            // FileMode.Create truncates the file. Writing the bool produces "True" or "False",
            // which the loader parses back. Failures are swallowed, so the value then lasts only
            // for this run.
            using var stream = new IsolatedStorageFileStream(Omni35FileName, FileMode.Create, store);
            using var writer = new StreamWriter(stream);
            writer.Write(enabled);
        }
        catch { }
    }

    /// <summary>
    /// CallerMemberName supplies the calling setter's property name. Derived properties are raised
    /// by passing nameof explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
