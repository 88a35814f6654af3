using System;
using System.Globalization;
using System.Text.Json;

namespace PeldeNor.Calendar;

/// <summary>
/// Mutable editor model for one calendar event. Wraps either a fresh
/// <see cref="AccountCalendarEventRecord"/> (new event) or an existing
/// record (editing). Save persists via <see cref="CalendarLocalStore.UpsertEvent"/>;
/// Delete via <see cref="CalendarLocalStore.DeleteEvent"/>.
/// </summary>
public sealed class CalendarEventEditorViewModel
{
    // Recurrence rule of the loaded record, passed back when saving.
    private string? _existingRruleText;
    /// <summary>
    /// The raw rule and structured rule of the loaded record, kept so Save can carry over rule
    /// parts the presets do not cover.
    /// </summary>
    private JsonElement? _existingRecurrenceRule;

    // Series the loaded record belongs to, passed back when saving.
    private string? _seriesId;

    public string? EditingEventId { get; private set; }

    public string Title { get; set; } = "";
    public string Location { get; set; } = "";
    public string DescriptionText { get; set; } = "";
    public bool AllDay { get; set; }
    public DateTime StartAt { get; set; }
    public DateTime EndAt { get; set; }

    /// <summary>`none` / `daily` / `weekly` / `monthly` / `yearly`.</summary>
    public string RecurrencePreset { get; set; } = "none";

    /// <summary>
    /// How often the recurrence fires, in units of <see cref="RecurrencePreset"/>'s
    /// period. Saving uses at least 1.
    /// </summary>
    public int RecurrenceInterval { get; set; } = 1;

    /// <summary>`confirmed` / `cancelled`.</summary>
    public string Status { get; set; } = "confirmed";

    /// <summary>
    /// A null or empty id means the record has not been stored yet; Save assigns the id.
    /// </summary>
    public bool IsNew => string.IsNullOrEmpty(EditingEventId);

    public static CalendarEventEditorViewModel ForNew(DateOnly day)
    {
        // New events start at 09:00 on the given day and last one hour, so 1 May gives 09:00 to
        // 10:00.
        var start = day.ToDateTime(new TimeOnly(9, 0));
        return new CalendarEventEditorViewModel
        {
            EditingEventId = null,
            Title = "",
            Location = "",
            DescriptionText = "",
            AllDay = false,
            StartAt = start,
            EndAt = start.AddHours(1),
            RecurrencePreset = "none",
            RecurrenceInterval = 1,
            Status = "confirmed",
        };
    }

    /// <summary>
    /// True for a record the editor is allowed to open for editing.
    /// `series_exception` records are not editable, because saving through
    /// <see cref="CalendarLocalStore.UpsertEvent"/> would strip their exception metadata.
    /// </summary>
    public static bool IsEditableRecord(AccountCalendarEventRecord? record)
        => record is not null && record.RecordKind != "series_exception";

    /// <summary>
    /// Throws for series exceptions; callers should check IsEditableRecord first.
    /// </summary>
    public static CalendarEventEditorViewModel ForExisting(AccountCalendarEventRecord record)
    {
        if (record is null)
        {
            throw new ArgumentNullException(nameof(record));
        }
        if (!IsEditableRecord(record))
        {
            throw new InvalidOperationException(
                "Series exception events not editable (would strip exception metadata via UpsertEvent).");
        }
        // Times that do not parse fall back to today at 09:00, and the end falls back to one hour
        // after the start.
        var start = ParseIsoOrDefault(record.StartAtIso, DateTime.Today.AddHours(9));
        var end = ParseIsoOrDefault(record.EndAtIso, start.AddHours(1));
        var ruleText = CalendarRecurringRuleHelper.CanonicalRuleText(record.RruleText, record.RecurrenceRule);
        return new CalendarEventEditorViewModel
        {
            EditingEventId = record.EventId,
            Title = record.Title,
            Location = record.Location ?? "",
            DescriptionText = record.DescriptionText,
            AllDay = record.AllDay,
            StartAt = start,
            EndAt = end,
            RecurrencePreset = PresetFromRuleText(ruleText),
            RecurrenceInterval = CalendarRecurringRuleHelper.Interval(ruleText, record.RecurrenceRule),
            Status = string.IsNullOrEmpty(record.Status) ? "confirmed" : record.Status,
            _existingRruleText = ruleText,
            _existingRecurrenceRule = record.RecurrenceRule,
            _seriesId = record.SeriesId,
        };
    }

