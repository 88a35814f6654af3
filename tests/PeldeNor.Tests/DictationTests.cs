using System.Collections.Concurrent;
using PeldeNor.AppLifecycle;
using PeldeNor.Audio;
using PeldeNor.Dictation;
using PeldeNor.Globe;
using PeldeNor.TextInsert;
using Xunit;

namespace PeldeNor.Tests;

/// <summary>A microphone of the test: each start feeds three 100 ms chunks of 16 kHz mono PCM.</summary>
internal sealed class FeedingBackend : IAudioCaptureBackend
{
    public event Action<AudioPcmChunk>? OnChunk;
    public int Starts, Stops;

    public Task StartAsync()
    {
        Starts++;
        for (var i = 0; i < 3; i++) OnChunk?.Invoke(new AudioPcmChunk(i * 100, new byte[3200], 1600));
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        Stops++;
        return Task.CompletedTask;
    }
}

/// <summary>An insert port of the test: records what would be typed and reports it on the bus as the adapter does.</summary>
internal sealed class RecordingPort(RecordingLifecycleBus bus) : IRetryBubbleEffectPort
{
    public List<string> Calls { get; } = new();

    /// <summary>While set, an insert fails as SendInput and the clipboard paste both failing do.</summary>
    public bool Fails { get; set; }

    public Task<InsertOutcome> InsertAsync(string text, string logicalTurnId, string attemptTurnId, string traceId)
    {
        if (Fails) return Task.FromException<InsertOutcome>(new InvalidOperationException("paste failed"));
        Calls.Add($"insert {text} {logicalTurnId}/{attemptTurnId}");
        bus.Emit(new TextInsertedEvent(new TextInsertedPayload(logicalTurnId, attemptTurnId, text.Length, "test", 0, traceId)));
        return Task.FromResult(InsertOutcome.Inserted(text.Length));
    }

    public void CancelTurn(string turnId, string rootTurnId, string reason, long atMs) => Calls.Add($"cancel {rootTurnId} {reason}");

    public void StopProducer(string logicalTurnId, string reason) => Calls.Add($"stop {logicalTurnId} {reason}");
}

public class DictationTests
{
    [Fact]
    public async Task RecordingStartsAndStopsThroughTheController()
    {
        var bus = new RecordingLifecycleBus();
        // The local fallback ends the turn from another thread after the stop: collect safely and
        // read the list once that last event is in.
        var events = new ConcurrentQueue<RecordingLifecycleEvent>();
        var turnEnded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var _ = bus.Subscribe(e =>
        {
            events.Enqueue(e);
            if (e is TextInsertedEvent or ScreenInsertReadyEvent) turnEnded.TrySetResult();
        });
        var mic = new FeedingBackend();
        using var controller = new LocalRecordingController(new AudioCaptureEngine(mic), bus, new LocalAsrFallback(), () => "token", null, null, "device");

        await controller.ToggleRecordingAsync();
        Assert.Equal(LocalRecordingController.RecordingState.Recording, controller.State);
        await controller.ToggleRecordingAsync();
        Assert.Equal(LocalRecordingController.RecordingState.Idle, controller.State);

        await turnEnded.Task.WaitAsync(TimeSpan.FromSeconds(30));
        var seen = events.ToArray();

        Assert.Equal((1, 1), (mic.Starts, mic.Stops));
        var started = Assert.Single(seen.OfType<RecordingStartedEvent>()).Payload;
        var stopped = Assert.Single(seen.OfType<RecordingStoppedEvent>()).Payload;
        Assert.Equal(started.RootTurnId, stopped.RootTurnId);
        Assert.Equal(started.Generation, stopped.Generation);
        Assert.IsType<VoiceClickEvent>(seen[0]);
    }

