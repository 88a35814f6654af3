/*
 * Holds one shared, in-memory placement flag and raises PropertyChanged only when its value
 * actually changes. Outside callers can change it only through Toggle, SetPlacementMode or
 * ResetForHidden.
 */
namespace PeldeNor.Pet;

using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>Session-only pet placement mode state; never persisted.</summary>
public sealed class PetPlacementStore : INotifyPropertyChanged
{
    public static PetPlacementStore Shared { get; } = new();

    private bool _isPlacementMode;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsPlacementMode
    {
        get => _isPlacementMode;
        private set
        {
            // Setting the same value raises no event, so repeated resets do not make listeners
            // re-apply placement.
            if (_isPlacementMode == value)
            {
                return;
            }

            _isPlacementMode = value;
            OnPropertyChanged();
        }
    }

    public void Toggle() => SetPlacementMode(!_isPlacementMode);

    public void SetPlacementMode(bool enabled)
    {
        // Turning placement on first makes the shared pet visible. Visibility listeners therefore
        // see the pet shown before the mode flips.
        if (enabled && !PetVisibilityStore.Shared.IsPetVisible)
        {
            PetVisibilityStore.Shared.IsPetVisible = true;
        }

        IsPlacementMode = enabled;
    }

    public void ResetForHidden() => IsPlacementMode = false;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
