/*
 * Writes each message to the console and to the shared log file, after masking credential values
 * and escaping it onto one line. Info, Warn and Error differ only in their prefix and console
 * stream, with Error going to standard error.
 */
using System;
using System.Text.RegularExpressions;

namespace PeldeNor.Util;

/// <summary>Console + logs/lormetro-&lt;date&gt;.log（10MB 滚动 × 5，见 <see cref="LogFileWriter"/>），写入前对凭证做脱敏。</summary>
public static class Logger
{
    private const string Subsystem = "cn.lormetro.windows";
    private static readonly LogFileWriter Writer = LogFileWriter.Shared;

    /// <summary>含凭证 / 不该落盘的键名（命中整个 `key=value` 都会被打码）。</summary>
    private static readonly string[] SensitiveKeys =
    {
        "authGrant", "accessToken", "refreshToken", "token", "apiKey",
    };

    public static void Info(string message)
    {
        var safe = Redact(message);
        Console.WriteLine($"[{Subsystem}] ℹ️  {safe}");
        Writer.Append("ℹ️  " + safe);
    }

    public static void Warn(string message)
    {
        var safe = Redact(message);
        Console.WriteLine($"[{Subsystem}] ⚠️  {safe}");
        Writer.Append("⚠️  " + safe);
    }

    public static void Error(string message)
    {
        var safe = Redact(message);
        Console.Error.WriteLine($"[{Subsystem}] ❌ {safe}");
        Writer.Append("❌ " + safe);
    }

    /// <summary>把 `authGrant=xxx` / `accessToken=xxx` 这类片段里 `=` 后的部分替换为 `<redacted>`。</summary>
    private static string Redact(string message)
    {
        var output = message;
        foreach (var key in SensitiveKeys)
        {
            // The match ignores case and the value runs to the first whitespace. For key token,
            // "Token=abc def" becomes "Token=<redacted> def". Because "token" matches inside
            // "accessToken=x", such keys are replaced twice, giving the same result.
            output = System.Text.RegularExpressions.Regex.Replace(
                output,
                @"(" + System.Text.RegularExpressions.Regex.Escape(key) + @"=)[^\s]*",
                "$1<redacted>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        return NormalizeSingleLine(output);
    }

    /// <summary>
    /// Backslashes are doubled first, so an escaped line break "\n" stays distinct from a real
    /// backslash followed by n.
    /// </summary>
    private static string NormalizeSingleLine(string message) =>
        message
            .Replace("\\", "\\\\")
            .Replace("\n", "\\n")
            .Replace("\r", "\\r")
            .Replace("\t", "\\t");
}
