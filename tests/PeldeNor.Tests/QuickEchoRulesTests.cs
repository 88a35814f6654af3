using PeldeNor.Network;
using PeldeNor.QuickEcho;
using Xunit;

namespace PeldeNor.Tests;

[Collection("backend")]
public class QuickEchoRulesTests(BackendFixture backend)
{
    private static QuickEchoSchedulePreparedContext Prepared(string transcript) =>
        QuickEchoScheduleScene2Pipeline.Prepare(transcript, Scene2FallbackMode.LocalHardcoded,
            new DateTimeOffset(2026, 12, 9, 9, 0, 0, TimeSpan.FromHours(8)), TimeZoneInfo.CreateCustomTimeZone("p8", TimeSpan.FromHours(8), "p8", "p8"));

    [Fact]
    public void AbsoluteDatesExpandAgainstTheLocalNow()
    {
        var now = new DateTimeOffset(2026, 12, 9, 12, 0, 0, TimeSpan.Zero);
        var local = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local).Date;
        var tomorrow = local.AddDays(1);
        var result = TemporalAbsoluteDateExpander.Expand("明儿下午开会，大后天交稿", now);
        Assert.Equal($"{tomorrow.Year}年{tomorrow.Month}月{tomorrow.Day}日下午开会", result.ExpandedText.Split('，')[0]);
        Assert.Equal(2, result.Replacements.Count);
        Assert.False(result.SkippedByRecurringGuard);
        Assert.Equal("当前日期和以后日程", TemporalAbsoluteDateExpander.Expand("当前日期和以后日程", now).ExpandedText);
        Assert.EndsWith("月一起去", TemporalAbsoluteDateExpander.Expand("下个月一起去", now).ExpandedText);
        var weekly = TemporalAbsoluteDateExpander.Expand("每周三下午开会", now);
        Assert.True(weekly.SkippedByRecurringGuard);
        Assert.Equal("每周三下午开会", weekly.ExpandedText);
    }

    [Fact]
    public void ClockMentionsWithDayparts()
    {
        Assert.Equal(new QuickEchoClockMention(15, 30, true), QuickEchoScheduleClockParser.ExtractClockMention("下午三点半开会"));
        Assert.Equal(new QuickEchoClockMention(9, 15, false), QuickEchoScheduleClockParser.ExtractClockMention("9点15分出发"));
        Assert.Equal(new QuickEchoClockMention(23, 45, false), QuickEchoScheduleClockParser.ExtractClockMention("二十三点四十五分提醒我"));
        Assert.Equal(new QuickEchoClockMention(0, 0, true), QuickEchoScheduleClockParser.ExtractClockMention("凌晨十二点"));
        Assert.Equal(25, QuickEchoScheduleClockParser.ParseChineseNumber("二十五"));
        Assert.Null(QuickEchoScheduleClockParser.ExtractClockMention("找时间聊聊"));
    }

    [Fact]
    public void ToolCallsParseRepairOrFallBack()
    {
        var prepared = Prepared("明天上午十点和老王开会");
        Assert.Contains("明天", prepared.RawTranscript);
        Assert.Contains(prepared.ExpandedTranscript, prepared.ModelInputText);
        Assert.False(string.IsNullOrEmpty(prepared.SystemPromptText));

        var ok = QuickEchoScheduleProviderRepair.ParseProviderExecution(
            new[] { new QuickEchoProviderToolCall("1", "calendar_create", "{\"title\":\"和老王开会\",\"startAtIso\":\"2026-12-10T10:00:00+08:00\"}") }, "", prepared);
        Assert.Equal(QuickEchoScheduleTerminalKind.CalendarCreate, ok!.TerminalKind);
        Assert.Equal("2026-12-10T11:00:00+08:00", ok.CalendarCreatePayload.EndAtIso);

        var bad = QuickEchoScheduleStructuredPayloadAdapter.Adapt(
            new[] { new QuickEchoProviderToolCall("1", "calendar_create", "{\"title\":\"x\",\"startAtIso\":\"明天\"}") }, "", prepared, "provider_tools");
        Assert.False(bad.IsSuccess);
        Assert.True(QuickEchoScheduleProviderRepair.IsRepairable(bad));
        Assert.Equal("calendar_create:tool_contract_invalid", QuickEchoScheduleProviderRepair.NormalizeRepairReason(bad, "calendar_create"));
        Assert.Contains("calendar_create:tool_contract_invalid", QuickEchoScheduleProviderRepair.BuildPatchedSystemPrompt("基础提示", "calendar_create:tool_contract_invalid"));
        Assert.False(QuickEchoScheduleProviderRepair.IsRepairable(ok));

        var batch = QuickEchoScheduleProviderRepair.ParseProviderExecution(new[] { new QuickEchoProviderToolCall("2", "schedule_batch_plan",
            "{\"items\":[{\"targetKind\":\"todo\",\"title\":\"买花\"},{\"targetKind\":\"calendar\",\"title\":\"聚餐\",\"startAtIso\":\"2026-12-12T19:00:00+08:00\"},{\"targetKind\":\"calendar\"}]}") }, "", prepared);
        Assert.Equal(new[] { QuickEchoScheduleTerminalKind.TodoCreate, QuickEchoScheduleTerminalKind.CalendarCreate, QuickEchoScheduleTerminalKind.Rejected },
            batch!.ScheduleBatchPayload.Items.Select(i => i.TerminalKind));
        Assert.Equal("买花 等 3 项", batch.UserFacingTitle);

        var fallback = QuickEchoScheduleProviderRepair.BuildTodoFallbackExecution(prepared);
        Assert.Equal("和老王开会", fallback.TodoCreatePayload.Title);
    }

    [Fact]
    public void SurfaceTextsAndFailureMessages()
    {
        var detail = QuickEchoScheduleSurfaceFormatter.DetailText(new QuickEchoScheduleCalendarPayload("晨跑", "2026-12-10T07:00:00+08:00", "2026-12-10T08:00:00+08:00", false, "FREQ=DAILY"));
        Assert.StartsWith("已加入日程。\n晨跑\n", detail);
        Assert.EndsWith("每天", detail);
        Assert.Equal("时间待确认", QuickEchoScheduleSurfaceFormatter.DetailText((QuickEchoScheduleCalendarPayload?)null));
        Assert.Equal("已加入待办。\n买花\n周末", QuickEchoScheduleSurfaceFormatter.DetailText(new QuickEchoScheduleTodoPayload("买花", null, null, "周末")));

        Assert.Equal("回声 当前缺少已发布提示词，请先同步后台配置。", QuickEchoFailureMessageMapper.Map(new ApiError("x", ApiErrorKind.ClientError4xx, 422, "QUICK_ECHO_FIXED_PROMPT_EMPTY"), "回声"));
        Assert.Equal("回声 这次没有返回内容，再试一次。",
            QuickEchoFailureMessageMapper.Map(new QuickEchoLlmException("all", new QuickEchoProviderTransportException("empty_result", "e")), "回声"));
        Assert.Equal("回声 这次没有完成，我们再试一次。", QuickEchoFailureMessageMapper.Map(new InvalidOperationException(), "回声"));
        Assert.Equal("重点和强调，* 不是强调", QuickEchoService.StripMarkdownEmphasis("**重点**和*强调*，* 不是强调"));
    }

    [Fact]
    public async Task PromptAndRuntimeBundlesSyncIntoTheirFolders()
    {
        var api = new ApiClient(backend.Http, backend.BaseUrl);
        var dir = TestEnvironment.TempDir();
        var prompts = new PromptBundleStore(dir);
        Assert.Equal("seed-v1", prompts.StandardPrompt()!.PromptVersion);
        var synced = await prompts.ForceSyncAsync(api, "device", "test");
        Assert.Equal("standin-1", synced.PromptVersion);
        Assert.Equal("standin-1", new PromptBundleStore(dir).StandardPrompt()!.PromptVersion);
        Assert.StartsWith("加入日程", new PromptBundleStore(dir).Scene2PromptText());

        var runtime = new QuickEchoRuntimeBundleStore(dir);
        await runtime.EnsureFreshInBackground(api, "test");
        var bundle = runtime.CurrentBundle();
        Assert.Equal("standin-chat", bundle!.ModelRuntime.ModelAlias);
        var again = await api.FetchQuickEchoRuntimeBundleAsync(bundle.BundleHash);
        Assert.True(again.NotModified);
        Assert.Equal(bundle.BundleHash, new QuickEchoRuntimeBundleStore(dir).CurrentBundle()!.BundleHash);
    }
}