    [Fact]
    public async Task ScreenInsertReadyIsTypedIntoTheFocusedApp()
    {
        var bus = new RecordingLifecycleBus();
        var port = new RecordingPort(bus);
        var inserted = new List<TextInsertedPayload>();
        using var _ = bus.Subscribe(e => { if (e is TextInsertedEvent t) inserted.Add(t.Payload); });
        using (LormeTroAppDelegate.SubscribeScreenInsert(bus, port))
        {
            bus.Emit(new ScreenInsertReadyEvent(new ScreenInsertReadyPayload("root1", "turn1", "你好世界", 0, "trace")));
            await Task.Delay(50);
        }
        bus.Emit(new ScreenInsertReadyEvent(new ScreenInsertReadyPayload("root2", "turn2", "不再插入", 0, "trace")));

        Assert.Equal(new[] { "insert 你好世界 root1/turn1" }, port.Calls);
        Assert.Equal(("root1", 4), (Assert.Single(inserted).LogicalTurnId, inserted[0].TextLen));
    }

    /// <summary>
    /// RecordingMaxDurationCoordinator raises its countdown through the WPF dispatcher and cannot
    /// load here; the countdown it feeds is shown through this model.
    /// </summary>
    [Fact]
    public void CountdownTurnsUrgentInItsLastSeconds()
    {
        var calm = RecordingCountdownPresentationModel.FromSeconds(10);
        Assert.False(calm.IsUrgent);
        Assert.Equal(RecordingCountdownPresentationModel.NormalNumberColor, calm.NumberColorHex);
        var urgent = RecordingCountdownPresentationModel.FromSeconds(3);
        Assert.True(urgent.IsUrgent);
        Assert.Equal(RecordingCountdownPresentationModel.UrgentStrokeColor, urgent.StrokeColorHex);
        Assert.Equal("0", RecordingCountdownPresentationModel.FromSeconds(-2).NumberText);
    }

    [Fact]
    public void FailedInsertIsHeldInTheBubbleToInsertGiveUpOrFallBack()
    {
        var bus = new RecordingLifecycleBus();
        var port = new RecordingPort(bus);
        var vm = new PendingSubmitBubbleVM(port, bus);
        vm.Start();
        using var screenInsert = LormeTroAppDelegate.SubscribeScreenInsert(bus, port);
        var fallbacks = new List<string>();
        using var fallback = RetryBubbleLocalFallback.Register(root => { fallbacks.Add(root); return Task.FromResult(true); });
        void FailedInsert(string root, string text)
        {
            port.Fails = true;
            bus.Emit(new ScreenInsertReadyEvent(new ScreenInsertReadyPayload(root, "A" + root, text, 0, "t")));
            port.Fails = false;
        }

        FailedInsert("L1", "留着的话");
        Assert.True(vm.Visible);
        Assert.Equal("留着的话", vm.HeldText);
        Assert.True(vm.IsSuppressActive);
        vm.TapAuthorizeInsert();
        Assert.False(vm.Visible);
        Assert.Equal("insert 留着的话 L1/AL1", Assert.Single(port.Calls));

        FailedInsert("L2", "不要了");
        vm.TapCancel();
        Assert.False(vm.Visible);
        Assert.Equal(new[] { "stop L2 user_cancel", "cancel L2 user_cancel" }, port.Calls.Skip(1));

        // Audio without text goes to the local fallback, as does every held turn in offline mode.
        bus.Emit(new PendingSubmitReturnedEvent(new PendingSubmitReturnedPayload("A3", "L3", 1, "network", 1, 0, "", "t")));
        Assert.Null(vm.HeldText);
        vm.TapAuthorizeInsert();
        vm.ToggleOfflineMode(true);
        FailedInsert("L4", "离线");
        Assert.Equal(new[] { "L3", "L4" }, fallbacks);
        Assert.False(vm.Visible);

        // Another turn's insert does not close the bubble; its own does.
        vm.ToggleOfflineMode(false);
        FailedInsert("L5", "x");
        bus.Emit(new TextInsertedEvent(new TextInsertedPayload("other", "", 1, "", 0, "")));
        Assert.True(vm.Visible);
        bus.Emit(new TextInsertedEvent(new TextInsertedPayload("L5", "AL5", 1, "", 0, "")));
        Assert.False(vm.Visible);
    }

