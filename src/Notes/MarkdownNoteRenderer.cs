/*
 * Renders a small markdown subset into a WPF TextBlock as Runs. ApplyTo splits the text into lines
 * and passes each to AppendLine. AppendLine emits a heading as a single sized bold Run; any other
 * line goes to AppendInline, which styles double-asterisk bold, single-asterisk italic and
 * backtick code spans.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace PeldeNor.Notes;

public static class MarkdownNoteRenderer
{
    static readonly Regex HeadingRx = new(@"^(#{1,6})\s+(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Alternatives are tried left to right, so double asterisks match as bold before single ones.
    /// Lazy bodies keep "**a** **b**" as two bold runs, and unpaired markers stay as literal text.
    /// </summary>
    static readonly Regex InlineRx = new(@"\*\*(?<b>.+?)\*\*|\*(?<i>.+?)\*|`(?<c>.+?)`", RegexOptions.Compiled);
    static readonly FontFamily MonoFont = new("Consolas, Courier New, monospace");

    public static void ApplyTo(TextBlock target, string? markdown)
    {
        target.Inlines.Clear();
        var lines = (markdown ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            AppendLine(target, line);
            // Breaks go only between lines, so blank lines still add a break and a trailing
            // newline ends with an empty line.
            if (i < lines.Length - 1)
            {
                target.Inlines.Add(new LineBreak());
            }
        }
    }

    static void AppendLine(TextBlock target, string line)
    {
        var m = HeadingRx.Match(line);
        if (m.Success)
        {
            var level = m.Groups[1].Value.Length;
            // Levels 1 to 3 get 24, 20 and 18; levels 4 to 6 all get 17. Heading text is not
            // parsed for inline markup.
            var size = level switch { 1 => 24d, 2 => 20d, 3 => 18d, _ => 17d };
            target.Inlines.Add(new Run(m.Groups[2].Value) { FontWeight = FontWeights.Bold, FontSize = size });
            return;
        }
        if (line.Length == 0) return;
        AppendInline(target, line);
    }

    static void AppendInline(TextBlock target, string line)
    {
        var cursor = 0;
        foreach (Match m in InlineRx.Matches(line))
        {
            if (m.Index > cursor)
            {
                target.Inlines.Add(new Run(line[cursor..m.Index]));
            }
            if (m.Groups["b"].Success)
            {
                target.Inlines.Add(new Run(m.Groups["b"].Value) { FontWeight = FontWeights.Bold });
            }
            else if (m.Groups["i"].Success)
            {
                target.Inlines.Add(new Run(m.Groups["i"].Value) { FontStyle = FontStyles.Italic });
            }
            else if (m.Groups["c"].Success)
            {
                target.Inlines.Add(new Run(m.Groups["c"].Value) { FontFamily = MonoFont });
            }
            cursor = m.Index + m.Length;
        }
        if (cursor < line.Length) target.Inlines.Add(new Run(line[cursor..]));
    }
}
