/*
 * Outcomes of a text insertion; Inserted is 0 and the default.
 */
namespace PeldeNor.TextInsert;

public enum InsertOutcomeKind
{
    Inserted,
    FilterEmpty,
    Held,
    EmptySetMarker,
}
