/*
 * Shows or hides the dots inside the shared pet window in response to pet states, logging a reason
 * each time. The first Show subscribes once to the recording lifecycle bus. From then on a
 * text-inserted or abort event hides the dots whatever state comes next, until Dispose drops that
 * subscription.
 */
using System;
using System.Windows;
using PeldeNor.Dictation;
using PeldeNor.Util;

namespace PeldeNor.Pet;

/// <summary>
/// Drives the listening dots embedded in the pet window: shows them for
/// the active listening / processing states and hides them once text has
/// been inserted, on error, or when the recording is aborted.
/// </summary>
public sealed class PetListeningDotsManager : IDisposable
{
    public Rect PetRect { get; set; } = Rect.Empty;
    private readonly RecordingLifecycleBus _bus;
    private IDisposable? _busObserver;

    public PetListeningDotsManager(RecordingLifecycleBus? bus = null)
    {
        _bus = bus ?? RecordingLifecycleBus.Shared;
    }

    public void UpdateForState(PetState state)
    {
        switch (state)
        {
            case PetState.Recording:
            case PetState.Thinking:
                // Builds the reason from the lower-cased enum name. For example, PetState.Thinking
                // becomes "state_thinking".
                Show($"state_{state.ToString().ToLowerInvariant()}");
                break;
            // States not listed here leave the dots as they are.
            case PetState.Celebrating:
            case PetState.Idle:
                Hide($"state_{state.ToString().ToLowerInvariant()}");
                break;
        }
    }

    public void Show(string reason)
    {
        // With no shared window this does nothing visible, but it still subscribes to the bus and
        // still logs.
        PetWindow.Shared?.SetListeningDotsVisible(true);
        StartBusObserverIfNeeded();
        Logger.Info($"pet_listening_dots_show reason={reason} host=embedded");
    }

    public void Hide(string reason)
    {
        PetWindow.Shared?.SetListeningDotsVisible(false);
        Logger.Info($"pet_listening_dots_hide reason={reason}");
    }

    private void StartBusObserverIfNeeded()
    {
        // A single subscription serves every later Show, so repeated Shows never stack handlers.
        if (_busObserver is not null) return;
        _busObserver = _bus.Subscribe(ev =>
        {
            switch (ev)
            {
                case TextInsertedEvent:
                    Hide("event_text_inserted");
                    break;
                case AbortEvent:
                    Hide("event_abort");
                    break;
            }
        });
    }

    public void Dispose()
    {
        _busObserver?.Dispose();
        _busObserver = null;
    }
}
