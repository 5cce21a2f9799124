using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

/// <summary>A group's averages over its days with data; times of day and durations in seconds.</summary>
public record StartEndItemViewModel(
    string GroupId,
    string GroupName,
    int? AverageStartTime,
    int? AverageEndTime,
    int? AverageActiveTime,
    int? AverageAwayTime,
    int? Duration,
    int? ExpectedDuration,
    int? DaysEarlyLeave,
    int? DaysLateForWork,
    int? ExpectedStartTime,
    int? ExpectedEndTime,
    bool DataExists);

public record StartEndViewModel(StartEndItemViewModel[] Items, StartEndHeaderViewModel Header);

/// <summary>One day of the details; times of day and durations in seconds.</summary>
public record StartEndDetailItemViewModel(
    DateTime Date,
    DayWorkTypeInfo DayType,
    int? StartTime,
    int? EndTime,
    int? AverageActiveTime,
    int? Duration,
    int? ExpectedDuration,
    int? DurationDiff,
    int? ExpectedStartTime,
    int? ExpectedEndTime);

public record StartEndDetailsViewModel(StartEndDetailItemViewModel[] Items, StartEndHeaderViewModel Header);

public class StartEndControllerService
{
    public Task<StartEndViewModel> GetAsync(DateOnly from, DateOnly to, int? teamId, string[] userIds, GroupByUnit grouping,
        DayOfWeek[] daysOfWeek, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<Dictionary<DayWorkSummaryGroup, StartEndDetailsViewModel>> GetDetailsAsync(DateOnly from, DateOnly to, int? teamId,
        string[] userIds, GroupByUnit grouping, DayOfWeek[] daysOfWeek, int[] hoursOfDay, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
