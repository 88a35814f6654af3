using System.Net.Http;
using System.Text.Json;
using PeldeNor.Account;
using PeldeNor.Calendar;
using PeldeNor.Notes;
using Xunit;

namespace PeldeNor.Tests;

[Collection("backend")]
public class NotesCalendarTests(BackendFixture backend)
{
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task NoteEditsArePushedToTheAccount()
    {
        var coordinator = new AccountSyncCoordinator(backend.Http, backend.BaseUrl, new AccountSessionStore(Path.Combine(TestEnvironment.TempDir(), "s.json")));
        await AccountTests.RegisterAsync(backend, coordinator);
        var store = coordinator.NotesStore;
        var notes = new NotesViewModel(store);
        var server = new NotesApiClient(backend.Http, backend.BaseUrl, () => coordinator.Session.AccessTokenOrNull);

        var note = notes.AppendNote("会议纪要\n\n- 第一项", "周会");
        await Until(() => store.PendingRecords().Count == 0);
        notes.SaveEdit(note.NoteId, NoteKind.Memo, new[] { NoteBoardId.Note }, "周会", "改过的内容", starred: true);
        await Until(() => store.PendingRecords().Count == 0);
        var pulled = Assert.Single((await server.SyncAsync(null, 50, "test")).Upserts);
        Assert.Equal((note.NoteId, "改过的内容", true), (pulled.NoteId, pulled.BodyMarkdown, pulled.Starred));

        Assert.True(notes.Delete(note.NoteId));
        await Until(() => store.PendingDeletes().Count == 0);
        var after = await server.SyncAsync(null, 50, "test");
        Assert.Empty(after.Upserts);
        Assert.Equal(note.NoteId, Assert.Single(after.Deletes).NoteId);
        Assert.Empty(notes.VisibleItems());

        // The answer to an older push keeps a newer edit pending, so that edit is pushed next.
        var local = new NotesLocalStore(Path.Combine(TestEnvironment.TempDir(), "notes.json"));
        var draft = local.Upsert(null, NoteKind.Memo, new[] { NoteBoardId.Note }, "周会", "初稿");
        local.Upsert(draft.NoteId, NoteKind.Memo, new[] { NoteBoardId.Note }, "周会", "定稿");
        Assert.True(local.TryConfirmServerUpsert(draft, local.BindGeneration));
        Assert.Equal("定稿", Assert.Single(local.PendingRecords()).BodyMarkdown);
    }

    [Fact]
    public async Task ACompletedTodoStaysCompletedAfterItsPushAndOnASecondDevice()
    {
        var coordinator = new AccountSyncCoordinator(backend.Http, backend.BaseUrl, new AccountSessionStore(Path.Combine(TestEnvironment.TempDir(), "s.json")));
        var phone = await AccountTests.RegisterAsync(backend, coordinator);
        var store = coordinator.NotesStore;
        var notes = new NotesViewModel(store);
        var todo = notes.AppendTodo("交周报", "交周报");
        await Until(() => store.PendingRecords().Count == 0);

        notes.ToggleCompleted(todo.NoteId);
        await Until(() => store.PendingRecords().Count == 0);
        Assert.True(notes.Find(todo.NoteId)!.Completed);

        var second = new AccountSyncCoordinator(backend.Http, backend.BaseUrl, new AccountSessionStore(Path.Combine(TestEnvironment.TempDir(), "s.json")));
        var login = new LoginViewModel(second) { Phone = phone, Password = "secret123" };
        Assert.True(await login.SubmitLoginAsync(), login.ErrorText);
        await second.RefreshAllAsync();
        Assert.True(Assert.Single(second.NotesStore.Snapshot(), n => n.NoteId == todo.NoteId).Completed);
    }

