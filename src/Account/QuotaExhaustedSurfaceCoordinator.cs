/*
 * Holds one shared quota-exhausted state behind a lock and tells subscribers when it changes.
 * Present replaces the state and Dismiss clears it. Changed is raised after the lock is released,
 * on whichever thread made the call, so handlers run without the lock held.
 */
using System;

using PeldeNor.Util;

namespace PeldeNor.Account;

public sealed class QuotaExhaustedSurfaceCoordinator
{
    public static QuotaExhaustedSurfaceCoordinator Shared { get; } = new();

    private readonly object _lock = new();
    private QuotaExhaustedState? _current;

    public event Action<QuotaExhaustedState?>? Changed;

    public QuotaExhaustedState? Current
    {
        get
        {
            lock (_lock)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// Present raises Changed every time, even if the same state is already current.
    /// </summary>
    public void Present(QuotaExhaustedState state)
    {
        lock (_lock)
        {
            _current = state;
        }

        Logger.Warn($"quota_exhausted_surface_present tier={state.Tier.GetType().Name}");
        Changed?.Invoke(state);
    }

    public void Dismiss()
    {
        lock (_lock)
        {
            // If nothing is shown, Dismiss returns early, so Changed fires with null only when a
            // state is actually cleared.
            if (_current is null)
            {
                return;
            }

            _current = null;
        }

        Logger.Info("quota_exhausted_surface_dismiss");
        Changed?.Invoke(null);
    }
}
