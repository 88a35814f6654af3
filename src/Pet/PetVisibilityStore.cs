/*
 * Holds two per-user pet preferences, visibility and selected loadout, each saved as text in its
 * own isolated-storage file. The constructor reads both files. Each setter saves and raises
 * PropertyChanged only when the value changes. Storage errors are swallowed: reads fall back to
 * visible and the penguin loadout, and failed writes are dropped, so the value in memory can
 * differ from the file.
 */
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.CompilerServices;

namespace PeldeNor.Pet
{
    /// <summary>
    /// Per-user pet visibility + loadout preference, persisted in isolated storage.
    /// </summary>
    public sealed class PetVisibilityStore : INotifyPropertyChanged
    {
        private const string FileName = "pet.visibility.enabled";
        private const string LoadoutFileName = "pet.loadout.selected";

        /// <summary>
        /// Creating this shared instance reads both files from the user's isolated store for this
        /// assembly.
        /// </summary>
        public static PetVisibilityStore Shared { get; } = new PetVisibilityStore();

        private bool _isPetVisible;
        private PetLoadoutOption _selectedLoadout;

        public PetVisibilityStore()
        {
            _isPetVisible = Load();
            _selectedLoadout = LoadLoadout();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsPetVisible
        {
            get => _isPetVisible;
            set
            {
                if (_isPetVisible == value) return;
                _isPetVisible = value;
                Save(value);
                OnPropertyChanged();
            }
        }

        public PetLoadoutOption SelectedLoadout
        {
            get => _selectedLoadout;
            set
            {
                // Options are compared by RawValue, so a different instance with the same raw
                // value counts as unchanged and is not re-saved.
                if (_selectedLoadout.RawValue == value.RawValue) return;
                _selectedLoadout = value;
                SaveLoadout(value);
                OnPropertyChanged();
            }
        }

        private static bool Load()
        {
            try
            {
                using var store = IsolatedStorageFile.GetUserStoreForAssembly();
                // A missing file, unreadable storage or unparsable text all mean visible.
                if (!store.FileExists(FileName)) return true;
                using var stream = new IsolatedStorageFileStream(FileName, FileMode.Open, store);
                using var reader = new StreamReader(stream);
                // bool.TryParse accepts the "True"/"False" text written by Save, ignoring case.
                return bool.TryParse(reader.ReadToEnd(), out var v) ? v : true;
            }
            catch
            {
                return true;
            }
        }

        private static void Save(bool enabled)
        {
            try
            {
                using var store = IsolatedStorageFile.GetUserStoreForAssembly();
                // FileMode.Create truncates an existing file, so the file only ever holds the
                // latest value.
                using var stream = new IsolatedStorageFileStream(FileName, FileMode.Create, store);
                using var writer = new StreamWriter(stream);
                writer.Write(enabled);
            }
            catch
            {
            }
        }

        private static PetLoadoutOption LoadLoadout()
        {
            try
            {
                using var store = IsolatedStorageFile.GetUserStoreForAssembly();
                if (!store.FileExists(LoadoutFileName)) return PetLoadoutOption.PenguinPaopao;
                using var stream = new IsolatedStorageFileStream(LoadoutFileName, FileMode.Open, store);
                using var reader = new StreamReader(stream);
                // Trim removes the whitespace around the stored raw value, and FromRawValue
                // decides how unknown text maps to an option.
                return PetLoadoutOption.FromRawValue(reader.ReadToEnd().Trim());
            }
            catch
            {
                return PetLoadoutOption.PenguinPaopao;
            }
        }

        private static void SaveLoadout(PetLoadoutOption loadout)
        {
            try
            {
                using var store = IsolatedStorageFile.GetUserStoreForAssembly();
                using var stream = new IsolatedStorageFileStream(LoadoutFileName, FileMode.Create, store);
                using var writer = new StreamWriter(stream);
                writer.Write(loadout.RawValue);
            }
            catch
            {
            }
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
