/*
 * Defines exactly three pet loadouts. The private constructor allows no other instances, so they
 * compare by reference. Each pairs a stored raw value and a display name with the engine id that
 * the pet window receives on reselection and a portrait name.
 */
namespace PeldeNor.Pet;

using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// Selectable pet loadouts: character theme + pet engine id.
/// </summary>
public sealed class PetLoadoutOption
{
    public static readonly PetLoadoutOption PenguinPaopao = new(
        rawValue: "penguin_paopao",
        displayName: "泡泡（企鹅）",
        enginePetId: "penguin",
        portraitName: "penguin");

    /// <summary>
    /// The raw value and the engine id differ here: "cat_baobao" is stored, and "baobao" goes to
    /// the engine.
    /// </summary>
    public static readonly PetLoadoutOption CatBaobao = new(
        rawValue: "cat_baobao",
        displayName: "包包（猫）",
        enginePetId: "baobao",
        portraitName: "baobao");

    /// Engine id <c>shiba</c> is used for the dog loadout.
    public static readonly PetLoadoutOption DogBaobao = new(
        rawValue: "dog_baobao",
        displayName: "饱饱（狗）",
        enginePetId: "shiba",
        portraitName: "shiba");

    /// <summary>
    /// The order here is the search order of FromRawValue.
    /// </summary>
    public static readonly IReadOnlyList<PetLoadoutOption> All =
    [
        PenguinPaopao,
        CatBaobao,
        DogBaobao
    ];

    public string RawValue { get; }
    public string DisplayName { get; }
    public string EnginePetId { get; }
    public string PortraitName { get; }

    private PetLoadoutOption(
        string rawValue,
        string displayName,
        string enginePetId,
        string portraitName)
    {
        RawValue = rawValue;
        DisplayName = displayName;
        EnginePetId = enginePetId;
        PortraitName = portraitName;
    }

    /// <summary>Parse a stored raw value; unknown → <see cref="PenguinPaopao"/>.</summary>
    public static PetLoadoutOption FromRawValue(string? raw)
    {
        foreach (var option in All)
        {
            // An exact, case-sensitive string match. A null or unmatched raw value falls through
            // to the penguin.
            if (option.RawValue == raw)
            {
                return option;
            }
        }

        return PenguinPaopao;
    }
}
