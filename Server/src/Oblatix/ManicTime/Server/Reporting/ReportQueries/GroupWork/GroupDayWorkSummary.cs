using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

/// <summary>A group of a report: a user (Id is the user id) or the one Total group.</summary>
public record DayWorkSummaryGroup(string Id, string Name)
{
    /// <summary>The one group of GroupByUnit.Total.</summary>
    public static readonly DayWorkSummaryGroup Total = new("total", "Total");
}

/// <summary>First start and last end of a day's activity, as times of day since midnight.</summary>
public record DayInterval(TimeSpan Start, TimeSpan End);

/// <summary>The kind of a day; the UI's DayWorkTypeModel shares these values.</summary>
public enum DayWorkType
{
    WorkDay = 0,
    WorkFreeDay = 1,
    Leave = 2
}

/// <summary>A day's kind; Name is the leave type's name on a leave day.</summary>
public record DayWorkTypeInfo(DayWorkType Type, string Name);

/// <summary>
/// One user's day: the computer-usage activity (DayInterval null when none), the day's kind from the
/// work-time settings and leaves, and what the work-time settings expect of it. Times in seconds.
/// </summary>
public record GroupDayWorkSummary
{
    public int UserId { get; init; }
    public DateOnly Date { get; init; }
    public DayWorkTypeInfo DayType { get; init; }
    public bool IsWeekend { get; init; }
    public DayInterval DayInterval { get; init; }
    public int ActiveTime { get; init; }
    public int AwayTime { get; init; }
    public int? ExpectedDuration { get; init; }
    public int? ExpectedStartTime { get; init; }
    public int? ExpectedEndTime { get; init; }
}

public static class DayWorkSummaryExtensions
{
    /// <summary>Seconds from the day's first start to its last end; null when it has no activity.</summary>
    public static int? Duration(this GroupDayWorkSummary day) =>
        (int?)RangeService.GetDuration(day.DayInterval?.Start.ToTimeSpanSeconds(), day.DayInterval?.End.ToTimeSpanSeconds());

    /// <summary>Average of the starts measured from the shifted day start, as a time of day.</summary>
    public static TimeSpan? AverageStartTime<T>(this IEnumerable<T> items, Func<T, TimeSpan?> start, DayStartShift dayStartShift) =>
        Average(items.Select(start).Where(t => t != null).Select(t => t.Value.StartTimeToElapsedSinceDayStart(dayStartShift)), dayStartShift);

    /// <summary>Average of the ends measured from the shifted day start, as a time of day.</summary>
    public static TimeSpan? AverageEndTime<T>(this IEnumerable<T> items, Func<T, TimeSpan?> end, DayStartShift dayStartShift) =>
        Average(items.Select(end).Where(t => t != null).Select(t => t.Value.EndTimeToElapsedSinceDayStart(dayStartShift)), dayStartShift);

    private static TimeSpan? Average(IEnumerable<long> elapsed, DayStartShift dayStartShift)
    {
        var values = elapsed.ToArray();
        return values.Length == 0 ? null : ((long)values.Average()).ElapsedSinceDayStartToTime(dayStartShift);
    }
}
