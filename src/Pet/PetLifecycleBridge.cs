/*
 * Connects the pet window to the app's shared stores. Start creates the window on the UI thread
 * and pushes the current pet state and pet rectangle to the listening-dots and countdown managers,
 * then subscribes to state, visibility, placement and account changes. Each later change is
 * marshalled to the UI thread and turned into a window call such as SetState, Show, Hide,
 * ReselectPet or SetPlacementMode. Dots are shown only while ShowsPet holds. Dispose undoes the
 * subscriptions and closes the window but leaves the injected managers running.
 */
using System.ComponentModel;
using System;
using System.Windows;
using System.Windows.Threading;
using PeldeNor.Util;
using PeldeNor.Dictation;

namespace PeldeNor.Pet;

public sealed class PetLifecycleBridge : IDisposable
{
    private readonly PetStateController _stateController;
    private readonly PetListeningDotsManager _listeningDotsManager;
    private readonly PetRecordingCountdownManager? _recordingCountdownManager;
    private readonly PetVisibilityStore _visibilityStore;
    private readonly PetPlacementStore _placementStore;
    /// <summary>
    /// Resolved when the bridge is constructed, not in Start, so the account store exists before
    /// any handler reads ShowsPet.
    /// </summary>
    private readonly Account.AccountStateStore _account = AppLifecycle.AppServices.EnsureAccountState();
    /// <summary>
    /// Null before Start and after Dispose, so every handler checks it before touching the window.
    /// </summary>
    private PetWindow? _petWindow;
    /// <summary>
    /// Guards against a second Start creating a second window and subscribing twice, and tells
    /// Dispose whether there are subscriptions to remove.
    /// </summary>
    private bool _started;

    public PetLifecycleBridge(
        PetStateController stateController,
        PetListeningDotsManager listeningDotsManager,
        PetRecordingCountdownManager? recordingCountdownManager = null,
        PetVisibilityStore? visibilityStore = null)
    {
        _stateController = stateController ?? throw new ArgumentNullException(nameof(stateController));
        _listeningDotsManager = listeningDotsManager ?? throw new ArgumentNullException(nameof(listeningDotsManager));
        _recordingCountdownManager = recordingCountdownManager;
        _visibilityStore = visibilityStore ?? PetVisibilityStore.Shared;
        // The placement store has no constructor parameter and is always the shared instance.
        _placementStore = PetPlacementStore.Shared;
    }

