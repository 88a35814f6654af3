/*
 * Runs one local dictation session at a time and recovers text locally when the remote engine
 * fails. Start and stop are triggered by hotkey or toggle; while State is Recording, each
 * microphone chunk goes both to the Vad2E2EEngine and to the LocalAsrFallback buffer, and stop
 * flushes the engine and emits RecordingStopped on the lifecycle bus. Three paths send the
 * buffered PCM to local recognition: an engine held-text failure, an engine that is not started at
 * stop, and a tap on a failure bubble's local-fallback action. Bus abort events and
 * bubble-producer stops suppress a logical turn, and cancel the engine only when that turn is the
 * engine's current one. Quick Echo handles carry a generation counter, so a stale handle cannot
 * end a newer capture.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PeldeNor.Audio;
using PeldeNor.QuickEcho;
using PeldeNor.Util;

namespace PeldeNor.Dictation;

/// <summary>
/// 自包含录音控制器：<see cref="AudioCaptureEngine"/> → 本地 VAD/E2E (<see cref="Vad2E2EEngine"/>)
/// → <see cref="RecordingLifecycleBus"/> 生命周期事件 → 本地 ASR 回退
/// （<see cref="LocalAsrFallback"/>）。
/// </summary>
public sealed class LocalRecordingController : IDisposable, IAsyncDisposable
{
    /// <summary>录音状态。</summary>
    public enum RecordingState
    {
        /// <summary>
        /// There are only two states: a toggle starts from Idle and stops from Recording, and audio
        /// chunks are forwarded only while Recording.
        /// </summary>
        Idle = 0,
        Recording = 1,
    }

    /// <summary>当前状态。线程安全：方法内读取。</summary>
    public RecordingState State { get; private set; } = RecordingState.Idle;

    /// <summary>
    /// Guards the start and stop transitions of State together with the root turn id, trace id,
    /// start time and generation, so two concurrent starts cannot both pass the already-recording
    /// check.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Constructed and started at the end of the constructor; the handlers registered before that
    /// read this field only when they are invoked.
    /// </summary>
    private readonly Vad2E2EEngine _engine;
    private readonly LocalAsrFallback _localAsr;
    private readonly AudioCaptureEngine _audio;
    private readonly RecordingLifecycleBus _bus;

    private readonly Func<string?> _authTokenProvider;
    private readonly Func<Task<string?>>? _ensureFreshAuthTokenAsync;
    private readonly Func<Task<string?>>? _forceRefreshAuthTokenAsync;
    private readonly string _deviceId;
    private readonly string _backendBaseUrl;

    /// <summary>
    /// Set on each accepted start and cleared only when a start fails; stopping leaves it holding
    /// the last root, which the Quick Echo cancel path compares against.
    /// </summary>
    private string? _rootTurnId;
    private string? _traceId;
    private long _recordingStartedAtMs;
    /// <summary>
    /// Incremented once per accepted start and reported as Generation in both the started and
    /// stopped events.
    /// </summary>
    private int _recordingGeneration;
    private bool _disposed;

    // 订阅句柄（释放时 unsubscribe）
    private IDisposable? _busSubscription;
    /// <summary>
    /// Kept in a field so that the exact delegate instance subscribed here can be removed from
    /// OnChunk during disposal.
    /// </summary>
    private readonly Action<AudioPcmChunk> _audioChunkHandler;
    /// <summary>取消/`user_give_up` 时立即停本地录音链路；释放时反注册句柄。</summary>
    private IDisposable? _producerStopRegistration;
    /// <summary>注册为失败气泡的本地 ASR 回退执行器（reason="user_tap_local_fallback"）。</summary>
    private IDisposable? _localFallbackRegistration;

    /// <summary>
    /// Quick Echo 捕获代次：每次 BeginQuickEchoCaptureAsync 递增，CancelQuickEchoCapture / EndQuickEchoCapture 按此代次校验句柄，
    /// 避免 stale handle 误取消新 capture。
    /// </summary>
    private int _qeCaptureGen;

    /// <param name="audio">麦克风采集引擎。</param>
    /// <param name="bus">生命周期总线。</param>
    /// <param name="localAsr">本地 ASR 回退。</param>
    /// <param name="authTokenProvider">提供 API auth token。</param>
    /// <param name="deviceId">设备 id 头。</param>
    /// <param name="backendBaseUrl">E2E 直连 API 基址。</param>
    /// <param name="ensureFreshAuthTokenAsync">开录时确保 access token 未过期；缺省回退到只读 provider。</param>
    /// <param name="forceRefreshAuthTokenAsync">强制刷新 access token；缺省回退到 ensureFreshAuthTokenAsync。</param>
    public LocalRecordingController(
        AudioCaptureEngine audio,
        RecordingLifecycleBus bus,
        LocalAsrFallback localAsr,
        Func<string?> authTokenProvider,
        Func<Task<string?>>? ensureFreshAuthTokenAsync,
        Func<Task<string?>>? forceRefreshAuthTokenAsync,
        string deviceId,
        string backendBaseUrl = "https://api.voice-service.example")
    {
        _audio = audio;
        _bus = bus;
        _localAsr = localAsr;
        _authTokenProvider = authTokenProvider;
        _ensureFreshAuthTokenAsync = ensureFreshAuthTokenAsync;
        _forceRefreshAuthTokenAsync = forceRefreshAuthTokenAsync;
        _deviceId = deviceId;
        _backendBaseUrl = backendBaseUrl;

        // 麦克风音频 → E2E 引擎（仅录音期间喂入）
        _audioChunkHandler = OnAudioChunk;
        // Subscribed once for the controller's lifetime; OnAudioChunk itself drops chunks that
        // arrive while not recording.
        _audio.OnChunk += _audioChunkHandler;

        // 注册 bubble_producer.stop：
        // 取消按钮/窗口关闭时立即抹掉（suppress logical）+ 取消 VAD（当前 turn 才 cancel）。
        _producerStopRegistration = RetryBubbleProducerStop.Register((logical, reason) =>
        {
            // The turn is suppressed in every case, but the engine is cancelled only when the
            // stopped turn is the one it is currently working on, so stopping an old bubble leaves
            // a newer recording alone.
            _engine.SuppressLogicalTurn(logical);
            if (string.Equals(_engine.CurrentLogicalTurnId, logical, StringComparison.Ordinal))
            {
                _engine.Cancel(Vad2CancelReason.UserGiveUp);
            }
            Logger.Info($"local_recording_producer_stopped logical={logical} reason={reason}");
        });

        // 注册失败气泡的本地 ASR 回退执行器：
        // 把本地缓冲的音频重新 RecognizeAsync 一遍 → 有文字发 ready / 空文字发 0 字 inserted / 失败不发事件。
        _localFallbackRegistration = RetryBubbleLocalFallback.Register(
            root => RunLocalAsrAndEmitAsync(root, root, "user_tap_local_fallback"));

        // 订阅中止事件并停止本地录音
        _busSubscription = _bus.Subscribe(ev =>
        {
            // Only abort events matter here; every other lifecycle event passes through untouched.
            if (ev is not AbortEvent abort)
            {
                return;
            }
            var root = abort.Payload.RootTurnId;
            // Without a root there is no turn to suppress or compare, so the abort is ignored.
            if (string.IsNullOrEmpty(root))
            {
                return;
            }
            try
            {
                _engine.SuppressLogicalTurn(root);
                if (string.Equals(_engine.CurrentLogicalTurnId, root, StringComparison.Ordinal))
                {
                    var reasonStr = abort.Payload.Reason ?? "";
                    // A reason containing "user" or "cancel", matched case-insensitively, maps to
                    // UserGiveUp. Any other reason, including a null reason, maps to InternalTimeout, the
                    // only reason the native side knows that no user gave.
                    var cancelReason = reasonStr.Contains("user", StringComparison.OrdinalIgnoreCase)
                        || reasonStr.Contains("cancel", StringComparison.OrdinalIgnoreCase)
                        ? Vad2CancelReason.UserGiveUp
                        : Vad2CancelReason.InternalTimeout;
                    // For example, reasons "user_give_up" and "Cancelled" both give UserGiveUp,
                    // while "timeout" gives InternalTimeout.
                    _engine.Cancel(cancelReason);
                }
                Logger.Info($"local_recording_abort_stop_producer root={root} reason={abort.Payload.Reason}");
            }
            catch (Exception ex)
            {
                // Failures from the engine calls are logged and kept inside this handler rather
                // than thrown back to whoever emitted the abort.
                Logger.Warn($"local_recording_abort_stop_producer_failed root={root} err={ex.Message}");
            }
        });

        // 失败经 onTextHeldFailed 回调转给 LocalAsrFallback。
        _engine = new Vad2E2EEngine(
            _bus,
            OnEngineTextHeldFailed,
            ForceRefreshNativeAuthTokenAsync,
            SynchronizationContext.Current);

        // 启动即建引擎并预热。
        _engine.Start(_authTokenProvider() ?? "", _deviceId, _backendBaseUrl,
            PromptBundleStore.Shared.StandardPrompt()?.StandardPromptText ?? "", 1);
    }

    // —— 公开接口（fire-and-forget 同步包装 + 异步版）—————

    /// <summary>fire-and-forget：开始录音。</summary>
    public void StartRecording(string? traceId = null)
    {
        // Returns at once; StartRecordingAsync runs on the thread pool, and any exception,
        // including ObjectDisposedException, is only logged.
        RunObservedAsync(() => StartRecordingAsync(traceId), "start_recording_error");
    }

    /// <summary>开始录音（异步真源）。</summary>
    public async Task StartRecordingAsync(string? traceId = null)
    {
        ThrowIfDisposed();

        string rootTurnId;
        long nowMs;
        int gen;
        // The check and the state change happen under one lock, so the second of two racing starts
        // sees Recording and returns.
        lock (_sync)
        {
            // A duplicate start is logged and returns normally instead of throwing.
            if (State == RecordingState.Recording)
            {
                Logger.Warn("local_recording_start_ignored reason=already_recording");
                return;
            }
            // Produces ids such as win_1700000000000_ followed by 32 hex digits: UTC milliseconds,
            // then a dashless GUID.
            _rootTurnId = CreateRootTurnId();
            _traceId = traceId;
            _recordingStartedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _recordingGeneration++;
            State = RecordingState.Recording;
            // The values are copied into locals so that the engine, audio and bus calls below can
            // run outside the lock.
            rootTurnId = _rootTurnId;
            nowMs = _recordingStartedAtMs;
            gen = _recordingGeneration;
        }

        // 开录先把引擎 start 起来，再后台刷新 token 并同步给引擎。
        _engine.Start(_authTokenProvider() ?? "", _deviceId, _backendBaseUrl,
            PromptBundleStore.Shared.StandardPrompt()?.StandardPromptText ?? "", 1);
        // Not awaited: recording starts with whatever token the provider already has, and a
        // fresher token is pushed into the engine whenever it arrives.
        _ = EnsureFreshNativeAuthTokenAndApplyAsync();
        // Resets the fallback buffer with the new root before the microphone starts; the local
        // fallback later snapshots only a buffer whose owner matches the root it asks for.
        _localAsr.Reset(rootTurnId);

        try
        {
            // If the microphone fails to start, the catch below rolls the state back before any
            // started event is emitted.
            await _audio.StartAsync().ConfigureAwait(false);

            // VoiceClick is emitted before RecordingStarted, and both use the root as TurnId;
            // Source is always "globe_hotkey", even when Quick Echo starts the recording.
            _bus.Emit(new VoiceClickEvent(new VoiceClickPayload(
                RootTurnId: rootTurnId, TurnId: rootTurnId,
                AtMs: nowMs, TraceId: traceId)));
            _bus.Emit(new RecordingStartedEvent(new RecordingStartedPayload(
                RootTurnId: rootTurnId, TurnId: rootTurnId,
                Generation: gen, AtMs: nowMs,
                Source: "globe_hotkey", TraceId: traceId)));

            Logger.Info($"local_recording_started root_turn={rootTurnId}");
        }
        catch
        {
            // Returns to Idle and clears the turn fields; the generation keeps its increment and
            // the engine stays started.
            lock (_sync)
            {
                State = RecordingState.Idle;
                _rootTurnId = null;
                _traceId = null;
            }
            // Rethrown so the awaiting caller sees the failure: the fire-and-forget wrapper logs
            // it, and BeginQuickEchoCaptureAsync turns it into a null handle.
            throw;
        }
    }

    /// <summary>fire-and-forget：停止录音。</summary>
    public void StopRecording()
    {
        // A plain stop is recorded with the reason "hotkey_up".
        StopRecording("hotkey_up");
    }

    public void StopRecording(string reason)
    {
        RunObservedAsync(() => StopRecordingAsync(reason), "stop_recording_error");
    }

    public async Task StopRecordingAsync(string reason)
    {
        ThrowIfDisposed();

        string rootTurnId;
        string? traceId;
        long startedAtMs;
        lock (_sync)
        {
            // A stop while idle is logged and ignored, so repeated key-up events are harmless.
            if (State != RecordingState.Recording || _rootTurnId is null)
            {
                Logger.Warn($"local_recording_stop_ignored reason={reason} state={State}");
                return;
            }
            rootTurnId = _rootTurnId;
            traceId = _traceId;
            startedAtMs = _recordingStartedAtMs;
            // The state flips to Idle before the microphone stops, so OnAudioChunk drops any chunk
            // delivered during StopAsync. The root is intentionally not cleared here.
            State = RecordingState.Idle;
        }

        await _audio.StopAsync().ConfigureAwait(false);
        // The flush comes after the audio has fully stopped, so no fed chunk arrives after it for
        // this root.
        _engine.Flush(rootTurnId);

        // 引擎未启动时走本地 ASR 回退，与超时/保留失败同一条 HandleTextHeldFailedAsync 路径。
        if (!_engine.IsStarted)
        {
            Logger.Warn($"local_recording_engine_unavailable root_turn={rootTurnId} → local_asr_fallback");
            // Not awaited; the stopped event below is emitted without waiting for local
            // recognition.
            _ = HandleTextHeldFailedAsync("engine_unavailable", rootTurnId, rootTurnId);
        }

        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Clamped at zero in case the clock moved backwards. For example, a start at 1000 and now
        // 4500 give 3500 ms.
        var elapsedMs = (int)Math.Max(0, nowMs - startedAtMs);

        _bus.Emit(new RecordingStoppedEvent(new RecordingStoppedPayload(
            RootTurnId: rootTurnId, TurnId: rootTurnId,
            Generation: _recordingGeneration, AtMs: nowMs,
            ElapsedMs: elapsedMs, Reason: reason, TraceId: traceId)));

        Logger.Info($"local_recording_stopped root_turn={rootTurnId} elapsed_ms={elapsedMs} reason={reason}");
    }

    /// <summary>fire-and-forget：切换录音。</summary>
    public void ToggleRecording(string? traceId = null)
    {
        // Toggles with no cancellation token.
        RunObservedAsync(() => ToggleRecordingAsync(traceId, default), "toggle_recording_error");
    }

    /// <summary>异步切换录音（兼容旧构造/测试调用）。</summary>
    public Task ToggleRecordingAsync(CancellationToken cancellationToken)
    {
        return ToggleRecordingAsync(null, cancellationToken);
    }

    public async Task ToggleRecordingAsync(string? traceId = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // The token is checked only once, on entry; it is not passed on to start or stop.
        cancellationToken.ThrowIfCancellationRequested();

        RecordingState state;
        // Only the snapshot is taken under the lock; Start and Stop each re-check the state under
        // their own lock, so a race at worst logs an ignored start or stop.
        lock (_sync)
        {
            state = State;
        }
        switch (state)
        {
            case RecordingState.Idle:
                await StartRecordingAsync(traceId).ConfigureAwait(false);
                break;
            case RecordingState.Recording:
                // A toggle stop carries the reason "globe_key_toggle", unlike a plain stop's
                // "hotkey_up".
                await StopRecordingAsync("globe_key_toggle").ConfigureAwait(false);
                break;
        }
    }

    // —— 内部 ———————————————————————————————————————

    private void OnAudioChunk(AudioPcmChunk chunk)
    {
        // The lock is held only for the state check; feeding the chunk happens outside it.
        lock (_sync)
        {
            if (State != RecordingState.Recording)
            {
                return;
            }
        }

        try
        {
            // Engine and buffer feeds use separate try blocks, so an engine failure still leaves
            // the PCM in the local buffer for a later fallback.
            _engine.FeedAudio(chunk.Pcm16Bytes);
        }
        catch (Exception ex)
        {
            Logger.Error($"local_recording_feed_failed err={ex.Message}");
        }

        try
        {
            _localAsr.FeedPcm(chunk.Pcm16Bytes);
        }
        catch (Exception ex)
        {
            Logger.Error($"local_recording_asr_buffer_failed err={ex.Message}");
        }
    }

    /// <summary>引擎端失败后走本地 ASR 回退。</summary>
    private void OnEngineTextHeldFailed(string reason, string logicalTurn, string attemptTurn)
    {
        // Fire-and-forget, because the engine invokes this as a synchronous callback.
        _ = HandleTextHeldFailedAsync(reason, logicalTurn, attemptTurn);
    }

    private async Task<string?> RefreshNativeAuthTokenAsync()
    {
        // Lookup order: the async ensure-fresh delegate if there is one, then the plain provider
        // whenever that delegate is absent or returns null.
        if (_ensureFreshAuthTokenAsync is null)
        {
            return _authTokenProvider();
        }

        var token = await _ensureFreshAuthTokenAsync().ConfigureAwait(false);
        return token ?? _authTokenProvider();
    }

    private async Task EnsureFreshNativeAuthTokenAndApplyAsync()
    {
        try
        {
            var token = await RefreshNativeAuthTokenAsync().ConfigureAwait(false);
            // A null or empty token is not pushed, so the engine keeps the token it was started
            // with.
            if (!string.IsNullOrEmpty(token))
            {
                _engine.SetAuthToken(token);
            }
        }
        catch (Exception ex)
        {
            // A failed prefetch is only logged; recording goes on with the earlier token.
            Logger.Warn($"local_recording_auth_prefetch_failed err={ex.Message}");
        }
    }

    /// <summary>
    /// Force refresh falls back to the ensure-fresh chain when no force delegate is given, and to
    /// the plain provider when the force delegate returns null.
    /// </summary>
    private async Task<string> ForceRefreshNativeAuthTokenAsync()
    {
        if (_forceRefreshAuthTokenAsync is null)
        {
            return await RefreshNativeAuthTokenAsync().ConfigureAwait(false);
        }

        var tok = await _forceRefreshAuthTokenAsync().ConfigureAwait(false);
        return tok ?? _authTokenProvider();
    }

    /// <summary>Quick Echo 胶囊录音：借麦克风 → 引擎转写 → 文本交回调。
    /// 返回句柄 <c>"{root}::{gen}"</c> 供 <see cref="CancelQuickEchoCapture"/> 用，无法受理返回 null。</summary>
    public async Task</* handle */string?> BeginQuickEchoCaptureAsync(Action<string> onFinalTranscript)
    {
        // Returns null after disposal instead of throwing, matching the documented "cannot accept"
        // result.
        if (_disposed) return null;

        // 未在录音态才开；正在录音时复用当前 root。
        if (State != RecordingState.Recording)
        {
            // When a recording is already running, its root is reused rather than a new one
            // started.
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the engine's
                // BeginQuickEcho call below runs there.
                await StartRecordingAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Logger.Warn($"quick_echo_capture_start_failed err={ex.Message}");
                return null;
            }
        }

        string root;
        lock (_sync) root = _rootTurnId ?? "";
        // Null is also returned if the recording has already stopped since it was started above.
        if (string.IsNullOrEmpty(root) || State != RecordingState.Recording) return null;

        // The root is captured per capture, so a later final transcript is still reported against
        // the root it began on.
        string boundRoot = root;
        _engine.BeginQuickEcho(boundRoot, text =>
        {
            // Inserted is emitted with a placeholder app name and an empty attempt id before the
            // caller's callback receives the text.
            _bus.Emit(new TextInsertedEvent(new TextInsertedPayload(
                LogicalTurnId: boundRoot, AttemptTurnId: "", TextLen: text.Length,
                AppName: "<quick_echo_route>",
                AtMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), TraceId: null!)));
            onFinalTranscript(text);
        });
        // The generation is incremented for every capture, even one that reuses a root, so two
        // handles on the same root still differ, e.g. "win_..::2" and "win_..::3".
        return $"{boundRoot}::{Interlocked.Increment(ref _qeCaptureGen)}";
    }

    /// <summary>测试 hook：与生产 OnFinal 分支同源。</summary>
    internal bool TestRouteQuickEchoFinal(string root, string text) =>
        _engine.TryRouteQuickEchoFinal(root, text);

    private bool TryParseQeHandle(string? handle, out string root, out int gen)
    {
        root = ""; gen = -1;
        // The last separator is used, so "a::b::7" parses to root "a::b" and generation 7.
        int idx = (handle ?? "").LastIndexOf("::", StringComparison.Ordinal);
        // Rejects a null handle, a handle with no separator, and one with an empty root such as
        // "::5".
        if (idx <= 0) return false;
        root = handle![..idx];
        // A non-numeric generation after the separator makes the parse fail even though root has
        // already been set.
        return int.TryParse(handle[(idx + 2)..], out gen);
    }

    /// <summary>用户已点选 → 停止录音。</summary>
    public void StopQuickEchoForSlot() => StopRecording("quick_echo_slot_selected");

    /// <summary>放弃本次 Quick Echo（用户点取消 / 打开原始菜单）。句柄代次过期时只处理旧 root；
    /// 否则结束 quick echo、停止录音并抹除逻辑 turn（SuppressLogicalTurn）。</summary>
    public void CancelQuickEchoCapture(string? captureHandle)
    {
        if (!TryParseQeHandle(captureHandle, out var root, out var gen)) return;
        string? curRoot;
        // The current root may belong to a session that has already stopped, because stopping does
        // not clear it.
        lock (_sync) curRoot = _rootTurnId;

        // 代次校验：句柄来自已被覆盖的旧 capture。
        // 只有 gen 等于当前代次时才操作 curRoot；否则只按旧 root 处理可能迟到的 final，
        // 避免 stale handle 误杀新 capture。
        if (gen != Volatile.Read(ref _qeCaptureGen))
        {
            // The stale handle's root is still the current root, so a newer capture owns it now;
            // nothing is touched.
            if (string.Equals(curRoot, root, StringComparison.Ordinal))
            {
                Logger.Info($"quick_echo_cancel_stale_gen_reowned root={root} gen={gen}");
                return;
            }
            Logger.Info($"quick_echo_cancel_stale_gen_orphan suppress root={root} gen={gen}");
            // The stale root is no longer current, so only that root is suppressed in case its
            // late final is still in flight.
            _engine.SuppressLogicalTurn(root);
            return;
        }

        // Quick Echo is ended for the handle's root before deciding whether the recording itself
        // should stop.
        _engine.EndQuickEcho(root);
        // 取消目标 root 已不是当前 capture（旧 root 的迟到 final 可能仍 in-flight）：
        // 不动当前 capture，只抹除目标 root。
        if (!string.Equals(curRoot, root, StringComparison.Ordinal))
        {
            _engine.SuppressLogicalTurn(root);
            Logger.Info($"quick_echo_cancel_root_moved handle_root={root} current={curRoot}");
            return;
        }
        // 仍处在 capture → 立即结束录音。
        if (State == RecordingState.Recording)
        {
            // Fire-and-forget, so the suppression and cancel below run before the stop finishes.
            StopRecording("quick_echo_cancel");
        }
        // Suppression always follows, and the engine is cancelled only if this root is still its
        // current turn.
        _engine.SuppressLogicalTurn(root);
        if (string.Equals(_engine.CurrentLogicalTurnId, root, StringComparison.Ordinal))
        {
            _engine.Cancel(Vad2CancelReason.UserGiveUp);
        }
    }

    /// <summary>把一次 quick echo capture 标记为结束。</summary>
    public void EndQuickEchoCapture(string? captureHandle)
    {
        if (!TryParseQeHandle(captureHandle, out var root, out var gen)) return;
        // A handle from an older generation leaves the engine alone; only the newest handle can
        // end Quick Echo.
        if (gen != Volatile.Read(ref _qeCaptureGen)) return;  // 被覆盖的幽灵不动引擎
        // Ending Quick Echo does not stop the recording or suppress the turn; the slot-selection
        // stop does that separately.
        _engine.EndQuickEcho(root);
    }

    /// <summary>引擎端失败 → 本地 ASR 回退（见 <see cref="RunLocalAsrAndEmitAsync"/>）。</summary>
    private async Task HandleTextHeldFailedAsync(string reason, string logicalTurn, string attemptTurn)
    {
        // Falls back to the attempt id when the logical turn is empty, so the buffer owner check
        // still has a root.
        var root = string.IsNullOrEmpty(logicalTurn) ? attemptTurn : logicalTurn;
        await RunLocalAsrAndEmitAsync(root, attemptTurn, reason).ConfigureAwait(false);
    }

    /// <summary>
    /// 本地 ASR 识别 + 发事件的统一执行器。被两处调用：
    /// 1) 自动失败回退（HandleTextHeldFailedAsync，reason 为引擎失败原因）；
    /// 2) <c>bubble.local_fallback</c> 执行器（reason="user_tap_local_fallback"）。
    /// <para>
    /// 识别异常时不清 <c>rootTurnId</c>、不发 event。
    /// 返回 true 表示已产出文字并交付。
    /// </para>
    /// </summary>
    private async Task<bool> RunLocalAsrAndEmitAsync(string root, string attemptTurn, string reason)
    {
        // 本地缓冲已被另一 root 持有 → 放弃本次回退，不 emit、不碰对方 owner/buffer。
        if (!_localAsr.TrySnapshotIfOwner(root, out var pcm))
        {
            // Another root owns the buffer, so nothing is recognized or emitted and false is
            // returned.
            Logger.Warn($"local_recording_asr_fallback_abandoned root={root} buffer_owner={_localAsr.OwnerRoot} reason={reason}");
            return false;
        }
        try
        {
            // Recognition runs on the snapshot taken above, not on the live buffer.
            var text = await _localAsr.RecognizeAsync(pcm).ConfigureAwait(false);

            // Quick Echo 活跃胶囊会话内：本地 ASR 产出的文字（空串=NO_SPEECH）交回调。
            if (_engine.TryRouteQuickEchoFinal(root, text))
            {
                // An active Quick Echo session for this root takes the text, even an empty one,
                // and the root is suppressed in the engine.
                _engine.SuppressLogicalTurn(root);
                Logger.Info($"local_recording_asr_fallback_quick_echo_routed root={root} text_len={text.Length}");
                return true;
            }

            // Only non-empty text becomes a ready event, and the root is suppressed in the engine
            // first.
            if (!string.IsNullOrEmpty(text))
            {
                _engine.SuppressLogicalTurn(root);
                _bus.Emit(new ScreenInsertReadyEvent(new ScreenInsertReadyPayload(
                    LogicalTurnId: root, AttemptTurnId: attemptTurn,
                    Text: text,
                    AtMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    TraceId: null!)));
                Logger.Info($"local_recording_asr_fallback_ready root_turn={root} text_len={text.Length} reason={reason}");
                return true;
            }
            // 空文字：不发 ready（会触发粘贴），改发 0 字的 text_inserted 收尾本轮。
            _bus.Emit(new TextInsertedEvent(new TextInsertedPayload(
                LogicalTurnId: root, AttemptTurnId: attemptTurn,
                TextLen: 0, AppName: "<local_asr_empty>",
                AtMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                TraceId: null!)));
            // The empty case closes the turn with a zero-length inserted event, yet returns false
            // because no text was delivered.
            Logger.Info($"local_recording_asr_fallback_empty root_turn={root} reason={reason}");
            return false;
        }
        catch (Exception ex)
        {
            // 不清 rootTurnId、不发任何生命周期事件。
            Logger.Error($"local_recording_asr_fallback_failed root_turn={root} err={ex.Message}");
            // No event is emitted on failure, so the turn stays open and the bubble's fallback can
            // be tapped again.
            return false;
        }
    }

    /// <summary>
    /// The millisecond prefix orders ids by time, and the GUID keeps two ids from the same
    /// millisecond distinct.
    /// </summary>
    private static string CreateRootTurnId() =>
        $"win_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}";

    private static void RunObservedAsync(Func<Task> action, string logPrefix)
    {
        // Runs the action on the thread pool, so the calling hotkey or UI thread never waits on
        // it.
        _ = Task.Run(async () =>
        {
            try
            {
                await action().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The full exception, with its stack trace, is logged under the caller's prefix.
                Logger.Error($"{logPrefix} {ex}");
            }
        });
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            // The public async entry points call this; BeginQuickEchoCaptureAsync checks the flag
            // itself and returns null instead.
            throw new ObjectDisposedException(nameof(LocalRecordingController));
        }
    }

    public void Dispose()
    {
        // The sync path runs the async core on the thread pool and blocks until it completes.
        Task.Run(DisposeAsyncCore).GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncCore().ConfigureAwait(false);
        // Finalization is suppressed only on the async path.
        GC.SuppressFinalize(this);
    }

    private async Task DisposeAsyncCore()
    {
        // A second dispose returns at once, so calling both Dispose and DisposeAsync is harmless.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Handlers are unhooked first, so no chunk, abort or bubble callback reaches the engine
        // while it is being torn down.
        _audio.OnChunk -= _audioChunkHandler;
        _busSubscription?.Dispose();
        _busSubscription = null;
        _producerStopRegistration?.Dispose();
        _producerStopRegistration = null;
        _localFallbackRegistration?.Dispose();
        _localFallbackRegistration = null;

        lock (_sync)
        {
            // Forced to Idle without emitting a stopped event.
            State = RecordingState.Idle;
        }

        try
        {
            // A failing microphone stop is only logged, so the engine and the local ASR are still
            // disposed.
            await _audio.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Error($"local_recording_dispose_stop_audio_failed err={ex.Message}");
        }

        // The engine and then the local ASR are disposed last, after the audio has stopped feeding
        // them.
        _engine.Dispose();
        _localAsr.Dispose();
    }
}
