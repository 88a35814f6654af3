using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using PeldeNor.Account;
using PeldeNor.AppLifecycle;
using PeldeNor.Calendar;
using PeldeNor.Network;
using PeldeNor.Notes;
using PeldeNor.Util;

namespace PeldeNor.QuickEcho;

/// <summary>
/// Runs one Quick Echo slot behind the login and quota gates: merges the spoken, typed and
/// clipboard input, takes the slot's route (backend-resolved prompt plus the model, the general
/// echo prompt, or the schedule pipeline into the calendar), files the result to the slot's notes
/// board, and hands back the text to insert for slots that insert.
/// </summary>
public sealed class QuickEchoService
{
    private readonly ApiClient _api;
    private readonly IQuickEchoLlmClient _llm;
    private readonly NotesViewModel _notes;
    private readonly CalendarViewModel _calendar;
    private readonly Func<DesktopLoginFirstGateState>? _accessGate;
    private readonly Func<CancellationToken, Task<AccountQuotaPreflightVerdict>>? _quotaPreflight;
    private readonly IQuickEchoScheduleExecutor _scheduleExecutor;
    private readonly HttpClient _linkHttp;

    public QuickEchoService(
        ApiClient api,
        IQuickEchoLlmClient? llm,
        NotesViewModel notes,
        CalendarViewModel calendar,
        Func<DesktopLoginFirstGateState>? accessGate,
        Func<CancellationToken, Task<AccountQuotaPreflightVerdict>>? quotaPreflight)
        : this(api, llm, notes, calendar, accessGate, quotaPreflight, null, null)
    {
    }

    internal QuickEchoService(
        ApiClient api,
        IQuickEchoLlmClient? llm,
        NotesViewModel notes,
        CalendarViewModel calendar,
        Func<DesktopLoginFirstGateState>? accessGate,
        Func<CancellationToken, Task<AccountQuotaPreflightVerdict>>? quotaPreflight,
        IQuickEchoScheduleExecutor? scheduleExecutor,
        HttpClient? linkHttp)
    {
        _api = api;
        _llm = llm ?? new QuickEchoDispatchLlmClient(api);
        _notes = notes;
        _calendar = calendar;
        _accessGate = accessGate;
        _quotaPreflight = quotaPreflight;
        _scheduleExecutor = scheduleExecutor ?? new QuickEchoDispatchScheduleExecutor(api);
        _linkHttp = linkHttp ?? AppServices.SharedHttp;
    }

    public async Task<QuickEchoTextExecutionResult> ExecuteAsync(
        QuickEchoSlotId slotId,
        string? voiceTranscript,
        string textInput,
        string? inputFallback = null,
        QuickEchoClipboardAttachment? clipboardAttachment = null,
        CancellationToken cancellationToken = default,
        Action<string>? onOutputPartial = null,
        Action? onScheduleActivity = null)
    {
        QuickEchoAccessGate.Require(_accessGate);
        await QuickEchoAccessGate.RequireQuotaAsync(_quotaPreflight, cancellationToken).ConfigureAwait(false);

        var slot = QuickEchoSlotDefinition.SlotFor(slotId);
        var attachment = slot.WantClipboard
            ? await ResolvePendingLinkAsync(clipboardAttachment ?? QuickEchoClipboardAttachment.None, cancellationToken).ConfigureAwait(false)
            : QuickEchoClipboardAttachment.None;
        var spoken = new[] { voiceTranscript, textInput, inputFallback }
            .Select(s => s?.Trim())
            .FirstOrDefault(s => !string.IsNullOrEmpty(s));
        if (spoken is null && !attachment.HasUsableContent) throw new QuickEchoEmptyInputException();

        var traceId = Guid.NewGuid().ToString("N");
        var slotWire = QuickEchoSlotIdWire.ToWire(slotId);
        Logger.Info($"quick_echo_execute slot={slotWire} trace={traceId} clipboard={attachment.KindLogName}");

        if (slot.ExecutionRoute == QuickEchoExecutionRoute.LocalSchedule)
        {
            return await ExecuteScheduleAsync(slot, spoken ?? attachment.PromptText ?? "", traceId, cancellationToken, onScheduleActivity).ConfigureAwait(false);
        }

        QuickEchoPromptSelection prompt;
        string contractLabel = slot.Label;
        string outputMode = "text";
        string translationTarget = "";
        if (slotId == QuickEchoSlotId.EchoGeneral)
        {
            prompt = QuickEchoEchoGeneralPromptAuthority.Resolve();
        }
        else
        {
            var resolved = await _api.QuickEchoExecuteAsync(slotWire, spoken ?? "", AppServices.Coordinator?.Device.Id, null, cancellationToken).ConfigureAwait(false);
            prompt = new QuickEchoPromptSelection(resolved.Resolved.PromptText, resolved.Resolved.PromptVersion, "backend_execute");
            contractLabel = string.IsNullOrEmpty(resolved.Contract.Label) ? slot.Label : resolved.Contract.Label;
            outputMode = string.IsNullOrEmpty(resolved.Resolved.OutputMode) ? outputMode : resolved.Resolved.OutputMode;
            translationTarget = resolved.Resolved.TranslationTarget ?? "";
        }

        var userText = new StringBuilder(spoken ?? "");
        if (slotId == QuickEchoSlotId.TranslateZhEn && translationTarget.Length > 0)
            userText.Append("\n\n目标语言：").Append(translationTarget);
        if (!string.IsNullOrWhiteSpace(attachment.PromptText))
            userText.Append("\n\n参考材料：\n").Append(attachment.PromptText);

        var output = (await _llm.RunTextOnlyAsync(
            new QuickEchoLlmRequest(slotWire, traceId, prompt.Text, userText.ToString().Trim(), attachment.Base64DataUrl),
            cancellationToken,
            onOutputPartial).ConfigureAwait(false)).Trim();
        if (output.Length == 0) throw new QuickEchoProviderTransportException("empty_result", "empty model output");

        FileToNotes(slot, output);
        var insert = slot.Sink == QuickEchoSlotSink.InsertScreen ? StripMarkdownEmphasis(output) : null;
        return new QuickEchoTextExecutionResult(output, contractLabel, prompt.Version, outputMode, insert);
    }

