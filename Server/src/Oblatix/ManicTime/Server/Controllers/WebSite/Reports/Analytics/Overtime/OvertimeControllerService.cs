using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Overtime;

/// <summary>A group's work time and overtime; durations in seconds.</summary>
public record OvertimeRowViewModel(
    string GroupId,
    string GroupName,
    int? WorkDaysWorkTime,
    int? TotalWorkTime,
    int? TotalWorkDays,
    int? TotalExpectedWorkDays,
    int? ExpectedWorkTime,
    int? WorkFreeDaysWorkTime,
    int? WorkFreeDays,
    int? Overtime,
    int? TotalDaysOver,
    int? TotalDaysUnder,
    int? GroupExpectedWorkTime);

public record OvertimeViewModel(int? TotalDaysUnder, int? TotalOvertime, int? TotalWorkDays, OvertimeRowViewModel[] Rows);

/// <summary>One day of the details; times of day and durations in seconds.</summary>
public record OvertimeDetailsItemViewModel(
    DateTime Date,
    DayWorkTypeInfo DayType,
    int? StartTime,
    int? EndTime,
    int? WorkTime,
    int? ExpectedWorkTime,
    int? Overtime);

/// <summary>
/// Work time is a day's duration from first start to last end, as in the start/end report; days
/// after today are left out. Workdays (TotalWorkDays) and work-free days count the days worked;
/// expected workdays count every workday and expect its expected duration. Overtime: all work time
/// less the expected time; a workday is over or under when its work time is. The group's expected
/// time is the average expected duration of its workdays, as the start/end report's.
/// </summary>
public class OvertimeControllerService(AnalyticsService analyticsService, GlobalAppSettings globalAppSettings)
{
    public async Task<OvertimeViewModel> GetOvertimeAsync(DateOnly from, DateOnly to, int? teamId, string[] userIds, GroupByUnit grouping,
        DayOfWeek[] daysOfWeek, DateOnly today, CancellationToken cancellationToken)
    {
        var groups = await analyticsService.GetDayWorkSummariesAsync(from, to, teamId, userIds, grouping, daysOfWeek, null, today, cancellationToken);
        var rows = groups.Select(g =>
        {
            var days = g.Value.Values.SelectMany(d => d).ToArray();
            var workDays = days.Where(d => d.DayType.Type == DayWorkType.WorkDay).ToArray();
            var workFreeDays = days.Where(d => d.DayType.Type == DayWorkType.WorkFreeDay && d.DayInterval != null).ToArray();
            var totalWorkTime = days.Sum(WorkTime);
            var expectedWorkTime = workDays.Sum(d => d.ExpectedDuration ?? 0);
            return new OvertimeRowViewModel(g.Key.Id, g.Key.Name,
                workDays.Sum(WorkTime),
                totalWorkTime,
                workDays.Count(d => d.DayInterval != null),
                workDays.Length,
                expectedWorkTime,
                workFreeDays.Sum(WorkTime),
                workFreeDays.Length,
                totalWorkTime - expectedWorkTime,
                workDays.Count(d => WorkTime(d) > (d.ExpectedDuration ?? 0)),
                workDays.Count(d => WorkTime(d) < (d.ExpectedDuration ?? 0)),
                (int?)workDays.Average(d => d.ExpectedDuration));
        }).ToArray();
        return new OvertimeViewModel(rows.Sum(r => r.TotalDaysUnder), rows.Sum(r => r.Overtime), rows.Sum(r => r.TotalWorkDays), rows);
    }

    /// <summary>
    /// A row per date up to today; with several users on a date, start and end are averages, the
    /// times are sums, and a workday for any of them makes it a workday.
    /// </summary>
    public async Task<Dictionary<DayWorkSummaryGroup, OvertimeDetailsItemViewModel[]>> GetOvertimeDetailsAsync(DateOnly from, DateOnly to,
        int? teamId, string[] userIds, GroupByUnit grouping, DayOfWeek[] daysOfWeek, DateOnly today, CancellationToken cancellationToken)
    {
        var shift = globalAppSettings.GetSnapshotForGlobalScope().GetWorkTime().DayStartShift();
        var groups = await analyticsService.GetDayWorkSummariesAsync(from, to, teamId, userIds, grouping, daysOfWeek, null, today, cancellationToken);
        return groups.ToDictionary(g => g.Key, g => g.Value.OrderBy(d => d.Key).Select(d =>
        {
            var worked = d.Value.Where(s => s.DayInterval != null).ToArray();
            int? workTime = worked.Length == 0 ? null : worked.Sum(WorkTime);
            int? expected = d.Value.All(s => s.ExpectedDuration == null) ? null : d.Value.Sum(s => s.ExpectedDuration);
            return new OvertimeDetailsItemViewModel(d.Key.ToDate(), d.Value.Select(s => s.DayType).MinBy(t => t.Type),
                (int?)worked.AverageStartTime(s => s.DayInterval.Start, shift)?.ToTimeSpanSeconds(),
                (int?)worked.AverageEndTime(s => s.DayInterval.End, shift)?.ToTimeSpanSeconds(),
                workTime,
                expected,
                (workTime ?? 0) - (expected ?? 0));
        }).ToArray());
    }

    private static int WorkTime(GroupDayWorkSummary day) => day.Duration() ?? 0;
}