    [Fact]
    public void InputDevicePickPrefersUsbThenWiredThenBluetooth()
    {
        var pick = AudioDeviceTransport.PickByTransportPriority(new[]
        {
            new AudioDeviceTransport.CaptureCandidate("bt", "耳机", AudioDeviceTransport.PriorityOf("BTHENUM Headset"), true),
            new AudioDeviceTransport.CaptureCandidate("in", "Microphone Array", AudioDeviceTransport.PriorityOf("HDAUDIO Mic"), false),
            new AudioDeviceTransport.CaptureCandidate("usb", "Desk Mic", AudioDeviceTransport.PriorityOf("USB Audio"), false),
        });
        Assert.Equal("usb", pick!.Id);
        Assert.Null(AudioDeviceTransport.PickByTransportPriority(Array.Empty<AudioDeviceTransport.CaptureCandidate>()));
    }

    [Fact]
    public void DictationTextFilterKeepsTheMarkedText()
    {
        Assert.Equal("正文", DictationTextFilter.ApplyFilter("前言【首】正文【尾】后记"));
        Assert.Equal("你好", DictationTextFilter.ApplyFilter("  你好。 "));
        Assert.Equal("好。", DictationTextFilter.ApplyFilter("好。。"));
        Assert.Equal("", DictationTextFilter.ApplyFilter("   "));
    }

    [Fact]
    public void PlaceholderVad2ConfigLoadsAndTargetFormatIsSixteenKilohertzMono()
    {
        var cfg = Vad2Config.LoadEmbedded();
        Assert.Equal("v5_baseline", cfg.Name);
        Assert.True(cfg.Chain.lookahead > 0);
        Assert.Throws<InvalidOperationException>(() => Vad2Config.LoadFromJson("{\"name\":\"x\",\"chain_cfg\":{}}"));
        Assert.True(AudioSampleBufferConverter.MatchesTarget(new NAudio.Wave.WaveFormat(16000, 16, 1)));
        Assert.False(AudioSampleBufferConverter.MatchesTarget(new NAudio.Wave.WaveFormat(48000, 16, 2)));
    }

    [Fact]
    public void HookTogglesOnALoneTriggerTapAndGivesQuickEchoOnAltSpace()
    {
        using var hook = new GlobeHotkeyHook();
        var trigger = ModifierTriggerOptionStore.SelectedOption.VirtualKeys.First();
        const int keyC = 0x43, altLeft = 0xA4, space = 0x20;

        Assert.Equal(GlobeHotkeyAction.HotkeyDown, hook.Handle(trigger, true));
        Assert.Equal(GlobeHotkeyAction.HotkeyToggle, hook.Handle(trigger, false));

        // A shortcut with the trigger (Ctrl+C), or the trigger under another held key, is no tap.
        hook.Handle(trigger, true);
        hook.Handle(keyC, true);
        hook.Handle(keyC, false);
        Assert.Equal(GlobeHotkeyAction.None, hook.Handle(trigger, false));
        hook.Handle(keyC, true);
        Assert.Equal(GlobeHotkeyAction.None, hook.Handle(trigger, true));
        Assert.Equal(GlobeHotkeyAction.None, hook.Handle(trigger, false));
        hook.Handle(keyC, false);

        hook.Handle(altLeft, true);
        Assert.Equal(GlobeHotkeyAction.QuickEcho, hook.Handle(space, true));
        hook.Handle(space, false);
        Assert.Equal(GlobeHotkeyAction.None, hook.Handle(altLeft, false));
    }

    [Fact]
    public void TriggerOptionFromStoredValue()
    {
        Assert.Same(ModifierTriggerOption.ControlLeft, ModifierTriggerOption.FromRawValue(" control_left "));
        Assert.Same(ModifierTriggerOption.Default, ModifierTriggerOption.FromRawValue("alt_left"));
        Assert.Same(ModifierTriggerOption.Default, ModifierTriggerOption.FromRawValue(null));
    }
}
