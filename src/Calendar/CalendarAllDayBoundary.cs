/*
 * Turns a start/end pair into calendar ranges that snap to whole days, for two uses.
 * NormalizeRequestRange produces the range to send for a timed or all-day item. CoverageInterval
 * produces the half-open span of days an item occupies. Both rely on the same private day helpers,
 * which take midnight in each value's own offset rather than the machine's time zone.
 * NormalizeRequestRange always forces all-day items of manual origin or source tag to a single
 * day.
 */
namespace PeldeNor.Calendar;

/// <summary>
/// EndExclusiveDay is the midnight after the last covered day, so a one-day item has
/// EndExclusiveDay equal to StartDay plus one day.
/// </summary>
public sealed record CalendarAllDayCoverageInterval(DateTimeOffset StartDay, DateTimeOffset EndExclusiveDay);

public static class CalendarAllDayBoundary
{
    public static (DateTimeOffset StartAt, DateTimeOffset EndAt) NormalizeRequestRange(
        DateTimeOffset startAt,
        DateTimeOffset endAt,
        bool allDay,
        string origin,
        string sourceTag)
    {
        if (!allDay)
        {
            // A missing or inverted end becomes one hour after the start, e.g. 10:00 to 09:00
            // yields 10:00 to 11:00.
            var timedEnd = endAt > startAt ? endAt : startAt.AddHours(1);
            return (startAt, timedEnd);
        }

        var start = StartOfDay(startAt);
        var nextDay = NextDayStart(start);
        if (IsSingleDayManualAllDay(origin, sourceTag))
        {
            return (start, nextDay);
        }

        var requestedEndDay = StartOfDay(endAt);
        if (endAt <= startAt || requestedEndDay <= start)
        {
            return (start, nextDay);
        }

        // Backends use an exclusive all-day end. Never treat an exact midnight boundary
        // as one extra displayed day, while still preserving real multi-day ranges.
        if (endAt == requestedEndDay)
        {
            return (start, Max(requestedEndDay, nextDay));
        }

        // Example: D 09:00 to D+2 15:00 yields D 00:00 to D+2 00:00; the Max guarantees at least
        // one whole day.
        return (start, Max(StartOfDay(endAt), nextDay));
    }

    public static CalendarAllDayCoverageInterval CoverageInterval(
        DateTimeOffset startAt,
        DateTimeOffset endAt,
        bool allDay,
        string origin,
        string sourceTag)
    {
        var start = StartOfDay(startAt);
        if (!allDay)
        {
            var timedEnd = endAt > startAt ? endAt : startAt.AddSeconds(60);
            // One second is taken off the end so an end exactly at midnight does not spill into
            // the next day, e.g. 23:00 to the next 00:00 covers one day.
            var lastDay = StartOfDay(timedEnd.AddSeconds(-1));
            return new CalendarAllDayCoverageInterval(start, Max(NextDayStart(lastDay), NextDayStart(start)));
        }

        var minimumEnd = NextDayStart(start);
        // Equality is tested to the second, so ends that differ from the start only by a fraction
        // of a second still give a single day.
        if (endAt <= startAt || TruncSec(startAt) == TruncSec(endAt))
        {
            return new CalendarAllDayCoverageInterval(start, minimumEnd);
        }

        if (IsSingleDayManualAllDay(origin, sourceTag) && StartOfDay(endAt) <= start)
        {
            return new CalendarAllDayCoverageInterval(start, minimumEnd);
        }

        var requestedEndDay = StartOfDay(endAt);
        if (requestedEndDay <= start)
        {
            return new CalendarAllDayCoverageInterval(start, minimumEnd);
        }
        if (endAt == requestedEndDay)
        {
            return new CalendarAllDayCoverageInterval(start, requestedEndDay);
        }
        if (requestedEndDay == minimumEnd)
        {
            return new CalendarAllDayCoverageInterval(start, minimumEnd);
        }

        // An end on a later day past midnight covers that day too: D 09:00 to D+2 10:00 yields [D,
        // D+3), while an end on D+1 was kept to [D, D+1) above.
        return new CalendarAllDayCoverageInterval(start, NextDayStart(requestedEndDay));
    }

    private static bool IsSingleDayManualAllDay(string origin, string sourceTag)
    {
        // Trim is called on both arguments, so neither may be null; matching ignores case and
        // surrounding spaces.
        return origin.Trim().ToLowerInvariant() == "local_manual" ||
               sourceTag.Trim().ToLowerInvariant() == "manual";
    }

    /// <summary>
    /// Keeps the input's offset, so midnight is taken in that offset and the value is not converted
    /// to local time.
    /// </summary>
    private static DateTimeOffset StartOfDay(DateTimeOffset d) =>
        new(d.Year, d.Month, d.Day, 0, 0, 0, d.Offset);

    private static DateTimeOffset NextDayStart(DateTimeOffset d) =>
        StartOfDay(d).AddDays(1);

    private static DateTimeOffset TruncSec(DateTimeOffset d) =>
        new(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, d.Offset);

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
}
