/*
 * Caps recording length by listening on the lifecycle bus. A start event records the active turn
 * identity and launches a background task that waits until the warning point, counts down once per
 * tick through RecordingCountdownSeconds, and then calls the force-stop callback. Stop, abort and
 * text-inserted events end the countdown only when they match the active turn, so late events from
 * an earlier recording are ignored. Shared state is guarded by _sync. Start must be called before
 * any events are seen, and Stop or Dispose unsubscribes and cancels.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PeldeNor.Util;

namespace PeldeNor.Dictation;

public sealed class RecordingMaxDurationCoordinator : INotifyPropertyChanged, IDisposable
{
    public static readonly int MaxRecordingSeconds = 60;
    public static readonly int CountdownWarnSeconds = 10;

    /// <summary>
    /// Null while no countdown is shown; otherwise the seconds left, from the warning length down
    /// to 1.
    /// </summary>
    public int? RecordingCountdownSeconds
    {
        get { lock (_sync) return _recordingCountdownSeconds; }
    }

    private readonly object _sync = new();
    private readonly RecordingLifecycleBus _bus;
    private readonly Func<string, Task> _forceStopCallback;
    private readonly int _maxRecordingSeconds;
    private readonly int _countdownWarnSeconds;
    /// <summary>
    /// This interval also scales the initial wait through ScaleSeconds, so a shorter interval
    /// compresses the whole timeline, not just the ticks.
    /// </summary>
    private readonly TimeSpan _tickInterval;
    private IDisposable? _subscription;
    private CancellationTokenSource? _countdownCts;
    private string? _activeRootTurnId;
    private string? _activeTurnId;
    private int? _activeGeneration;
    private int? _recordingCountdownSeconds;

    public RecordingMaxDurationCoordinator(
        RecordingLifecycleBus? bus = null,
        Func<string, Task>? forceStopCallback = null,
        int? maxRecordingSeconds = null,
        int? countdownWarnSeconds = null,
        TimeSpan? tickInterval = null)
    {
        _bus = bus ?? RecordingLifecycleBus.Shared;
        // With no callback, reaching the cap only clears the countdown.
        _forceStopCallback = forceStopCallback ?? (_ => Task.CompletedTask);
        _maxRecordingSeconds = maxRecordingSeconds ?? MaxRecordingSeconds;
        _countdownWarnSeconds = countdownWarnSeconds ?? CountdownWarnSeconds;
        _tickInterval = tickInterval ?? TimeSpan.FromSeconds(1);
    }

    public void Start()
    {
        // Calling Start again while subscribed does not add a second handler.
        if (_subscription != null) return;
        _subscription = _bus.Subscribe(Handle);
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
        CancelCountdown("stop_called");
    }

    /// <summary>
    /// Event types not listed here are ignored.
    /// </summary>
    private void Handle(RecordingLifecycleEvent ev)
    {
        switch (ev)
        {
            case RecordingStartedEvent started:
                StartCountdown(started.Payload);
                break;
            case RecordingStoppedEvent stopped:
                CancelCountdownIfCurrent(
                    "recording_stopped",
                    stopped.Payload.RootTurnId,
                    stopped.Payload.TurnId,
                    stopped.Payload.Generation);
                break;
            case AbortEvent abort:
                // Abort and text-inserted payloads carry no generation, so the generation check is
                // skipped for them.
                CancelCountdownIfCurrent("abort", abort.Payload.RootTurnId, abort.Payload.TurnId, null);
                break;
            case TextInsertedEvent inserted:
                CancelCountdownIfCurrent("text_inserted", inserted.Payload.LogicalTurnId, inserted.Payload.AttemptTurnId, null);
                break;
            default:
                return;
        }
    }

    private void StartCountdown(RecordingStartedPayload payload)
    {
        // Every start gets a new token source. The previous one is cancelled after the swap, so a
        // new start always supersedes the running countdown, whatever its turn.
        var cts = new CancellationTokenSource();
        CancellationTokenSource? prev;
        lock (_sync)
        {
            prev = _countdownCts;
            _countdownCts = cts;
            _activeRootTurnId = NormalizeTurnId(payload.RootTurnId, payload.TurnId);
            _activeTurnId = payload.TurnId;
            _activeGeneration = payload.Generation;
        }
        prev?.Cancel();
        prev?.Dispose();
        SetRecordingCountdownSeconds(null);

        // Example: a 60 s cap with a 10 s warning waits 50 s, shows 10 through 1 over ten ticks,
        // then force-stops. If the warning exceeds the cap, the wait clamps to 0 and the countdown
        // lasts the full warning length.
        var warnAtSec = Math.Max(0, _maxRecordingSeconds - _countdownWarnSeconds);
        Logger.Info($"recording_max_duration_arm root={_activeRootTurnId} generation={_activeGeneration} warn_at={warnAtSec}s cap={_maxRecordingSeconds}s");

        // Passing the token means a task cancelled before it is scheduled never runs.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(ScaleSeconds(warnAtSec), cts.Token).ConfigureAwait(false);
                for (var remaining = _countdownWarnSeconds; remaining >= 1; remaining--)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    // A terminal event or a newer start may have replaced the active turn between
                    // ticks, so identity is rechecked as well as cancellation.
                    if (!IsActive(payload.RootTurnId, payload.TurnId, payload.Generation))
                        return;
                    SetRecordingCountdownSeconds(remaining);
                    await Task.Delay(_tickInterval, cts.Token).ConfigureAwait(false);
                }
                cts.Token.ThrowIfCancellationRequested();
                if (!IsActive(payload.RootTurnId, payload.TurnId, payload.Generation))
                    return;
                Logger.Warn($"recording_max_duration_cap_reached root={_activeRootTurnId} generation={_activeGeneration} force_stop_at={_maxRecordingSeconds}s");
                // The countdown is cleared before the callback, and the active identity stays set
                // until a matching terminal event or Stop clears it.
                SetRecordingCountdownSeconds(null);
                await _forceStopCallback($"max_duration_cap_{_maxRecordingSeconds}s").ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Other failures are logged and swallowed because the discarded task would not
                // surface them.
                Logger.Error("recording_max_duration_task_crashed err=" + ex.Message);
            }
        }, cts.Token);
    }

    private void CancelCountdownIfCurrent(string reason, string? rootTurnId, string? turnId, int? generation)
    {
        CancellationTokenSource? cts;
        var terminalRootTurnId = NormalizeTurnId(rootTurnId, turnId);
        lock (_sync)
        {
            // A terminal event for a turn other than the active one leaves the running countdown
            // untouched.
            if (!IsActiveLocked(terminalRootTurnId, turnId, generation))
            {
                Logger.Info($"recording_max_duration_ignore_stale_terminal reason={reason} root={terminalRootTurnId} active_root={_activeRootTurnId ?? "-"}");
                return;
            }
            if (_countdownCts != null || _recordingCountdownSeconds != null)
            {
                Logger.Info($"recording_max_duration_cancel reason={reason}");
            }
            cts = _countdownCts;
            _countdownCts = null;
            _activeRootTurnId = null;
            _activeTurnId = null;
            _activeGeneration = null;
        }
        // Cancelling outside the lock keeps cancellation callbacks from running while _sync is
        // held.
        cts?.Cancel();
        cts?.Dispose();
        SetRecordingCountdownSeconds(null);
    }

    /// <summary>
    /// Unlike CancelCountdownIfCurrent, this clears state regardless of which turn is active.
    /// </summary>
    private void CancelCountdown(string reason)
    {
        CancellationTokenSource? cts;
        lock (_sync)
        {
            if (_countdownCts != null || _recordingCountdownSeconds != null)
            {
                Logger.Info($"recording_max_duration_cancel reason={reason}");
            }
            cts = _countdownCts;
            _countdownCts = null;
            _activeRootTurnId = null;
            _activeTurnId = null;
            _activeGeneration = null;
        }
        cts?.Cancel();
        cts?.Dispose();
        SetRecordingCountdownSeconds(null);
    }

    /// <summary>
    /// Example: 50 seconds at the default 1 s interval gives 50 s; at a 100 ms interval it gives 5
    /// s.
    /// </summary>
    private TimeSpan ScaleSeconds(int seconds) => TimeSpan.FromTicks(_tickInterval.Ticks * seconds);

    private bool IsActive(string? rootTurnId, string? turnId, int generation)
    {
        lock (_sync)
        {
            return IsActiveLocked(NormalizeTurnId(rootTurnId, turnId), turnId, generation);
        }
    }

    /// <summary>
    /// Caller must hold _sync. Generations are compared only when both sides have one. A non-empty
    /// root must equal the active root. With an empty root, a non-empty turn id must equal the
    /// active turn id, so two empty ids never match.
    /// </summary>
    private bool IsActiveLocked(string rootTurnId, string? turnId, int? generation)
    {
        if (_activeRootTurnId == null) return false;
        if (generation != null
            && _activeGeneration != null
            && generation.Value != _activeGeneration.Value)
        {
            return false;
        }
        if (rootTurnId.Length > 0)
        {
            return string.Equals(rootTurnId, _activeRootTurnId, StringComparison.Ordinal);
        }
        return (turnId ?? string.Empty).Length > 0
               && string.Equals(turnId, _activeTurnId, StringComparison.Ordinal);
    }

    private void SetRecordingCountdownSeconds(int? value)
    {
        // PropertyChanged は UI バインドされる。Task.Run スレッドから直接 raise すると WPF の
        // DisableProcessing 失敗や UI 反映抜けを起こすため、存在する Dispatcher に寄せる。
        var dispatcher = Application.Current?.Dispatcher;
        // Dispatcher.Invoke is synchronous, so the background task waits until the UI thread has
        // applied the value. With no Application, the value is set on the calling thread.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => SetRecordingCountdownSeconds(value), DispatcherPriority.Normal);
            return;
        }

        var changed = false;
        lock (_sync)
        {
            // PropertyChanged fires only when the value actually changes, so repeated nulls raise
            // nothing.
            if (_recordingCountdownSeconds != value)
            {
                _recordingCountdownSeconds = value;
                changed = true;
            }
        }
        if (changed)
            Raise(nameof(RecordingCountdownSeconds));
    }

    public void Dispose() => Stop();

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// A whitespace-only root counts as missing; for example, ("  ", "t1") yields "t1", and two
    /// nulls yield an empty string.
    /// </summary>
    private static string NormalizeTurnId(string? rootTurnId, string? fallbackTurnId)
    {
        var root = (rootTurnId ?? string.Empty).Trim();
        return root.Length > 0 ? root : (fallbackTurnId ?? string.Empty).Trim();
    }
}
