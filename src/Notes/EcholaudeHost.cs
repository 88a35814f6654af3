/*
 * Probes two fixed agent command-line tools with a version check and reports the installed ones,
 * with their model and effort choices, as a JSON array. It also runs one analysis through cmd.exe.
 * DetectAgentsJson checks each Candidates entry with CliInstalled and pastes in the static model
 * lists. RunAgentAsync builds flags with BuildArgs, quotes each one with QuoteArg, sends the
 * prompt on stdin and streams stdout back through onChunk. No state is kept between calls.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace PeldeNor.Notes;

/// <summary>
/// Echolaude 多智能体分析宿主:探测本机 AI CLI（claude / codex）并以子进程运行一次分析。
///   - DetectAgentsJson → 已安装智能体及其模型/effort 列表（JSON）
///   - RunAgentAsync    → 流式读取 stdout 并回调 onChunk，返回累计全文
/// </summary>
internal static class EcholaudeHost
{
    // 每个探测到的模型自带其 effort 列表。模型与 effort 正交：任意模型可配任意思考深度。
    static string ClaudeModelsJson() =>
        @"[" +
          @"{""id"":""opus"",""name"":""Opus"",""efforts"":[" +
            @"{""id"":""low"",""name"":""Low""},{""id"":""medium"",""name"":""Med""},{""id"":""high"",""name"":""High""},{""id"":""xhigh"",""name"":""XHigh""},{""id"":""max"",""name"":""Max""}],""defaultEffort"":""high""}," +
          @"{""id"":""sonnet"",""name"":""Sonnet"",""efforts"":[" +
            @"{""id"":""low"",""name"":""Low""},{""id"":""medium"",""name"":""Med""},{""id"":""high"",""name"":""High""}],""defaultEffort"":""medium""}," +
          @"{""id"":""haiku"",""name"":""Haiku"",""efforts"":[" +
            @"{""id"":""low"",""name"":""Low""},{""id"":""medium"",""name"":""Med""},{""id"":""high"",""name"":""High""}],""defaultEffort"":""medium""}" +
        @"]";

    static string CodexModelsJson() =>
        @"[{""id"":""gpt-5-codex"",""name"":""GPT-5 Codex"",""efforts"":[" +
          @"{""id"":""low"",""name"":""Low""},{""id"":""medium"",""name"":""Med""},{""id"":""high"",""name"":""High""}],""defaultEffort"":""medium""}]";

    /// <summary>
    /// Probe order here sets the order of entries in the detected JSON; Bin is the command run in
    /// the version check, and Id selects the model list and default model.
    /// </summary>
    static readonly (string Id, string Name, string Bin)[] Candidates =
    {
        ("claude", "Claude Code", "claude"),
        ("codex", "Codex", "codex"),
    };

    /// <summary>探测已安装的 AI CLI → JSON 数组（installed/id/name/defaultModel/allowCustom/models）。</summary>
    public static string DetectAgentsJson()
    {
        var sb = new StringBuilder("[");
        var first = true;
        foreach (var c in Candidates)
        {
            // Probes run one after another and each may wait up to 5 s, so detection can take
            // about 10 s when both tools hang; with none installed the result is an empty array.
            if (!CliInstalled(c.Bin)) continue;
            if (!first) sb.Append(',');
            first = false;
            var models = c.Id == "claude" ? ClaudeModelsJson() : CodexModelsJson();
            var defModel = c.Id == "claude" ? "opus" : "gpt-5-codex";
            sb.Append('{');
            sb.Append(@"""installed"":true");
            sb.Append($@",""id"":{JsStr(c.Id)}");
            sb.Append($@",""name"":{JsStr(c.Name)}");
            sb.Append($@",""defaultModel"":{JsStr(defModel)}");
            sb.Append(@",""allowCustom"":true");
            sb.Append($@",""models"":{models}");
            sb.Append('}');
        }
        sb.Append(']');
        return sb.ToString();
    }

    // cmd.exe /c <bin> --version, 5s 超时, ExitCode==0
    static bool CliInstalled(string bin)
    {
        try
        {
            using var p = new Process();
            p.StartInfo = new ProcessStartInfo("cmd.exe", "/c " + bin + " --version")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // A failed start, a run past 5 s (the process tree is then killed) or any exception
            // all count as not installed; only exit code 0 counts as installed.
            if (!p.Start()) return false;
            if (!p.WaitForExit(5000)) { try { p.Kill(true); } catch { } return false; }
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    // ---- 调用 ----
    // 仅 claude / codex 两种；通过 cmd.exe /c 走 npm 全局 .cmd 垫片（UseShellExecute=false 无法直接执行 .cmd）。
    static string[] BuildArgs(string agentId, string model, string effort, string permission)
    {
        // A value holding a cmd.exe metacharacter comes back empty and is then left out as if
        // unspecified; a null stays null and IsNullOrEmpty skips it too.
        model = CmdSafe(model);
        effort = CmdSafe(effort);
        var a = new List<string>();
        if (agentId == "claude")
        {
            a.Add("-p");
            if (!string.IsNullOrEmpty(model)) { a.Add("--model"); a.Add(model); }
            if (!string.IsNullOrEmpty(effort)) { a.Add("--effort"); a.Add(effort); }
            // Any permission other than exactly bypass, empty included, gets default permission
            // mode with only Read, Glob, Grep and WebFetch allowed.
            if (permission == "bypass") { a.Add("--permission-mode"); a.Add("bypassPermissions"); }
            else
            {
                a.Add("--permission-mode");
                a.Add("default");
                a.Add("--allowedTools");
                a.Add("Read");
                a.Add("Glob");
                a.Add("Grep");
                a.Add("WebFetch");
            }
        }
        else
        {
            a.Add("exec");
            a.Add("--skip-git-repo-check");
            if (!string.IsNullOrEmpty(model)) { a.Add("-m"); a.Add(model); }
            // The effort becomes a config override with literal quotes, e.g. high gives
            // model_reasoning_effort="high", which QuoteArg then wraps and escapes.
            if (!string.IsNullOrEmpty(effort)) { a.Add("-c"); a.Add("model_reasoning_effort=\"" + effort + "\""); }
            if (permission == "bypass") a.Add("--dangerously-bypass-approvals-and-sandbox");
            else { a.Add("-s"); a.Add("read-only"); a.Add("-c"); a.Add("approval_policy=\"never\""); }
        }
        return a.ToArray();
    }

    // 含 cmd.exe 元字符的值不拼进命令行（视为未指定）
    static string CmdSafe(string s) =>
        s is not null && s.IndexOfAny(new[] { '&', '|', '<', '>', '^', '%', '"', '\r', '\n' }) >= 0 ? "" : s;

    /// <summary>一次性调用分析智能体：通过 cmd.exe /c 从 stdout 流式读取并回调 onChunk；返回累计全文。
    /// onProcess 让调用方登记进程以便取消（分析停止）。</summary>
    public static async Task<string> RunAgentAsync(
        string agentId, string model, string effort, string permission,
        string prompt, Action<string> onChunk, Action<Process> onProcess, CancellationToken ct)
    {
        // Any agentId but codex runs claude. Example: claude, opus, high and an empty permission
        // give /c claude -p --model opus --effort high --permission-mode default --allowedTools
        // Read Glob Grep WebFetch.
        var id = agentId == "codex" ? "codex" : "claude";
        var args = BuildArgs(id, model, effort, permission);
        var argLine = new StringBuilder("/c " + id);
        foreach (var a in args) argLine.Append(' ').Append(QuoteArg(a));

        using var proc = new Process();
        proc.StartInfo = new ProcessStartInfo("cmd.exe", argLine.ToString())
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
        };

        if (!proc.Start()) throw new InvalidOperationException("echolaude_spawn_failed");
        // Stderr is drained in the background from the start, so a full stderr pipe cannot stall
        // the child while stdout is read; it is awaited only when stdout stays empty.
        var errTask = proc.StandardError.ReadToEndAsync();
        onProcess(proc);

        try
        {
            // The prompt travels on stdin, so cmd.exe never parses its characters; closing stdin
            // marks the end of input. A failed write is ignored and reading still goes ahead.
            await proc.StandardInput.WriteAsync(prompt).ConfigureAwait(false);
            proc.StandardInput.Close();
        }
        catch { }

        var full = new StringBuilder();
        var buf = new char[4096];
        var reader = proc.StandardOutput;
        while (true)
        {
            int n;
            // A read error ends the loop just like end of stream, keeping the text gathered so
            // far.
            try { n = await reader.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false); }
            catch { break; }
            if (n <= 0) break;
            var s = new string(buf, 0, n);
            full.Append(s);
            try { onChunk(s); } catch { }
            // Cancellation is checked only after a read returns; the whole process tree is then
            // killed and the partial text is returned.
            if (ct.IsCancellationRequested) { try { proc.Kill(true); } catch { } break; }
        }

        // 等待进程退出（有界,避免无限挂起）
        try { await Task.Run(() => proc.WaitForExit(3000)).ConfigureAwait(false); } catch { }

        var text = full.ToString();
        // Stderr is reported only when stdout produced nothing; with any stdout text, stderr is
        // ignored.
        if (text.Length == 0)
        {
            string err = "";
            try { err = await errTask.ConfigureAwait(false); } catch { }
            // Empty stdout with non-blank stderr throws with the trimmed stderr; empty stdout and
            // blank stderr return an empty string.
            if (!string.IsNullOrWhiteSpace(err)) throw new InvalidOperationException("echolaude_cli_error: " + err.Trim());
        }
        return text;
    }

    /// <summary>
    /// Empty values and values with a space, quote or tab are wrapped in quotes with inner quotes
    /// backslash-escaped; others pass unchanged.
    /// </summary>
    static string QuoteArg(string s) =>
        s.Length > 0 && s.IndexOfAny(new[] { ' ', '"', '\t' }) < 0 ? s : "\"" + s.Replace("\"", "\\\"") + "\"";

    static string JsStr(string s) => JsonSerializer.Serialize(s); // 带转义与双引号的 JSON 字符串
}
