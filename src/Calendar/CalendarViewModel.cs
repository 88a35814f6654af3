using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PeldeNor.Calendar;

/// <summary>
/// CalendarViewModel · CalendarView 的状态持有者
///
/// 状态：
///   - SelectedDay：当前展示日（CalendarView 顶部主标题）
///   - EventsForSelectedDay：当天事件列表（CalendarView 主区）
///   - Todos：可见待办（CalendarView 卡片 + 复选框）
///
/// 数据来源：CalendarLocalStore（磁盘持久化）。
/// 用法：
///   var vm = new CalendarViewModel();
///   vm.SelectToday();
///   foreach (var ev in vm.EventsForSelectedDay()) { ... }
/// </summary>
public sealed class CalendarViewModel
{
    private readonly CalendarLocalStore _store;

    /// <summary>
    /// Set to the local date when the object is created. It does not move forward past midnight
    /// unless SelectToday is called.
    /// </summary>
    public DateOnly SelectedDay { get; set; } = DateOnly.FromDateTime(DateTime.Now);
    public bool ShowCompletedTodos { get; set; } = true;

    /// <summary>
    /// With no store passed in, one is built with both constructor arguments null.
    /// </summary>
    public CalendarViewModel(CalendarLocalStore? store = null)
    {
        _store = store ?? new CalendarLocalStore(null, null);
    }

    // ------------------------------------------------------------ 读

    public IReadOnlyList<AccountCalendarEventRecord> EventsForSelectedDay()
        => _store.EventsOn(SelectedDay);

    public IReadOnlyList<AccountCalendarEventRecord> AllEvents()
        => _store.Events();

    public IReadOnlyList<AccountCalendarTodoRecord> Todos()
        => _store.Todos(ShowCompletedTodos);

    /// <summary>
    /// Covers the whole calendar month, both ends included. For February 2024 that is the 1st to
    /// the 29th, since DaysInMonth returns 29.
    /// </summary>
    public IReadOnlyDictionary<DateOnly, IReadOnlyList<AccountCalendarEventRecord>> EventsGroupedForMonth(int year, int month)
    {
        var start = new DateOnly(year, month, 1);
        var end = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        return _store.EventsGroupedByDay(start, end);
    }

    // ------------------------------------------------------------ 写（供新建浮层/语音入口）

    /// <summary>
    /// 写一条事件。语音语义解析不属于本类——解析由 QuickEcho 的语音链路产出，
    /// 这里只落库。
    /// </summary>
    public AccountCalendarEventRecord AppendEvent(
        string title,
        string startAtIso,
        string endAtIso,
        string description = "",
        bool allDay = false,
        string? location = null,
        string? rruleText = null,
        JsonElement? recurrenceRule = null)
        => _store.UpsertEvent(
            eventId: null,
            title: title,
            descriptionText: description,
            startAtIso: startAtIso,
            endAtIso: endAtIso,
            allDay: allDay,
            location: location,
            sourceTag: "voice",
            status: "confirmed",
            rruleText: string.IsNullOrEmpty(rruleText) ? null : rruleText,
            recurrenceRule: recurrenceRule);

    public AccountCalendarTodoRecord AppendTodo(string title, string contentText = "", string? timeHintText = null)
        => _store.UpsertTodo(
            todoId: null,
            title: title,
            contentText: contentText,
            timeHintText: timeHintText,
            completed: false,
            sourceTag: "voice");

    /// <summary>
    /// Returns whatever the store returns, which may be null.
    /// </summary>
    public AccountCalendarTodoRecord? ToggleTodo(string todoId) => _store.ToggleTodo(todoId);

    /// <summary>
    /// The boolean result comes straight from the store's delete.
    /// </summary>
    public bool DeleteEvent(string eventId) => _store.DeleteEvent(eventId);

    public bool DeleteTodo(string todoId) => _store.DeleteTodo(todoId);

    public void SelectDay(DateOnly day) => SelectedDay = day;

    public void SelectToday() => SelectedDay = DateOnly.FromDateTime(DateTime.Now);
}
