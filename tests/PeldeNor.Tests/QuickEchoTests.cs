using System.Net;
using System.Net.Http;
using System.Text;
using PeldeNor.Account;
using PeldeNor.Calendar;
using PeldeNor.Network;
using PeldeNor.Notes;
using PeldeNor.QuickEcho;
using Xunit;

namespace PeldeNor.Tests;

/// <summary>A model of the test that calls calendar_create with the given arguments.</summary>
internal sealed class ToolCallingModel(string arguments) : HttpMessageHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new
            {
                choices = new[] { new { message = new { content = "", tool_calls = new[] { new { id = "c1", type = "function", function = new { name = "calendar_create", arguments } } } } } },
            }), Encoding.UTF8, "application/json"),
        });
}

[Collection("backend")]
public class QuickEchoTests
{
    private readonly BackendFixture _backend;
    private readonly AccountSyncCoordinator _coordinator;
    private readonly NotesViewModel _notes;
    private readonly CalendarLocalStore _calendar;
    private readonly ApiClient _api;

    public QuickEchoTests(BackendFixture backend)
    {
        _backend = backend;
        Environment.SetEnvironmentVariable("LORMETRO_LLM_ENDPOINT_URL", backend.BaseUrl + "/v1/chat/completions");
        _coordinator = new AccountSyncCoordinator(backend.Http, backend.BaseUrl, new AccountSessionStore(Path.Combine(TestEnvironment.TempDir(), "s.json")));
        AccountTests.RegisterAsync(backend, _coordinator).GetAwaiter().GetResult();
        var dir = TestEnvironment.TempDir();
        _notes = new NotesViewModel(new NotesLocalStore(Path.Combine(dir, "notes.json"), dir));
        _calendar = new CalendarLocalStore(dir, dir);
        _api = new ApiClient(backend.Http, backend.BaseUrl, () => _coordinator.Session.AccessTokenOrNull, ct => _coordinator.ForceRefreshTokenAsync(ct));
    }

    private QuickEchoService Service(IQuickEchoScheduleExecutor? executor = null, Func<DesktopLoginFirstGateState>? gate = null) =>
        new(_api, null, _notes, new CalendarViewModel(_calendar), gate, _ => Task.FromResult(AccountQuotaPreflightVerdict.Allowed), executor, _backend.Http);

    [Fact]
    public async Task TranslateResolvesItsPromptStreamsFilesAndInserts()
    {
        var partials = new List<string>();
        var result = await Service().ExecuteAsync(QuickEchoSlotId.TranslateZhEn, "今天天气很好", "", onOutputPartial: partials.Add);
        Assert.Contains("今天天气很好", result.OutputText);
        Assert.Contains("目标语言：en", result.OutputText);
        Assert.True(partials.Count > 1);
        Assert.Equal(result.OutputText, partials[^1]);
        Assert.Equal("insert", result.OutputMode);
        Assert.Equal(result.OutputText, result.ShortcutInsertText);
        _notes.SelectedBoard = NotesViewModel.FilterBoard.Translation;
        Assert.Equal(result.OutputText, Assert.Single(_notes.VisibleItems()).BodyMarkdown);
    }

    [Fact]
    public async Task EchoGeneralAnswersWithTheClipboardAndInspirationIsFiled()
    {
        var echo = await Service().ExecuteAsync(QuickEchoSlotId.EchoGeneral, "总结一下", "",
            clipboardAttachment: QuickEchoClipboardAttachment.FromPlainText("材料正文：季度营收增长"));
        Assert.Contains("季度营收增长", echo.OutputText);
        Assert.Equal(QuickEchoEchoGeneralPromptAuthority.Resolve().Version, echo.PromptVersion);
        Assert.Equal(echo.OutputText, echo.ShortcutInsertText);

        var idea = await Service().ExecuteAsync(QuickEchoSlotId.InspirationNote, null, "做一个会眨眼的宠物");
        Assert.Null(idea.ShortcutInsertText);
        _notes.SelectedBoard = NotesViewModel.FilterBoard.Inspiration;
        Assert.Contains("做一个会眨眼的宠物", Assert.Single(_notes.VisibleItems()).BodyMarkdown);
        _notes.SelectedBoard = NotesViewModel.FilterBoard.Note;
        Assert.Single(_notes.VisibleItems());
    }

    [Fact]
    public async Task ScheduleFromSpeechBecomesAnEventOrFallsBackToATodo()
    {
        var start = DateTimeOffset.Now.Date.AddDays(1).AddHours(15);
        var model = new ToolCallingModel($"{{\"title\":\"项目评审\",\"startAtIso\":\"{start:yyyy-MM-ddTHH:mm:sszzz}\"}}");
        var executor = new QuickEchoDispatchScheduleExecutor(_api, new QuickEchoProviderTransport(new HttpClient(model)));
        var result = await Service(executor).ExecuteAsync(QuickEchoSlotId.ScheduleTodo, "明天下午三点项目评审", "");
        Assert.StartsWith("已加入日程。\n项目评审\n", result.OutputText);
        var ev = Assert.Single(_calendar.Events());
        Assert.Equal(("项目评审", start), (ev.Title, DateTimeOffset.Parse(ev.StartAtIso)));
        Assert.Single(_calendar.EventsOn(DateOnly.FromDateTime(start)));

        // The stand-in model calls no tool: after two attempts the sentence is kept as a todo.
        await Service().ExecuteAsync(QuickEchoSlotId.ScheduleTodo, "记得给妈妈打电话", "");
        Assert.Equal("给妈妈打电话", Assert.Single(_calendar.Todos()).Title);
    }

    [Fact]
    public async Task EmptyInputBlockedLoginAndEmptyCustomPrompt()
    {
        await Assert.ThrowsAsync<QuickEchoEmptyInputException>(() => Service().ExecuteAsync(QuickEchoSlotId.PreciseInput, " ", ""));
        var blocked = await Assert.ThrowsAsync<QuickEchoLoginRequiredException>(() =>
            Service(gate: () => new DesktopLoginFirstGateState(DesktopLoginFirstPhase.SignedOut)).ExecuteAsync(QuickEchoSlotId.PreciseInput, "x", ""));
        Assert.Equal(DesktopLoginFirstPhase.SignedOut, blocked.Gate.Phase);
        var empty = await Assert.ThrowsAsync<ApiError>(() => Service().ExecuteAsync(QuickEchoSlotId.CustomSlot2, "x", ""));
        Assert.True(QuickEchoFailureMessageMapper.IsSettingsFixable(empty));
        Assert.Equal("个性化2 还没有配置提示词，请先在设置里补上。", QuickEchoFailureMessageMapper.Map(empty, "个性化2"));
    }
}
