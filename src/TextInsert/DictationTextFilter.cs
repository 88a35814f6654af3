namespace PeldeNor.TextInsert;

public static class DictationTextFilter
{
    private static readonly string[] StartMarkers = ["【首】", "【原文优化首】"];
    private static readonly string[] EndMarkers = ["【尾】", "【原文优化尾】"];

    /// <summary>
    /// Apply marker-based filtering to raw recognition text.
    /// Text between start and end markers is kept; without a complete marker pair the
    /// whole input is used.  Remaining brackets and a trailing "。" are removed.
    /// Returns <see cref="string.Empty"/> for empty / whitespace input.
    /// </summary>
    public static string ApplyFilter(string input)
    {
        // A null input is treated as empty, not as an error.
        var text = (input ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return string.Empty;
        }

        var extraction = ExtractMarkedText(text);
        var cleaned = extraction.Text.Trim();
        // This strips only the bracket characters, so a marker left inside a segment keeps its
        // inner word: "【首】a【首】b【尾】" yields "a首b".
        cleaned = cleaned.Replace("【", string.Empty, StringComparison.Ordinal)
            .Replace("】", string.Empty, StringComparison.Ordinal)
            .Trim();
        // At most one trailing "。" is removed: "好。。" becomes "好。".
        if (cleaned.EndsWith("。", StringComparison.Ordinal))
        {
            cleaned = cleaned[..^1].Trim();
        }

        return cleaned;
    }

    /// <summary>
    /// Each start marker is paired with the nearest end marker after it, and the inner texts are
    /// joined with newlines: "a【首】x【尾】b【首】y【尾】" gives "x\ny". A start with no later end discards
    /// the pairs already found and returns the raw input.
    /// </summary>
    private static (string Text, bool Extracted, bool UsedRawInput, int StartMarkerCount, int EndMarkerCount, int PairCount) ExtractMarkedText(string input)
    {
        var startCount = StartMarkers.Sum(marker => CountOccurrences(input, marker));
        var endCount = EndMarkers.Sum(marker => CountOccurrences(input, marker));
        // End markers alone never trigger extraction: "x【尾】" passes through whole and becomes "x尾"
        // once the brackets are stripped.
        if (startCount <= 0)
        {
            return (input, false, true, startCount, endCount, 0);
        }

        var cursor = 0;
        var segments = new List<string>();
        var pairCount = 0;
        while (cursor < input.Length)
        {
            var (startIndex, startMarker) = FindNearest(input, StartMarkers, cursor);
            if (startIndex < 0)
            {
                break;
            }

            var contentStart = startIndex + startMarker.Length;
            var (endIndex, endMarker) = FindNearest(input, EndMarkers, contentStart);
            if (endIndex < 0 || contentStart > endIndex)
            {
                return (input, false, true, startCount, endCount, pairCount);
            }

            segments.Add(input[contentStart..endIndex]);
            pairCount++;
            cursor = endIndex + endMarker.Length;
        }

        if (segments.Count == 0)
        {
            return (input, false, true, startCount, endCount, pairCount);
        }

        return (string.Join('\n', segments), true, false, startCount, endCount, pairCount);
    }

    private static (int Index, string Marker) FindNearest(string input, IReadOnlyList<string> markers, int startIndex)
    {
        var nearestIndex = -1;
        var nearestMarker = string.Empty;
        foreach (var marker in markers)
        {
            var index = input.IndexOf(marker, startIndex, StringComparison.Ordinal);
            // The strict < keeps the earliest match across all markers in the list.
            if (index >= 0 && (nearestIndex < 0 || index < nearestIndex))
            {
                nearestIndex = index;
                nearestMarker = marker;
            }
        }

        return (nearestIndex, nearestMarker);
    }

    private static int CountOccurrences(string input, string marker)
    {
        var count = 0;
        var position = 0;
        while (position < input.Length)
        {
            var index = input.IndexOf(marker, position, StringComparison.Ordinal);
            if (index < 0)
            {
                break;
            }

            count++;
            position = index + marker.Length;
        }

        return count;
    }
}
