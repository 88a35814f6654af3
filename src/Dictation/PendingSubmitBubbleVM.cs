using System.ComponentModel;
using PeldeNor.Util;

namespace PeldeNor.Dictation;

/// <summary>
/// State of the pending-submit bubble: a dictated turn whose text is held (TextHeldEvent) or
/// whose audio came back for a retry (PendingSubmitReturnedEvent). The user inserts it, gives it
/// up, or has it recognised locally; an insert or abort of that turn on the bus closes it.
/// </summary>
public sealed class PendingSubmitBubbleVM : INotifyPropertyChanged
{
    /// <summary>How long after the bubble appears the recording hotkey is ignored.</summary>
    public static readonly TimeSpan SuppressWindow = TimeSpan.FromSeconds(6);

    public static PendingSubmitBubbleVM Shared { get; } =
        new(new LiveRetryBubbleEffectPort(RecordingLifecycleBus.Shared), RecordingLifecycleBus.Shared);

    private readonly IRetryBubbleEffectPort _port;
    private readonly RecordingLifecycleBus _bus;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _lock = new();
    private IDisposable? _subscription;
    private string _logicalTurnId = "";
    private string _attemptTurnId = "";
    private string _traceId = "";
    private DateTimeOffset _shownAt;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal PendingSubmitBubbleVM(IRetryBubbleEffectPort port, RecordingLifecycleBus bus, Func<DateTimeOffset>? clock = null)
    {
        _port = port;
        _bus = bus;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public bool Visible { get; private set; }

    /// <summary>The held text; null when only the audio is pending.</summary>
    public string? HeldText { get; private set; }

    public bool IsOfflineMode { get; private set; }

    public bool IsSuppressActive => Visible && _clock() - _shownAt < SuppressWindow;

    /// <summary>Follows the recording bus; calling it again does nothing.</summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_subscription != null) return;
            _subscription = _bus.Subscribe(OnLifecycleEvent);
        }
        Logger.Info("pending_submit_bubble_started");
    }

    public void Stop()
    {
        lock (_lock)
        {
            _subscription?.Dispose();
            _subscription = null;
        }
        Close("stop");
    }

    public async void TapAuthorizeInsert()
    {
        var (text, logical, attempt, trace) = Current();
        if (!Visible) return;
        if (text is null)
        {
            TapUseLocalFallback();
            return;
        }
        Close("user_insert");
        try
        {
            await _port.InsertAsync(text, logical, attempt, trace).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Error("pending_submit_bubble_insert_failed err=" + ex.Message);
        }
    }

    public void TapCancel()
    {
        var (_, logical, attempt, _) = Current();
        if (!Visible) return;
        Close("user_cancel");
        _port.StopProducer(logical, "user_cancel");
        _port.CancelTurn(attempt, logical, "user_cancel", _clock().ToUnixTimeMilliseconds());
    }

    public async void TapUseLocalFallback()
    {
        var (_, logical, _, _) = Current();
        if (!Visible) return;
        Close("user_local_fallback");
        var ok = await RetryBubbleLocalFallback.InvokeAsync(logical).ConfigureAwait(false);
        Logger.Info($"pending_submit_bubble_local_fallback logical={logical} ok={ok}");
    }

    /// <summary>With offline mode on, a held turn goes straight to the local fallback.</summary>
    public void ToggleOfflineMode(bool on)
    {
        if (IsOfflineMode == on) return;
        IsOfflineMode = on;
        Raise(nameof(IsOfflineMode));
        if (on && Visible) TapUseLocalFallback();
    }

    private void OnLifecycleEvent(RecordingLifecycleEvent ev)
    {
        switch (ev)
        {
            case TextHeldEvent held:
                Hold(held.Payload.Text, held.Payload.LogicalTurnId, held.Payload.AttemptTurnId, held.Payload.TraceId);
                break;
            case PendingSubmitReturnedEvent returned:
                Hold(null, returned.Payload.RootTurnId, returned.Payload.TurnId, returned.Payload.TraceId);
                break;
            case TextInsertedEvent inserted when IsCurrent(inserted.Payload.LogicalTurnId):
                Close("text_inserted");
                break;
            case AbortEvent abort when IsCurrent(abort.Payload.RootTurnId):
                Close("abort");
                break;
        }
    }

    private void Hold(string? text, string logical, string attempt, string trace)
    {
        lock (_lock)
        {
            _logicalTurnId = logical ?? "";
            _attemptTurnId = attempt ?? "";
            _traceId = trace ?? "";
            _shownAt = _clock();
            HeldText = text;
            Visible = true;
        }
        Logger.Info($"pending_submit_bubble_shown logical={logical} has_text={text != null}");
        Raise(nameof(HeldText));
        Raise(nameof(Visible));
        if (IsOfflineMode) TapUseLocalFallback();
    }

    private bool IsCurrent(string logical)
    {
        lock (_lock) return Visible && string.Equals(_logicalTurnId, logical, StringComparison.Ordinal);
    }

    private (string? Text, string Logical, string Attempt, string Trace) Current()
    {
        lock (_lock) return (HeldText, _logicalTurnId, _attemptTurnId, _traceId);
    }

    private void Close(string reason)
    {
        lock (_lock)
        {
            if (!Visible) return;
            Visible = false;
            HeldText = null;
        }
        Logger.Info($"pending_submit_bubble_closed reason={reason}");
        Raise(nameof(HeldText));
        Raise(nameof(Visible));
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
