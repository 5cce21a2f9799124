using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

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

public class OvertimeControllerService
{
    public Task<OvertimeViewModel> GetOvertimeAsync(DateOnly from, DateOnly to, int? teamId, string[] userIds, GroupByUnit grouping,
        DayOfWeek[] daysOfWeek, DateOnly today, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<Dictionary<DayWorkSummaryGroup, OvertimeDetailsItemViewModel[]>> GetOvertimeDetailsAsync(DateOnly from, DateOnly to,
        int? teamId, string[] userIds, GroupByUnit grouping, DayOfWeek[] daysOfWeek, DateOnly today, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
