/*
 * A bindable calendar event. Its setters normalize input and raise `PropertyChanged` for the
 * property itself and for the display properties derived from it (`Date`, `TimeText`,
 * `HasLinkedTodos`, `LinkedTodoText`). A new instance gets a GUID id, the localized untitled title
 * and today from 9:00 to 10:00. `Clone` copies every value through the setters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PeldeNor.Calendar;

public sealed class CalendarEventModel : INotifyPropertyChanged
{
    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N");

    private string _title = Localization.AppL10n.Tr("cal.untitled");

    private DateTime _startAt = DateTime.Today.AddHours(9);

    private DateTime _endAt = DateTime.Today.AddHours(10);

    private bool _isAllDay;

    private string _source = "local";

    private string? _remoteId;

    private int? _baseVersion;

    private int _linkedTodoCount;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id
    {
        get => _id;
        // A blank or whitespace Id throws `ArgumentException`.
        set => SetField(ref _id, NormalizeRequired(value, nameof(Id)));
    }

    public string Title
    {
        get => _title;
        // Unlike Id, a blank title does not throw; it becomes the localized untitled title.
        set => SetField(ref _title, NormalizeTitle(value));
    }

    public DateTime StartAt
    {
        get => _startAt;
        set
        {
            // `SetField` returns true only on a real change, so the dependent notifications fire
            // only then.
            if (SetField(ref _startAt, value))
            {
                OnPropertyChanged(nameof(Date));
                OnPropertyChanged(nameof(TimeText));
            }
        }
    }

    public DateTime EndAt
    {
        get => _endAt;
        set
        {
            if (SetField(ref _endAt, value))
            {
                OnPropertyChanged(nameof(TimeText));
            }
        }
    }

    public bool IsAllDay
    {
        get => _isAllDay;
        set
        {
            if (SetField(ref _isAllDay, value))
            {
                OnPropertyChanged(nameof(TimeText));
            }
        }
    }

    public string Source
    {
        get => _source;
        // Blank input resets Source to "local".
        set => SetField(ref _source, string.IsNullOrWhiteSpace(value) ? "local" : value.Trim());
    }

    public string? RemoteId
    {
        get => _remoteId;
        set => SetField(ref _remoteId, NormalizeOptional(value));
    }

    public int? BaseVersion
    {
        get => _baseVersion;
        set => SetField(ref _baseVersion, value);
    }

    public int LinkedTodoCount
    {
        get => _linkedTodoCount;
        set
        {
            // Negative counts are stored as 0; for example, -3 becomes 0.
            if (SetField(ref _linkedTodoCount, Math.Max(value, 0)))
            {
                OnPropertyChanged(nameof(HasLinkedTodos));
                OnPropertyChanged(nameof(LinkedTodoText));
            }
        }
    }

    public bool HasLinkedTodos => _linkedTodoCount > 0;

    public string LinkedTodoText
        => string.Format(Localization.AppL10n.Tr("cal.linkedTodo_fmt"), _linkedTodoCount);

    /// <summary>
    /// Taken from `StartAt` only, so an event that crosses midnight belongs to its start day.
    /// </summary>
    public DateOnly Date => DateOnly.FromDateTime(StartAt);

    public string TimeText
    {
        get
        {
            if (IsAllDay)
            {
                return Localization.AppL10n.Tr("cal.allDay");
            }

            // Shows clock times only, so a multi-day event does not show its dates.
            return $"{StartAt:HH:mm} - {EndAt:HH:mm}";
        }
    }

    public CalendarEventModel Clone()
    {
        return new CalendarEventModel
        {
            Id = Id,
            Title = Title,
            StartAt = StartAt,
            EndAt = EndAt,
            IsAllDay = IsAllDay,
            Source = Source,
            RemoteId = RemoteId,
            BaseVersion = BaseVersion,
            LinkedTodoCount = LinkedTodoCount,
        };
    }

    private static string NormalizeRequired(string value, string propertyName)
    {
        var normalized = value.Trim();
        if (normalized.Length == 0)
        {
            throw new ArgumentException($"{propertyName} cannot be empty.", propertyName);
        }

        return normalized;
    }

    private static string NormalizeTitle(string value)
    {
        var normalized = value.Trim();
        return normalized.Length == 0 ? Localization.AppL10n.Tr("cal.untitled") : normalized;
    }

    private static string? NormalizeOptional(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The default comparer compares strings ordinally, so a value differing only in case
        // counts as a change.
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