    private static string PresetFromRuleText(string? ruleText)
    {
        // An unknown frequency or a rule that does not parse shows as "none" in the editor.
        return CalendarRecurringRuleHelper.Parse(ruleText)?.Frequency.ToUpperInvariant() switch
        {
            "DAILY" => "daily",
            "WEEKLY" => "weekly",
            "MONTHLY" => "monthly",
            "YEARLY" => "yearly",
            _ => "none",
        };
    }

    /// <summary>
    /// Returns null for "none" and for any unknown preset, which ResolvedRuleText receives as the
    /// frequency.
    /// </summary>
    private static string? FrequencyFromPreset(string? preset)
    {
        return preset switch
        {
            "daily" => "DAILY",
            "weekly" => "WEEKLY",
            "monthly" => "MONTHLY",
            "yearly" => "YEARLY",
            _ => null,
        };
    }

    /// <summary>
    /// All-day events skip the time order check, because their times are always midnight and a
    /// later start day is not rejected here.
    /// </summary>
    public bool CanSave => !string.IsNullOrWhiteSpace(Title)
                           && (AllDay || EndAt >= StartAt);

    /// <summary>
    /// Persists the edits and returns the saved record. New events get a fresh
    /// id; existing events update in place.
    /// </summary>
    public AccountCalendarEventRecord Save(CalendarLocalStore store)
    {
        if (store is null)
        {
            throw new ArgumentNullException(nameof(store));
        }
        if (!CanSave)
        {
            throw new InvalidOperationException("Cannot save: title empty or end before start.");
        }

        var frequency = FrequencyFromPreset(RecurrencePreset);
        var rruleText = CalendarRecurringRuleHelper.ResolvedRuleText(
            _existingRruleText, _existingRecurrenceRule, frequency, Math.Max(1, RecurrenceInterval));
        // The JSON rule is always built from the resolved text, so the two forms stored on the
        // record describe the same rule.
        var ruleElement = BuildRecurrenceRuleElement(rruleText);
        var saved = store.UpsertEvent(
            eventId: EditingEventId,
            title: Title.Trim(),
            descriptionText: DescriptionText,
            startAtIso: ToIso(StartAt),
            endAtIso: ToIso(EndAt),
            allDay: AllDay,
            location: NormalizeOptional(Location),
            sourceTag: "manual",
            status: Status,
            rruleText: rruleText,
            recurrenceRule: ruleElement,
            seriesId: _seriesId);
        // The state is updated from the returned record, so a second Save updates the same event
        // instead of creating another.
        EditingEventId = saved.EventId;
        _existingRruleText = saved.RruleText;
        _existingRecurrenceRule = saved.RecurrenceRule;
        _seriesId = saved.SeriesId;
        return saved;
    }

    /// <summary>
    /// Converts the RRULE text into the structured <c>recurrenceRule</c> JSON
    /// stored on the record.
    /// </summary>
    private static JsonElement? BuildRecurrenceRuleElement(string? rruleText)
    {
        if (string.IsNullOrEmpty(rruleText))
        {
            return null;
        }
        var dictionary = CalendarRecurringRuleHelper.RecurrenceRuleObject(rruleText);
        if (dictionary is null)
        {
            return null;
        }
        // Going through a string and Clone gives an element that stays valid after the
        // JsonDocument is disposed.
        var json = JsonSerializer.Serialize(dictionary, (JsonSerializerOptions?)null);
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    public bool Delete(CalendarLocalStore store)
    {
        if (store is null) throw new ArgumentNullException(nameof(store));
        // Returns false without touching the store for an event that has never been saved.
        return !IsNew && store.DeleteEvent(EditingEventId!);
    }

    private static string ToIso(DateTime value)
    {
        // Unspecified times are treated as local, so 09:00 in UTC+8 is written as 09:00 with a
        // +08:00 offset.
        return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Local)).ToString("o", CultureInfo.InvariantCulture);
    }

    private static DateTime ParseIsoOrDefault(string? iso, DateTime fallback)
    {
        // The instant is converted to local clock time, which matches how ToIso writes
        // local times.
        return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.LocalDateTime
            : fallback;
    }

    private static string? NormalizeOptional(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
