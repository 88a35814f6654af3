using System.Text.RegularExpressions;

namespace PeldeNor.QuickEcho;

/// <summary>
/// A named alias rule whose Regex matches one family of temporal wording.
/// </summary>
public sealed record TemporalAliasRule(
    string Id,
    TemporalAliasCategory Category,
    string Description,
    Regex Pattern);

/// <summary>
/// Records one alias substitution and the rule that produced it.
/// </summary>
public sealed record TemporalAliasReplacement(string RuleId, string SourceText, string TargetText);

public sealed record TemporalAliasNormalizeResult(
    string OriginalText,
    string NormalizedText,
    IReadOnlyList<TemporalAliasReplacement> Replacements);
