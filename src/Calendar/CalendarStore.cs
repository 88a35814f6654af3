using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using PeldeNor.Account;
using PeldeNor.AppLifecycle;
using PeldeNor.Localization;
using PeldeNor.Util;

namespace PeldeNor.Calendar;

public sealed class CalendarStore : INotifyPropertyChanged
{
    /// <summary>
    /// Backs IsLoading; it stays true while RefreshFromBackendAsync runs, so an overlapping call
    /// returns at once.
    /// </summary>
    private bool _isLoading;
    private readonly CalendarLocalStore _local;
    /// <summary>
    /// Only HandleLocalStoreChanged reads this flag, so Changed notifications raised while Events
    /// is being rebuilt are dropped instead of starting a nested reload.
    /// </summary>
    private bool _reloading; // re-entrancy guard for local reload

    /// <summary>
    /// Builds its own store instance for callers that don't supply one.
    /// </summary>
    public CalendarStore() : this(new CalendarLocalStore()) { }

    /// <summary>
    /// Used only for the weekday and month-year texts; the other titles format with the current
    /// culture.
    /// </summary>
    private static readonly CultureInfo ZhCn = CultureInfo.GetCultureInfo("zh-CN");

    /// <summary>
    /// Always the first day of a month, because the VisibleMonth setter normalizes every
    /// assignment.
    /// </summary>
    private DateTime _visibleMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    private DateTime _selectedDate = DateTime.Today.Date;

    private string _statusText = string.Empty;

    /// <summary>
    /// In-memory projection of the store's events; each item's PropertyChanged is wired through
    /// HandleEventsChanged.
    /// </summary>
    public ObservableCollection<CalendarEventModel> Events { get; } = new();

    public ObservableCollection<AccountCalendarTodoRecord> Todos { get; } = new();

    public ObservableCollection<CalendarEventModel> SelectedDateEvents { get; } = new();

    public CalendarStore(CalendarLocalStore local)
    {
        _local = local;
        // Attached before the first load so that every projected model gets its PropertyChanged
        // subscription.
        Events.CollectionChanged += HandleEventsChanged;
        LoadFromLocal();
        RefreshSelectedDateEvents();

        // Listen to local store change events
        _local.Changed += HandleLocalStoreChanged;
    }

