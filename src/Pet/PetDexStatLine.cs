/*
 * An immutable pair of a title and a value string, with record value equality.
 */
namespace PeldeNor.Pet;

public sealed record PetDexStatLine(string Title, string Value);