    [Fact]
    public void BoardFilterAndSearchOrder()
    {
        var dir = TestEnvironment.TempDir();
        var notes = new NotesViewModel(new NotesLocalStore(Path.Combine(dir, "notes.json"), dir));
        var older = notes.AppendTodo("买牛奶", "买牛奶");
        Thread.Sleep(5);
        var done = notes.AppendTodo("交周报", "交周报");
        notes.ToggleCompleted(done.NoteId);
        Thread.Sleep(5);
        var newer = notes.AppendTodo("订机票", "订机票");
        notes.AppendInspiration("做一个桌面宠物", "灵感一则");
        notes.AppendNote("牛奶涨价了", "随记");

        notes.SelectedBoard = NotesViewModel.FilterBoard.Todo;
        Assert.Equal(new[] { newer.NoteId, older.NoteId, done.NoteId }, notes.VisibleItems().Select(n => n.NoteId));
        notes.SelectedBoard = NotesViewModel.FilterBoard.Inspiration;
        Assert.Equal("灵感一则", Assert.Single(notes.VisibleItems()).Title);
        notes.SelectedBoard = NotesViewModel.FilterBoard.All;
        notes.SearchText = "牛奶";
        // An open todo floats above the newer memo on every board.
        Assert.Equal(new[] { "买牛奶", "随记" }, notes.VisibleItems().Select(n => n.Title));
        Assert.Equal(1, notes.BoardCount(NotesViewModel.FilterBoard.Note));
    }

    [Fact]
    public void EditorSavesAnEventOntoItsDayAndTodosToggle()
    {
        var dir = TestEnvironment.TempDir();
        var store = new CalendarLocalStore(dir, dir);
        var editor = CalendarEventEditorViewModel.ForNew(new DateOnly(2026, 12, 15));
        editor.Title = "评审会";
        editor.StartAt = new DateTime(2026, 12, 15, 14, 0, 0);
        editor.EndAt = new DateTime(2026, 12, 15, 15, 0, 0);
        var saved = editor.Save(store);
        Assert.Equal(saved.EventId, Assert.Single(store.EventsOn(new DateOnly(2026, 12, 15))).EventId);
        Assert.Empty(store.EventsOn(new DateOnly(2026, 12, 16)));
        Assert.Equal("manual", saved.SourceTag);

        var todo = new CalendarViewModel(store).AppendTodo("写总结", "年底前");
        Assert.True(store.ToggleTodo(todo.TodoId)!.Completed);
        Assert.Empty(store.Todos(includeCompleted: false));
        Assert.False(store.ToggleTodo(todo.TodoId)!.Completed);
        Assert.True(store.DeleteTodo(todo.TodoId));
        Assert.Empty(store.Todos());

        // An event stored in UTC keeps its instant when the editor saves it unchanged.
        var imported = store.UpsertEvent(null, "导入", "", "2026-12-15T06:00:00Z", "2026-12-15T07:00:00Z");
        var resaved = CalendarEventEditorViewModel.ForExisting(imported).Save(store);
        Assert.Equal(DateTimeOffset.Parse(imported.StartAtIso), DateTimeOffset.Parse(resaved.StartAtIso));

        // Records of the old per-kind files go to the first account bound, not to every account.
        var baseDir = TestEnvironment.TempDir();
        File.WriteAllText(Path.Combine(baseDir, "calendar-events.json"), JsonSerializer.Serialize(new[] { imported }));
        var scoped = new CalendarLocalStore(null, baseDir);
        scoped.Bind("a");
        Assert.Single(scoped.Events());
        scoped.Bind("b");
        Assert.Empty(scoped.Events());
    }

