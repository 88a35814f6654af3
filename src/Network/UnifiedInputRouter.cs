/*
 * Holds fixed protocol values and the immutable records that carry a finalize outcome. The
 * finalize record keeps its output identity in a nested record and re-exposes those fields as
 * read-only shortcuts.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Threading.Tasks.Sources;
using NAudio.CoreAudioApi;

namespace PeldeNor.Network;

public static class OmniProtocolLocks
{
    public const string ModelAlias = "qwen3.5-flash";
    public const string InputAudioFormat = "pcm";
    public static readonly string[] Modalities = new[] { "text" };
    /// <summary>
    /// This is the four-letter text "null", not a null reference.
    /// </summary>
    public const string TurnDetection = "null";
    /// <summary>
    /// In multiline mode this matches any line that begins with an identifier followed by a colon
    /// or equals sign, so "mode: fast" matches but "  mode: fast" does not.
    /// </summary>
    public const string InstructionsKeyValueRejectRegex = "(?m)^[A-Za-z_][A-Za-z0-9_]*\\s*[:=]";
}

public sealed record OmniFinalizeResult(
    string Text,
    string Reason,
    string ClientTurnId,
    string EmptyReason,
    int StaleDropCount,
    string PrimaryFailureReason,
    string ProviderErrorParam,
    int FinalizeEpoch,
    bool ProtocolPassed,
    string ProtocolFailureReason,
    string CanonicalFinalText,
    string CanonicalTextSource,
    string CanonicalTextSelectionReason,
    int CanonicalTextCandidateCount,
    string CanonicalTextCandidateLengths,
    string CanonicalTextOutputAnchor,
    OmniOfficialOutputIdentity OfficialIdentity)
{
    /// <summary>
    /// Each shortcut reads through OfficialIdentity on every access and throws if it is null.
    /// </summary>
    public string ResponseId => OfficialIdentity.ResponseId;
    public string CommitItemId => OfficialIdentity.CommitItemId;
    public string CommitPreviousItemId => OfficialIdentity.CommitPreviousItemId;
    public IReadOnlyList<string> OutputItemIds => OfficialIdentity.OutputItemIds;
    public int OutputItemCount => OfficialIdentity.OutputItemCount;
    public string PrimaryOutputItemId => OfficialIdentity.PrimaryOutputItemId;
}

/// <summary>
/// Record equality compares OutputItemIds by reference, so separate lists with equal contents make
/// identities unequal.
/// </summary>
public sealed record OmniOfficialOutputIdentity(
    string ResponseId,
    string CommitItemId,
    string CommitPreviousItemId,
    IReadOnlyList<string> OutputItemIds,
    int OutputItemCount,
    string PrimaryOutputItemId);