    public void Start()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Same marshalling pattern as the other Apply methods. Off the UI thread the call
        // re-enters itself synchronously through Invoke and returns. With no current Application
        // it runs inline on the caller's thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(Start);
            return;
        }

        if (_started)
        {
            return;
        }

        _started = true;
        _petWindow = new PetWindow();
        // The owner must be set before the countdown window exists, because the countdown manager
        // applies the owner only when it first creates its window.
        _recordingCountdownManager?.SetOwner(_petWindow);
        _petWindow.LocationChanged += OnPetWindowPlacementChanged;
        _petWindow.SizeChanged += OnPetWindowSizeChanged;
        // Runs before Show so the window already has the right state and the managers already have
        // its rectangle on the first frame.
        ApplyState(_stateController.State);
        if (ShowsPet)
        {
            _petWindow.Show();
        }
        _petWindow.SetPlacementMode(_placementStore.IsPlacementMode);

        // Subscribing after the initial sync means the values above are read directly. A change
        // raised between construction and this point is not replayed.
        _stateController.PropertyChanged += OnStateControllerPropertyChanged;
        _visibilityStore.PropertyChanged += OnVisibilityChanged;
        _placementStore.PropertyChanged += OnPlacementChanged;
        _account.PropertyChanged += OnAccountChanged;
    }

    /// <summary>The pet shows only when the user wants it and the sign-in gate allows it.</summary>
    private bool ShowsPet => _visibilityStore.IsPetVisible && _account.LoginFirstGate().AllowsPetWindow;

    private void OnAccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to the sign-in phase can flip the gate inside ShowsPet, so other account
        // properties are ignored.
        if (e.PropertyName == nameof(Account.AccountStateStore.LoginFirstPhase))
        {
            ApplyVisibility(ShowsPet);
        }
    }

    private void OnPlacementChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PetPlacementStore.IsPlacementMode))
        {
            // The store value is read again instead of taken from the event, so the window always
            // gets the store's current value.
            ApplyPlacement(_placementStore.IsPlacementMode);
        }
    }

    private void ApplyPlacement(bool enabled)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyPlacement(enabled));
            return;
        }

        _petWindow?.SetPlacementMode(enabled);
    }

    private void OnVisibilityChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PetVisibilityStore.IsPetVisible))
        {
            ApplyVisibility(ShowsPet);
            return;
        }

        // A loadout change reselects the pet by its engine id even while the window is hidden. For
        // example, choosing the dog loadout calls ReselectPet("shiba").
        if (e.PropertyName == nameof(PetVisibilityStore.SelectedLoadout))
        {
            ApplyLoadout(_visibilityStore.SelectedLoadout);
        }
    }

    private void ApplyLoadout(PetLoadoutOption loadout)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyLoadout(loadout));
            return;
        }

        _petWindow?.ReselectPet(loadout.EnginePetId);
    }

    private void ApplyVisibility(bool visible)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyVisibility(visible));
            return;
        }

        if (_petWindow is null)
        {
            return;
        }

        if (visible)
        {
            _petWindow.Show();
        }
        else
        {
            // Placement is reset before hiding. That raises IsPlacementMode, and
            // OnPlacementChanged then calls ApplyPlacement(false) while the window still exists.
            // The next Show therefore starts outside placement mode.
            _placementStore.ResetForHidden();
            _petWindow.Hide();
        }

        // Showing or hiding changes ShowsPet, so the dots are resynced against the current state
        // instead of the state that last arrived.
        SyncDots(_stateController.State);
    }

    private void OnStateControllerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PetStateController.State))
        {
            ApplyState(_stateController.State);
        }
    }

    private void ApplyState(PetState state)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyState(state));
            return;
        }

        _petWindow?.SetState(state);
        // The rectangle is read after SetState, so both managers get the rectangle the window
        // reports once the new state is applied.
        if (_petWindow is not null)
        {
            _listeningDotsManager.PetRect = _petWindow.PetRect;
            _recordingCountdownManager?.UpdatePetRect(_petWindow.PetRect);
        }
        SyncDots(state);
    }

    private void SyncDots(PetState state)
    {
        // Recomputes the visibility and sign-in gate on every call, so a hidden or gated pet hides
        // its dots even during Recording or Thinking.
        if (ShowsPet)
        {
            _listeningDotsManager.UpdateForState(state);
        }
        else
        {
            _listeningDotsManager.Hide("pet_hidden");
        }
    }

    private void OnPetWindowPlacementChanged(object? sender, EventArgs e)
    {
        if (_petWindow is null)
        {
            return;
        }

        // A move or resize re-anchors the dots and the countdown panel, then resyncs the dots for
        // the current state.
        _listeningDotsManager.PetRect = _petWindow.PetRect;
        _recordingCountdownManager?.UpdatePetRect(_petWindow.PetRect);
        SyncDots(_stateController.State);
    }

    private void OnPetWindowSizeChanged(object sender, SizeChangedEventArgs e)
        => OnPetWindowPlacementChanged(sender, EventArgs.Empty);

    public void Dispose()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(Dispose);
            return;
        }

        // Handlers are removed only if Start ran, so disposing a never-started bridge skips the
        // unsubscribes.
        if (_started)
        {
            _stateController.PropertyChanged -= OnStateControllerPropertyChanged;
            _visibilityStore.PropertyChanged -= OnVisibilityChanged;
            _placementStore.PropertyChanged -= OnPlacementChanged;
            _account.PropertyChanged -= OnAccountChanged;
            _started = false;
        }

        // Window events are detached before Close, so closing the window cannot call back into the
        // placement handler.
        if (_petWindow is not null)
        {
            _petWindow.LocationChanged -= OnPetWindowPlacementChanged;
            _petWindow.SizeChanged -= OnPetWindowSizeChanged;
            _petWindow.Close();
        }
        _petWindow = null;
    }
}