    /// <summary>
    /// Ignored while a projection is already running; otherwise it triggers a full reload without
    /// seeding.
    /// </summary>
    private void HandleLocalStoreChanged()
    {
        if (_reloading) return;
        // Dispatch to main thread if needed
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // CheckAccess is false off the UI thread, and BeginInvoke queues the reload to run later.
        // With no running Application it reloads inline.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(ReloadFromLocal));
        }
        else
        {
            ReloadFromLocal();
        }
    }

    public CalendarLocalStore Local => _local;

    private void LoadFromLocal()
    {
        // Seeding is requested only here, on the first load from the constructor.
        ProjectFromLocal(seedIfEmpty: true);
    }

    public void ReloadFromLocal()
    {
        ProjectFromLocal(seedIfEmpty: false);
        RefreshSelectedDateEvents();
    }

    private void ProjectFromLocal(bool seedIfEmpty)
    {
        // Cleared in finally so a throwing projection can't leave store notifications ignored
        // forever.
        _reloading = true;
        try
        {
            ProjectFromLocalCore(seedIfEmpty);
        }
        finally
        {
            _reloading = false;
        }
    }

    private void ProjectFromLocalCore(bool seedIfEmpty)
    {
        // Detach any prior CalendarEventModel subscriptions before wiping.
        foreach (var old in Events)
        {
            // Clear raises a Reset with no OldItems, so HandleEventsChanged can't unsubscribe
            // these; without this step the discarded models would keep triggering refreshes.
            old.PropertyChanged -= HandleEventChanged;
        }
        Events.Clear();

        // Build linked todo count per event
        var todoRecords = _local.Todos(includeCompleted: true);
        var linkedCounts = new Dictionary<string, int>();
        foreach (var todo in todoRecords)
        {
            if (!todo.Completed && !string.IsNullOrEmpty(todo.LinkedEventId))
            {
                linkedCounts.TryGetValue(todo.LinkedEventId, out var c);
                linkedCounts[todo.LinkedEventId] = c + 1;
            }
        }

        // Project events from records (all historical events)
        var eventRecords = _local.Events();
        foreach (var record in eventRecords)
        {
            // A record whose start or end fails to parse is skipped, so it never appears in Events
            // or in per-day agenda results.
            if (DateTime.TryParse(record.StartAtIso, out var s) &&
                DateTime.TryParse(record.EndAtIso, out var e))
            {
                // Each Add raises CollectionChanged, which subscribes to the model and refreshes
                // the grid and agenda once per item.
                Events.Add(new CalendarEventModel
                {
                    Id = record.EventId,
                    Title = record.Title,
                    StartAt = s,
                    EndAt = e,
                    IsAllDay = record.AllDay,
                    Source = record.SourceTag,
                    LinkedTodoCount = linkedCounts.TryGetValue(record.EventId, out var c) ? c : 0
                });
            }
        }

        // The seed goes into Events only; nothing is written to the local store.
        if (seedIfEmpty && Events.Count == 0)
        {
            SeedLocalEvents();
        }

        Todos.Clear();
        foreach (var todo in todoRecords) Todos.Add(todo);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public DateTime VisibleMonth
    {
        get => _visibleMonth;
        private set
        {
            // A value on the 17th of a month is stored as the 1st. MonthTitle and MonthCells are
            // computed, so they are notified by hand.
            var normalized = FirstDayOfMonth(value);
            if (SetField(ref _visibleMonth, normalized))
            {
                OnPropertyChanged(nameof(MonthTitle));
                OnPropertyChanged(nameof(MonthCells));
            }
        }
    }

    public DateTime SelectedDate
    {
        get => _selectedDate;
        private set
        {
            // Drops the time portion first, so selecting the same day at another time changes
            // nothing and raises no events.
            var normalized = value.Date;
            if (SetField(ref _selectedDate, normalized))
            {
                OnPropertyChanged(nameof(SelectedDateTitle));
                OnPropertyChanged(nameof(SelectedDayNumber));
                OnPropertyChanged(nameof(SelectedWeekday));
                OnPropertyChanged(nameof(SelectedMonthYear));
                OnPropertyChanged(nameof(MonthCells));
                RefreshSelectedDateEvents();
            }
        }
    }

    /// <summary>
    /// Formats with the current culture; the spaced literal characters pass through unchanged.
    /// </summary>
    public string MonthTitle => VisibleMonth.ToString("yyyy 年 M 月");

    public string SelectedDateTitle => SelectedDate.ToString("M 月 d 日 dddd");

    public string SelectedDayNumber => SelectedDate.Day.ToString();

    public string SelectedWeekday => SelectedDate.ToString("dddd", ZhCn);

    public string SelectedMonthYear => SelectedDate.ToString("yyyy 年 M 月", ZhCn);

    /// <summary>
    /// The format string is looked up by key and receives the agenda count as argument 0.
    /// </summary>
    public string AgendaCountText => string.Format(AppL10n.Tr("cal.agendaCount_fmt"), SelectedDateEvents.Count);

    public bool HasNoAgenda => SelectedDateEvents.Count == 0;

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetField(ref _isLoading, value);
    }

    /// <summary>
    /// Recomputed on every read, querying the local store each time; raising MonthCells makes
    /// bindings read it again.
    /// </summary>
    public IReadOnlyList<CalendarDayCell> MonthCells => BuildMonthCells();

    /// <summary>
    /// Returns a sorted copy. Events with equal start times are ordered by title, ignoring case
    /// under the current culture.
    /// </summary>
    public IReadOnlyList<CalendarEventModel> List()
    {
        return Events
            .OrderBy(calendarEvent => calendarEvent.StartAt)
            .ThenBy(calendarEvent => calendarEvent.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The local store decides which records fall on the date. Each record is mapped back to a
    /// model in Events by Id, so records without a projected model are dropped, and the order
    /// follows the store's.
    /// </summary>
    public IReadOnlyList<CalendarEventModel> List(DateTime date)
    {
        var result = new List<CalendarEventModel>();
        var dateOnly = DateOnly.FromDateTime(date);
        foreach (var record in _local.EventsOn(dateOnly))
        {
            var model = Events.FirstOrDefault(calendarEvent => calendarEvent.Id == record.EventId);
            if (model is not null)
            {
                result.Add(model);
            }
        }
        return result;
    }

    public CalendarEventModel? Find(string id)
    {
        return Events.FirstOrDefault(calendarEvent => calendarEvent.Id == id);
    }

    /// <summary>
    /// Clamps the end time, then adds the event to Events only; the local store is not written
    /// here.
    /// </summary>
    public CalendarEventModel Add(CalendarEventModel calendarEvent)
    {
        NormalizeEventRange(calendarEvent);
        Events.Add(calendarEvent);
        return calendarEvent;
    }

    /// <summary>
    /// The Id comes from the model's own initialization, and the same Id is upserted into the
    /// store. Times use round-trip "o" strings, and the source tag is fixed to "voice".
    /// </summary>
    public CalendarEventModel Add(string title, DateTime startAt, DateTime endAt, bool isAllDay = false)
    {
        var model = new CalendarEventModel
        {
            Title = title,
            StartAt = startAt,
            EndAt = endAt,
            IsAllDay = isAllDay
        };
        var added = Add(model);
        // Also write to local store directly (offline):
        _local.UpsertEvent(
            eventId: added.Id,
            title: title,
            descriptionText: "",
            startAtIso: startAt.ToString("o"),
            endAtIso: endAt.ToString("o"),
            allDay: isAllDay,
            location: null,
            sourceTag: "voice",
            status: "confirmed"
        );
        return added;
    }

    public bool Update(CalendarEventModel updatedEvent)
    {
        // Normalization happens before the lookup, so the passed model is modified even when no
        // matching Id exists and false is returned.
        NormalizeEventRange(updatedEvent);
        for (var index = 0; index < Events.Count; index++)
        {
            if (Events[index].Id != updatedEvent.Id)
            {
                continue;
            }

            // Assigning by index raises a Replace carrying both the old and the new item, so
            // HandleEventsChanged moves the subscription over.
            Events[index] = updatedEvent;
            RefreshEventProjection();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false when no event has the Id.
    /// </summary>
    public bool Remove(string id)
    {
        var calendarEvent = Find(id);
        return calendarEvent is not null && Remove(calendarEvent);
    }

    public bool Remove(CalendarEventModel calendarEvent)
    {
        // Removal raises CollectionChanged with OldItems, which unsubscribes the model.
        return Events.Remove(calendarEvent);
    }

    /// <summary>
    /// The selected date is set first; the grid switches months only when the date lies outside the
    /// visible month, for example when a day from the next month's trailing cells is picked.
    /// </summary>
    public void SelectDate(DateTime date)
    {
        SelectedDate = date.Date;
        if (date.Year != VisibleMonth.Year || date.Month != VisibleMonth.Month)
        {
            VisibleMonth = FirstDayOfMonth(date);
        }
    }

    public void ShowPreviousMonth()
    {
        // VisibleMonth always holds day 1, so AddMonths never clamps a day and simply steps one
        // month.
        VisibleMonth = VisibleMonth.AddMonths(-1);
    }

    public void ShowNextMonth()
    {
        VisibleMonth = VisibleMonth.AddMonths(1);
    }

    public void ShowToday()
    {
        SelectDate(DateTime.Today);
    }

    /// <summary>
    /// Returns early when a refresh is already running, no coordinator exists, or the user is
    /// signed out; only the signed-out case sets a status message.
    /// </summary>
    public async Task RefreshFromBackendAsync(CancellationToken cancellationToken = default)
    {
        if (IsLoading)
        {
            return;
        }

        var coordinator = AppServices.Coordinator;
        if (coordinator is null)
        {
            return;
        }

        if (!coordinator.Session.IsSignedIn)
        {
            StatusText = AppL10n.Tr("settings.qe.loginRequired");
            return;
        }

        IsLoading = true;
        StatusText = AppL10n.Tr("cal.syncing");

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the reload and the property
            // setters after it run on the original thread.
            await coordinator.RefreshAllAsync(cancellationToken).ConfigureAwait(true);
            ReloadFromLocal();
            StatusText = string.Empty;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and failure both clear the status text; failures are also logged with
            // their message.
            StatusText = string.Empty;
        }
        catch (Exception ex)
        {
            Logger.Warn($"calendar_refresh_fail error={ex.Message}");
            StatusText = string.Empty;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Builds a fixed 6×7 grid starting on the Sunday on or before the 1st, using DayOfWeek where
    /// Sunday is 0. For a month starting on a Wednesday (3), the grid starts 3 days earlier and
    /// ends 41 days after that.
    /// </summary>
    private IReadOnlyList<CalendarDayCell> BuildMonthCells()
    {
        var first = FirstDayOfMonth(VisibleMonth);
        var firstDayOfWeek = (int)first.DayOfWeek;
        var start = first.AddDays(-firstDayOfWeek);
        var cells = new List<CalendarDayCell>(42);

        var gridStart = DateOnly.FromDateTime(start);
        var gridEnd = DateOnly.FromDateTime(start.AddDays(41));
        // Fetched once for the whole 42-day range, so each cell is a dictionary lookup.
        var grouped = _local.EventsGroupedByDay(gridStart, gridEnd);

        for (var offset = 0; offset < 42; offset++)
        {
            var date = start.AddDays(offset);
            List<string> eventTitles;
            if (grouped.TryGetValue(DateOnly.FromDateTime(date), out var dayRecords))
                eventTitles = dayRecords.Select(record => record.Title).ToList();
            else
                eventTitles = new List<string>();

            // Comparing months alone is enough here, because 42 days can't reach the same month in
            // another year.
            cells.Add(new CalendarDayCell(
                Date: date,
                IsInVisibleMonth: date.Month == VisibleMonth.Month,
                IsToday: date.Date == DateTime.Today,
                IsSelected: date.Date == SelectedDate.Date,
                EventCount: eventTitles.Count,
                EventTitles: eventTitles));
        }

        return cells;
    }

    private void SeedLocalEvents()
    {
        var today = DateTime.Today;
        Events.Add(new CalendarEventModel
        {
            Title = "Phase All 日历骨架",
            StartAt = today.AddHours(9),
            EndAt = today.AddHours(10),
            Source = "local"
        });
    }

    /// <summary>
    /// Adds, removes and replacements carry items. A Reset from Clear carries none, which is why
    /// ProjectFromLocalCore unsubscribes by hand.
    /// </summary>
    private void HandleEventsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (CalendarEventModel calendarEvent in e.OldItems)
            {
                calendarEvent.PropertyChanged -= HandleEventChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (CalendarEventModel calendarEvent in e.NewItems)
            {
                calendarEvent.PropertyChanged += HandleEventChanged;
            }
        }

        RefreshEventProjection();
    }

    /// <summary>
    /// Any property change on any event triggers a full grid and agenda refresh.
    /// </summary>
    private void HandleEventChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshEventProjection();
    }

    private void RefreshEventProjection()
    {
        OnPropertyChanged(nameof(MonthCells));
        RefreshSelectedDateEvents();
    }

    private void RefreshSelectedDateEvents()
    {
        // Rebuilds the agenda item by item, so bound lists get one Reset followed by one Add per
        // event.
        SelectedDateEvents.Clear();
        foreach (var calendarEvent in List(SelectedDate))
        {
            SelectedDateEvents.Add(calendarEvent);
        }

        OnPropertyChanged(nameof(AgendaCountText));
        OnPropertyChanged(nameof(HasNoAgenda));
    }

    private static DateTime FirstDayOfMonth(DateTime date)
    {
        return new DateTime(date.Year, date.Month, 1);
    }

    private static void NormalizeEventRange(CalendarEventModel calendarEvent)
    {
        // An end before the start collapses the event to zero length. For example, start 10:00 and
        // end 9:00 become 10:00–10:00.
        if (calendarEvent.EndAt < calendarEvent.StartAt)
        {
            calendarEvent.EndAt = calendarEvent.StartAt;
        }
    }

    /// <summary>
    /// Returns true only when the value changed; the setters use that result to raise dependent
    /// computed properties.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// One grid day, with the titles of the local store's records for that date.
/// </summary>
public sealed record CalendarDayCell(
    DateTime Date,
    bool IsInVisibleMonth,
    bool IsToday,
    bool IsSelected,
    int EventCount,
    IReadOnlyList<string> EventTitles)
{
    public string DayText => Date.Day.ToString();
}
