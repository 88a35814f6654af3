/*
 * Immutable record carrying raw, normalized and expanded transcripts, prompt texts with version
 * and source, model input, a recurring-guard skip flag, replacement count, timestamp and time
 * zone.
 */
using System;

namespace PeldeNor.QuickEcho;

public sealed record QuickEchoSchedulePreparedContext(
    string RawTranscript,
    string NormalizedTranscript,
    string ExpandedTranscript,
    string RuntimeContextText,
    string Scene2PromptText,
    string Scene2PromptVersion,
    string Scene2PromptSource,
    string SystemPromptText,
    string ModelInputText,
    bool SkippedByRecurringGuard,
    int ReplacementCount,
    DateTimeOffset Now,
    TimeZoneInfo TimeZone);
