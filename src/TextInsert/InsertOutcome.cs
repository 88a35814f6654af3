namespace PeldeNor.TextInsert;

/// <summary>
/// GH-056: result of a text insert attempt.
///
/// Distinguishes a real insert from the cases that produce no text output:
///   - <see cref="InsertOutcomeKind.FilterEmpty"/>: nothing was left after filtering
///   - <see cref="InsertOutcomeKind.EmptySetMarker"/>: the text carried the empty-set marker
///   - <see cref="InsertOutcomeKind.Held"/>: the text is held back
/// </summary>
public readonly record struct InsertOutcome(InsertOutcomeKind Kind, int Len = 0)
{
    /// <summary>
    /// Real-world character count that was actually written to a target app.
    /// Only meaningful when <see cref="Kind"/> == <see cref="InsertOutcomeKind.Inserted"/>;
    /// for all other kinds Len is 0 and callers should ignore it.
    /// </summary>
    public int Len { get; init; } = Len;

    /// <summary>
    /// Creates an Inserted outcome with the given character count.
    /// </summary>
    public static InsertOutcome Inserted(int len) => new(InsertOutcomeKind.Inserted, len);

    /// <summary>
    /// Legacy bridge: the existing TextInsertBridgeAdapter.InsertAsync returned an
    /// <see cref="int"/>.  Callers that have not yet migrated to the outcome API can
    /// use this projection to stay compatible.
    ///
    /// For non-Inserted kinds this returns 0, matching the legacy behavior of
    /// FilterEmpty / Held / EmptySetMarker which all manifest as "insertedLen == 0".
    /// </summary>
    public int ToLegacyInsertedLen() => Kind == InsertOutcomeKind.Inserted ? Len : 0;

    /// <summary>Pre-built shared instances for the non-inserted outcomes.</summary>
    public static InsertOutcome FilterEmpty { get; } = new(InsertOutcomeKind.FilterEmpty, 0);
    /// <summary>
    /// Record equality compares Kind and Len, so outcomes can be compared with these instances.
    /// They always carry Len 0, so ToLegacyInsertedLen maps them and an Inserted(0) result
    /// (SendInput delivering no events) to the same 0; only Kind tells them apart.
    /// </summary>
    public static InsertOutcome Held { get; } = new(InsertOutcomeKind.Held, 0);
    public static InsertOutcome EmptySetMarker { get; } = new(InsertOutcomeKind.EmptySetMarker, 0);
}
