/*
 * Keeps the active trigger option in a static field, loaded once from isolated storage when the
 * class is first used. Setting SelectedOption replaces null with the default and ignores an
 * unchanged RawValue. Otherwise it updates the field, writes the raw value to a file and calls
 * each subscriber. Storage failures fall back to the default or are skipped, and a throwing
 * subscriber is logged so the rest still run.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using PeldeNor.Util;

namespace PeldeNor.Globe;

/// <summary>
/// Stores and broadcasts the active <see cref="ModifierTriggerOption"/>. Reads an
/// initial value from IsolatedStorage, propagates changes via <see cref="SelectedOptionChanged"/>.
/// </summary>
public static class ModifierTriggerOptionStore
{
    private const string FileName = "globe.modifierTriggerOption";

    public static event Action<ModifierTriggerOption>? SelectedOptionChanged;

    private static ModifierTriggerOption _selected = Load();

    public static ModifierTriggerOption SelectedOption
    {
        get => _selected;
        set
        {
            // A null assignment selects Default (ControlEither).
            var next = value ?? ModifierTriggerOption.Default;
            // Comparing by RawValue means reassigning the same option neither saves nor notifies.
            if (string.Equals(_selected.RawValue, next.RawValue, StringComparison.Ordinal))
            {
                return;
            }

            _selected = next;
            // The field is updated before Save and Notify, so handlers reading SelectedOption see
            // the new value.
            Save(next.RawValue);
            Notify(next);
        }
    }

    private static ModifierTriggerOption Load()
    {
        try
        {
            using var iso = IsolatedStorageFile.GetUserStoreForAssembly();
            // No stored file yet means the default option.
            if (!iso.FileExists(FileName))
            {
                return ModifierTriggerOption.Default;
            }

            using var stream = new IsolatedStorageFileStream(FileName, FileMode.Open, iso);
            using var reader = new StreamReader(stream);
            // FromRawValue trims and matches case-insensitively, but only against All, so stored
            // alt values or unknown text load as Default.
            return ModifierTriggerOption.FromRawValue(reader.ReadToEnd());
        }
        catch
        {
            return ModifierTriggerOption.Default;
        }
    }

    private static void Save(string rawValue)
    {
        try
        {
            using var iso = IsolatedStorageFile.GetUserStoreForAssembly();
            // FileMode.Create truncates any previous value before writing.
            using var stream = new IsolatedStorageFileStream(FileName, FileMode.Create, iso);
            using var writer = new StreamWriter(stream);
            writer.Write(rawValue);
        }
        catch
        {
            // Ignore persistence failures — the in-memory selection still works.
        }
    }

    private static void Notify(ModifierTriggerOption option)
    {
        var handler = SelectedOptionChanged;
        if (handler == null)
        {
            return;
        }
        // Invoking each delegate separately lets later observers run after one throws.
        foreach (var del in handler.GetInvocationList())
        {
            try
            {
                ((Action<ModifierTriggerOption>)del)(option);
            }
            catch (Exception ex)
            {
                Logger.Warn($"modifier_trigger_option_observer_failed err={ex.Message}");
            }
        }
    }
}