    [Fact]
    public void RecurringSeriesExpandOverAWindow()
    {
        var start = new DateTimeOffset(2026, 12, 7, 9, 0, 0, TimeSpan.FromHours(8));
        var windowStart = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.FromHours(8));
        var windowEnd = windowStart.AddDays(31);
        var weekly = CalendarRecurringRuleHelper.ExpandOccurrences("FREQ=WEEKLY;BYDAY=MO,WE", null, start, start.AddHours(1), windowStart, windowEnd);
        Assert.Equal(new[] { 7, 9, 14, 16, 21, 23, 28, 30 }, weekly.Select(o => o.Start.Day));
        var daily = CalendarRecurringRuleHelper.ExpandOccurrences("FREQ=DAILY;INTERVAL=10", null, start, start.AddHours(1), windowStart, windowEnd);
        Assert.Equal(new[] { 7, 17, 27 }, daily.Select(o => o.Start.Day));
        Assert.All(daily, o => Assert.Equal(TimeSpan.FromHours(1), o.End - o.Start));
        // A series from years back still reaches the window, and a month-end series keeps its day.
        var yearsBack = start.AddYears(-3);
        Assert.Equal(31, CalendarRecurringRuleHelper.ExpandOccurrences("FREQ=DAILY", null, yearsBack, yearsBack.AddHours(1), windowStart, windowEnd).Count);
        var monthEnd = new DateTimeOffset(2026, 1, 31, 9, 0, 0, TimeSpan.FromHours(8));
        Assert.Equal(31, Assert.Single(CalendarRecurringRuleHelper.ExpandOccurrences("FREQ=MONTHLY", null, monthEnd, monthEnd.AddHours(1), windowStart, windowEnd)).Start.Day);
    }

    [Fact]
    public void RecurringRuleTexts()
    {
        Assert.Equal("FREQ=WEEKLY;BYDAY=MO,FR", CalendarRecurringRuleHelper.CanonicalRuleText("freq=weekly;byday=MO,FR"));
        Assert.Null(CalendarRecurringRuleHelper.Parse("not a rule"));
        Assert.Equal("每周一、周五", CalendarRecurringRuleHelper.LocalizedText("FREQ=WEEKLY;BYDAY=MO,FR"));
        Assert.Equal("每2天", CalendarRecurringRuleHelper.LocalizedText("FREQ=DAILY;INTERVAL=2"));
        Assert.Equal("单次例外", CalendarRecurringRuleHelper.LocalizedText("FREQ=DAILY", "series_exception"));
    }

    [Fact]
    public void AllDayRangesSnapToWholeDays()
    {
        var offset = TimeSpan.FromHours(8);
        var (start, end) = CalendarAllDayBoundary.NormalizeRequestRange(
            new DateTimeOffset(2026, 3, 1, 10, 0, 0, offset), new DateTimeOffset(2026, 3, 1, 9, 0, 0, offset), true, "local_manual", "manual");
        Assert.Equal((new DateTimeOffset(2026, 3, 1, 0, 0, 0, offset), new DateTimeOffset(2026, 3, 2, 0, 0, 0, offset)), (start, end));
        var timed = CalendarAllDayBoundary.NormalizeRequestRange(
            new DateTimeOffset(2026, 3, 1, 10, 0, 0, offset), new DateTimeOffset(2026, 3, 1, 9, 0, 0, offset), false, "", "voice");
        Assert.Equal(TimeSpan.FromHours(1), timed.EndAt - timed.StartAt);
        var cover = CalendarAllDayBoundary.CoverageInterval(
            new DateTimeOffset(2026, 3, 1, 22, 0, 0, offset), new DateTimeOffset(2026, 3, 3, 0, 0, 0, offset), false, "", "voice");
        Assert.Equal(2, (cover.EndExclusiveDay - cover.StartDay).Days);
    }

    [Fact]
    public void PlainTextOfMarkdown()
    {
        var text = NotesLocalStore.DerivePlainText("# 标题\n\n- **要点** 一\n- 见 [链接](https://a.example)\n\n```\ncode\n```", Array.Empty<NoteAttachmentRefInput>());
        Assert.Contains("标题", text);
        Assert.Contains("• 要点 一", text);
        Assert.Contains("见 链接", text);
        Assert.DoesNotContain("code", text);
        Assert.DoesNotContain("#", text);
    }

    [Fact]
    public async Task PullsOfTwoPagesAreAppliedAndAShrinkingSnapshotIsHeld()
    {
        static AccountNoteRecordView Note(int i) => new($"n{i}", NoteKind.Memo, new[] { NoteBoardId.Note }, NoteBoardId.Note,
            Array.Empty<NoteBoardId>(), null, "voice", "", $"笔记{i}", "正文", "正文", Array.Empty<NoteAttachmentView>(),
            false, false, null, "", "", "", i, i, null, 1);
        var notesPages = new Dictionary<string, object>
        {
            [""] = new AccountNotesSyncResponse(new NotesSyncCursor("", "c1", true), new NotesSyncSnapshot(true, 0),
                Enumerable.Range(0, 30).Select(Note).ToList(), Array.Empty<NotesSyncDeletedRecord>()),
            ["c1"] = new AccountNotesSyncResponse(new NotesSyncCursor("c1", "c2", false), new NotesSyncSnapshot(false, 0),
                new[] { Note(30) }, new[] { new NotesSyncDeletedRecord("n0", 5, 2) }),
        };
        var dir = TestEnvironment.TempDir();
        var notes = new NotesLocalStore(Path.Combine(dir, "notes.json"), dir);
        var http = new HttpClient(new JsonHandler(q => JsonSerializer.Serialize(notesPages[Cursor(q)])));
        await new NotesSyncEngine(new NotesApiClient(http, "http://127.0.0.1:9"), notes, "d").RefreshAsync();
        Assert.Equal(30, notes.Snapshot().Count);
        Assert.DoesNotContain(notes.Snapshot(), n => n.NoteId == "n0");
        Assert.Equal("c2", notes.SyncCursor);

        // A full snapshot, sent when the cursor can no longer be resumed, drops a note gone from it.
        notesPages["c2"] = new AccountNotesSyncResponse(new NotesSyncCursor("", "c3", false), new NotesSyncSnapshot(true, 0),
            Enumerable.Range(2, 29).Select(Note).ToList(), Array.Empty<NotesSyncDeletedRecord>());
        await new NotesSyncEngine(new NotesApiClient(http, "http://127.0.0.1:9"), notes, "d").RefreshAsync();
        Assert.DoesNotContain(notes.Snapshot(), n => n.NoteId == "n1");
        Assert.Equal(29, notes.Snapshot().Count);

        // A later full snapshot with most notes gone is held back once, as a suspicious bulk drop.
        Assert.False(notes.TryApplySyncedSnapshot(new[] { Note(1) }, "c3", notes.BindGeneration));
        Assert.Equal(29, notes.Snapshot().Count);

        static AccountCalendarEventRecord Event(string id) => new(id, "会", "", "2026-12-15T10:00:00+08:00", "2026-12-15T11:00:00+08:00",
            false, "", "confirmed", "manual", null!, "");
        var calendarPages = new Dictionary<string, AccountCalendarSyncResponse>
        {
            [""] = new("k1", true, new[] { Event("e1") }, Array.Empty<AccountCalendarTodoRecord>(), Array.Empty<string>(), Array.Empty<string>()),
            ["k1"] = new("k2", false, new[] { Event("e2") }, Array.Empty<AccountCalendarTodoRecord>(), new[] { "e1" }, Array.Empty<string>()),
        };
        var calendar = new CalendarLocalStore(dir, dir);
        var calendarHttp = new HttpClient(new JsonHandler(q => JsonSerializer.Serialize(calendarPages[Cursor(q)])));
        await new CalendarSyncEngine(new CalendarApiClient(calendarHttp, "http://127.0.0.1:9"), calendar, "d").RefreshAsync();
        Assert.Equal("e2", Assert.Single(calendar.Events()).EventId);
        Assert.Equal("k2", calendar.SyncCursor);
    }

    private static string Cursor(string pathAndQuery) =>
        System.Web.HttpUtility.ParseQueryString(new Uri("http://x" + pathAndQuery).Query)["cursor"] ?? "";
}
