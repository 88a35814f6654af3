/*
 * Tracks the pet's animation state by subscribing to a recording lifecycle bus and mapping each
 * event to a state, raising PropertyChanged whenever the state actually changes. Start subscribes
 * Handle once, and Stop or Dispose removes the subscription and cancels any pending celebration
 * timer. MarkPreparing and CancelPreparing only toggle between Idle and Preparing. A text-inserted
 * event shows Celebrating and starts a background delay that later sets Idle, unless that timer
 * has been cancelled or replaced in the meantime.
 */
using System.Threading;
using System.Windows;
using PeldeNor.Dictation;
using PeldeNor.Util;

namespace PeldeNor.Pet
{
    /// <summary>
    /// Derives the pet state from RecordingLifecycleBus events.
    /// Auto-returns from Celebrating → Idle after 3s.
    /// </summary>
    public sealed class PetStateController : System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        private PetState _state = PetState.Idle;
        public PetState State
        {
            get => _state;
            private set
            {
                // Notifying only on a real change means repeated events with the same state don't
                // re-trigger bindings.
                if (_state != value)
                {
                    _state = value;
                    Raise(nameof(State));
                }
            }
        }

        /// <summary>
        /// Built with RecordingLifecycleBus.Shared, but it receives no events until Start is
        /// called.
        /// </summary>
        public static PetStateController Shared { get; } = new PetStateController();

        private readonly RecordingLifecycleBus _bus;
        private IDisposable? _subscription;
        /// <summary>
        /// The delayed task compares this reference with its own token source to learn whether it
        /// is still the latest timer.
        /// </summary>
        private CancellationTokenSource? _celebratingTimer;
        private const int CelebratingDurationMs = 3000;

        public PetStateController() : this(RecordingLifecycleBus.Shared)
        {
        }

        public PetStateController(RecordingLifecycleBus bus)
        {
            _bus = bus;
        }

        public void Start()
        {
            // A second Start keeps the existing subscription instead of subscribing Handle twice.
            if (_subscription != null) return;
            _subscription = _bus.Subscribe(Handle);
        }

        public void Stop()
        {
            _subscription?.Dispose();
            _subscription = null;
            // Cancelling here keeps a pending celebration from setting Idle after the controller
            // has stopped.
            CancelAndDisposeCelebratingTimer();
        }

        public void MarkPreparing()
        {
            // Only Idle can become Preparing; during Recording or Thinking this call does nothing.
            if (_state == PetState.Idle) State = PetState.Preparing;
        }

        public void CancelPreparing()
        {
            if (_state == PetState.Preparing) State = PetState.Idle;
        }

        private void Handle(RecordingLifecycleEvent ev)
        {
            switch (ev)
            {
                case RecordingStartedEvent _:
                    CancelCelebrating();
                    State = PetState.Recording;
                    break;
                // A stop event only moves Recording to Thinking, and in any other state it matches
                // no case and changes nothing. A pending-submit return moves to Thinking from any
                // state.
                case RecordingStoppedEvent _ when _state == PetState.Recording:
                case PendingSubmitReturnedEvent _:
                    State = PetState.Thinking;
                    break;
                case TextInsertedEvent _:
                    // Cancelling first leaves at most one timer, so a second insertion restarts
                    // the full 3 s window.
                    CancelCelebrating();
                    State = PetState.Celebrating;
                    StartCelebratingTimer();
                    break;
                case AbortEvent _:
                    CancelCelebrating();
                    State = PetState.Idle;
                    break;
                case TextHeldEvent _:
                    // hold-for-confirm: state stays unchanged
                    break;
            }
        }

        private void StartCelebratingTimer()
        {
            CancelAndDisposeCelebratingTimer();
            var cts = new CancellationTokenSource();
            _celebratingTimer = cts;
            _ = Task.Run(async () =>
            {
                try
                {
                    // ConfigureAwait(false) resumes on a pool thread, so the state write is sent
                    // back through the WPF dispatcher when an application exists.
                    await Task.Delay(CelebratingDurationMs, cts.Token).ConfigureAwait(false);
                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher != null)
                    {
                        await dispatcher.InvokeAsync(() =>
                        {
                            // Suppose inserts arrive at 0 s and 2 s. The first token source is
                            // replaced, so only the second task sets Idle, at 5 s. The check also
                            // covers a cancel that lands after the delay ends but before this
                            // callback runs.
                            if (_celebratingTimer == cts) State = PetState.Idle;
                        });
                    }
                    else if (_celebratingTimer == cts)
                    {
                        State = PetState.Idle;
                    }
                }
                catch (OperationCanceledException)
                {
                    // expected on state override
                }
                catch (Exception ex)
                {
                    Logger.Error($"pet_celebrating_timer_error err={ex.Message}");
                }
            });
        }

        private void CancelCelebrating()
        {
            CancelAndDisposeCelebratingTimer();
        }

        private void CancelAndDisposeCelebratingTimer()
        {
            // Cancel must come before Dispose so the awaiting delay sees cancellation and exits
            // through OperationCanceledException.
            _celebratingTimer?.Cancel();
            _celebratingTimer?.Dispose();
            _celebratingTimer = null;
        }

        public void Dispose()
        {
            Stop();
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
