using System;
using System.Text.RegularExpressions;

namespace PeldeNor.Network;

/// <summary>
/// instructions 字段私货过滤器。
///
/// 设计原则：
///   - 唯一 ingress 入口：instructions 发送前过此 method
///   - 检测规则：行首 `^[A-Za-z_][A-Za-z0-9_]*\s*[:=]` → key=value 私货
///   - 检测到私货即拒绝（抛异常），不做 pass-through
/// </summary>
public static class InstructionsSanitizer
{
    /// <summary>key=value 私货行（如 SCHEMA=lormetro_v2 / MODE=process / foo=bar）—— 行首标识符 + (: 或 =)。</summary>
    private static readonly Regex KeyValueLineRegex = new(
        @"^[A-Za-z_][A-Za-z0-9_]*\s*[:=]",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// 校验并决定 SessionConfig.instructions 是否允许发送。
    /// 检测到私货（key=value 行）→ 抛 <see cref="InstructionsLintException"/>。
    /// </summary>
    /// <param name="instructions">待校验字段；null / 空字符串直接放行（不算私货）</param>
    /// <param name="callsite">可选：标记调用点便于 grep 定位</param>
    /// <exception cref="InstructionsLintException">检测到私货 · 停止发送</exception>
    public static void Validate(string? instructions, string? callsite = null)
    {
        if (string.IsNullOrEmpty(instructions)) return;

        // Multiline makes ^ match after every newline, so a key=value line anywhere in the text is
        // caught, not just the first line.
        var kvMatch = KeyValueLineRegex.Match(instructions);
        if (kvMatch.Success)
        {
            // Only the first matching line is reported; later offending lines stay unnamed.
            var line = ExtractLine(instructions, kvMatch.Index);
            throw new InstructionsLintException(
                "instructions 含 key=value 行 · DEC-20260420-01 · W7 reject · line=" + line.Trim() +
                (callsite != null ? " · callsite=" + callsite : ""));
        }
    }

    /// <summary>
    /// 非抛异常的快检：返回 (allowed, writerLine)。调用侧显式分支。
    /// </summary>
    public static (bool Allowed, string? WriterLine) TryValidate(string? instructions)
    {
        // Null and empty count as allowed, same as Validate.
        if (string.IsNullOrEmpty(instructions)) return (true, null);

        var kvMatch = KeyValueLineRegex.Match(instructions);
        if (!kvMatch.Success) return (true, null);

        // Same rule as Validate, but the caller branches instead of catching.
        return (false, ExtractLine(instructions, kvMatch.Index).Trim());
    }

    private static string ExtractLine(string text, int index)
    {
        // Searching from index-1 keeps a match at the very start of a line from finding its own
        // line start; Math.Max covers index 0, where LastIndexOf gives -1 and lineStart becomes 0.
        var lineStart = text.LastIndexOf('\n', Math.Max(0, index - 1)) + 1;
        var lineEnd = text.IndexOf('\n', index);
        // Last line with no trailing newline runs to the end of the text. For "a\nFOO=1", index 2
        // gives lineStart 2 and lineEnd 7, so "FOO=1".
        if (lineEnd < 0) lineEnd = text.Length;
        return text[lineStart..lineEnd];
    }
}

/// <summary>
/// instructions 含 key=value 私货行时的拦截异常。
/// </summary>
public sealed class InstructionsLintException : Exception
{
    public InstructionsLintException(string message) : base(message) { }
}
