/*
 * Enumerates the schedule target kinds, temporal alias categories, terminal kinds and the two
 * fallback modes used in QuickEcho scheduling.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.QuickEcho;

public enum QuickEchoScheduleTargetKind
{
    Calendar,
    Todo,
    Batch,
}

public enum TemporalAliasCategory
{
    RelativeDay,
    WeekAlias,
    MonthAlias,
    AbsoluteMonthDay,
}

public enum QuickEchoScheduleTerminalKind
{
    CalendarCreate,
    TodoCreate,
    ScheduleBatchPlan,
    Rejected,
}

public enum Scene2FallbackMode
{
    BundleCached,
    LocalHardcoded,
}