    /// <summary>Drops Markdown bold and italic markers, keeping the text they wrap.</summary>
    public static string StripMarkdownEmphasis(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var result = Regex.Replace(text, @"(\*\*|__)(.+?)\1", "$2", RegexOptions.Singleline);
        return Regex.Replace(result, @"(?<!\*)\*(?!\s)([^*\n]+?)(?<!\s)\*(?!\*)", "$1");
    }

    private async Task<QuickEchoTextExecutionResult> ExecuteScheduleAsync(
        QuickEchoSlotDefinition slot, string transcript, string traceId, CancellationToken ct, Action? onActivity)
    {
        onActivity?.Invoke();
        var prepared = QuickEchoScheduleScene2Pipeline.Prepare(transcript, Scene2FallbackMode.LocalHardcoded);
        var result = await _scheduleExecutor.ExecuteAsync(prepared, traceId, ct).ConfigureAwait(false);
        onActivity?.Invoke();
        if (!result.IsSuccess)
            throw new QuickEchoLlmException("schedule_failed: " + result.UserFacingDetailText, null);

        ApplySchedule(result.TerminalKind, result.CalendarCreatePayload, result.TodoCreatePayload, transcript, traceId);
        foreach (var item in result.ScheduleBatchPayload?.Items ?? [])
            ApplySchedule(item.TerminalKind, item.CalendarCreatePayload, item.TodoCreatePayload, item.SourceClause, traceId + ":" + item.Id);

        // A single item's detail already holds its title; a batch's detail has no title line.
        var output = result.TerminalKind == QuickEchoScheduleTerminalKind.ScheduleBatchPlan
            ? result.UserFacingTitle + "\n" + result.UserFacingDetailText
            : result.UserFacingDetailText;
        return new QuickEchoTextExecutionResult(output.Trim(), slot.Label, prepared.Scene2PromptVersion, "schedule");
    }

    private void ApplySchedule(
        QuickEchoScheduleTerminalKind kind,
        QuickEchoScheduleCalendarPayload? calendar,
        QuickEchoScheduleTodoPayload? todo,
        string transcript,
        string dedupeKey)
    {
        if (kind == QuickEchoScheduleTerminalKind.CalendarCreate && calendar is not null)
        {
            var record = QuickEchoScheduleMutationBridge.ToCalendarUpsertPayload(calendar, dedupeKey);
            _calendar.AppendEvent(record.Title, record.StartAtIso, record.EndAtIso, record.DescriptionText, record.AllDay,
                string.IsNullOrEmpty(record.Location) ? null : record.Location, record.RruleText, record.RecurrenceRule);
        }
        else if (kind == QuickEchoScheduleTerminalKind.TodoCreate && todo is not null)
        {
            var record = QuickEchoScheduleMutationBridge.ToTodoUpsertPayload(todo, transcript ?? "", dedupeKey);
            _calendar.AppendTodo(record.Title, record.ContentText, string.IsNullOrEmpty(record.TimeHintText) ? null : record.TimeHintText);
        }
    }

    private void FileToNotes(QuickEchoSlotDefinition slot, string output)
    {
        if (!slot.StoreToNotes) return;
        // No title given: the notes view model titles the note from its first line.
        switch (slot.NotesBoardRaw)
        {
            case "inspiration":
                _notes.AppendInspiration(output, sourceTag: "quick_echo");
                break;
            case "translation":
                _notes.AppendTranslation(output, sourceTag: "quick_echo");
                break;
            case "todo":
                _notes.AppendTodo(output, sourceTag: "quick_echo");
                break;
            default:
                _notes.AppendNote(output, sourceTag: "quick_echo");
                break;
        }
    }

    /// <summary>
    /// A copied link is fetched and reduced to its text: by the native link_extract library when
    /// present, else by stripping the page's markup here. A failed fetch leaves the link itself.
    /// </summary>
    private async Task<QuickEchoClipboardAttachment> ResolvePendingLinkAsync(QuickEchoClipboardAttachment attachment, CancellationToken ct)
    {
        if (attachment.Kind != QuickEchoClipboardAttachmentKind.WebClipPending || attachment.Url is null) return attachment;
        try
        {
            var html = await _linkHttp.GetStringAsync(attachment.Url, ct).ConfigureAwait(false);
            var kind = LinkExtractNative.Detect(attachment.Url.AbsoluteUri)?.Kind ?? LinkExtractNative.KindGeneric;
            var text = LinkExtractNative.ExtractText(html, attachment.Url.AbsoluteUri, kind) ?? PlainTextOf(html);
            return string.IsNullOrWhiteSpace(text)
                ? attachment
                : QuickEchoClipboardAttachment.FromPlainText("[网页：" + attachment.Url.AbsoluteUri + "]\n\n" + text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn($"quick_echo_link_fetch_failed host={attachment.Host} err={ex.Message}");
            return attachment;
        }
    }

    private static string PlainTextOf(string html)
    {
        var body = Regex.Replace(html, @"<(script|style|noscript)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        body = Regex.Replace(body, "<[^>]+>", " ");
        body = System.Net.WebUtility.HtmlDecode(body);
        return Regex.Replace(body, @"\s+", " ").Trim();
    }
}
