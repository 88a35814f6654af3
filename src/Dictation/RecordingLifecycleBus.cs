/*
 * Defines the payload records for recording lifecycle events and a process-wide publish/subscribe
 * bus for them. Handlers are merged into one multicast delegate under a lock. Emit copies that
 * delegate under the lock and invokes it outside, so handlers run on the emitting thread and can
 * subscribe or unsubscribe without deadlocking. Subscribe returns a token whose disposal removes
 * the handler.
 */
using System;

namespace PeldeNor.Dictation;

/// <summary>v0.33.147：録音ライフサイクル共通 payload（macOS は type ごとに共通フィールド有り。Windows も payload 正規化を揃える）。</summary>
public readonly record struct VoiceClickPayload(
    string TurnId,
    string RootTurnId,
    long AtMs,
    string TraceId);

public readonly record struct AbortPayload(
    string TurnId,
    string RootTurnId,
    string Reason,
    long AtMs,
    string TraceId);

public readonly record struct ScreenInsertReadyPayload(
    string LogicalTurnId,
    string AttemptTurnId,
    string Text,
    long AtMs,
    string TraceId);

public readonly record struct TextHeldPayload(
    string LogicalTurnId,
    string AttemptTurnId,
    string Text,
    long HeldAtMs,
    string FocusBundleId,
    int? FocusPid,
    string TraceId);

/// <summary>
/// v0.33.147: 録音ライフサイクル相関の pub/sub バス（macOS OverlayContainerView の NotificationCenter 契約と近似）。
/// </summary>
public sealed class RecordingLifecycleBus
{
    public static RecordingLifecycleBus Shared { get; } = new();

    private readonly object _lock = new();
    /// <summary>
    /// Null when there are no subscribers, which makes Emit a no-op.
    /// </summary>
    private Action<RecordingLifecycleEvent>? _handlers;

    public void Emit(RecordingLifecycleEvent ev)
    {
        Action<RecordingLifecycleEvent>? snapshot;
        lock (_lock)
        {
            // Delegates are immutable, so later += or -= cannot change this copy; a handler
            // removed after this point still receives this event.
            snapshot = _handlers;
        }
        // Handlers run in subscription order; an exception from one reaches the caller of Emit and
        // skips the handlers after it.
        snapshot?.Invoke(ev);
    }

    public IDisposable Subscribe(Action<RecordingLifecycleEvent> handler)
    {
        lock (_lock)
        {
            // Subscribing the same delegate twice adds it twice, and each token removes one
            // occurrence.
            _handlers += handler;
        }
        return new Subscription(this, handler);
    }

    private sealed class Subscription : IDisposable
    {
        private readonly RecordingLifecycleBus _bus;
        private Action<RecordingLifecycleEvent>? _handler;

        public Subscription(RecordingLifecycleBus bus, Action<RecordingLifecycleEvent> handler)
        {
            _bus = bus;
            _handler = handler;
        }

        public void Dispose()
        {
            var h = _handler;
            // Clearing _handler after removal makes a second Dispose a no-op.
            if (h == null) return;
            lock (_bus._lock)
            {
                _bus._handlers -= h;
            }
            _handler = null;
        }
    }
}
