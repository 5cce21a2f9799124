using Oblatix.ManicTime.Server.Core.Database;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Time;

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

/// <summary>
/// The start/end report from the day summaries (AnalyticsService.GetDayWorkSummariesAsync): a day
/// "with data" has a DayInterval. Start and end averages are measured from the work-time day start.
/// Late: a start after the day's required presence from; early leave: an end before its required
/// presence to; both counted over the work days with data and null when no day requires presence.
/// </summary>
public class StartEndControllerService(AnalyticsService analyticsService, GlobalAppSettings globalAppSettings)
{
    /// <summary>A row per group: its averages over its days with data, and the header over all the days.</summary>
    public async Task<StartEndViewModel> GetAsync(DateOnly from, DateOnly to, int? teamId, string[] userIds, GroupByUnit grouping,
        DayOfWeek[] daysOfWeek, CancellationToken cancellationToken)
    {
        var workTime = globalAppSettings.GetSnapshotForGlobalScope().GetWorkTime();
        var shift = workTime.DayStartShift();
        var groups = await analyticsService.GetDayWorkSummariesAsync(from, to, teamId, userIds, grouping, daysOfWeek, null, null, cancellationToken);
        var items = groups.Select(g =>
        {
            var days = g.Value.Values.SelectMany(d => d).ToArray();
            var withData = days.Where(d => d.DayInterval != null).ToArray();
            var required = days.Where(d => d.ExpectedStartTime != null && d.ExpectedEndTime != null).ToArray();
            return new StartEndItemViewModel(g.Key.Id, g.Key.Name,
                Seconds(withData.AverageStartTime(d => d.DayInterval.Start, shift)),
                Seconds(withData.AverageEndTime(d => d.DayInterval.End, shift)),
                Average(withData.Select(d => (int?)d.ActiveTime)),
                Average(withData.Select(d => (int?)d.AwayTime)),
                Average(withData.Select(d => d.Duration())),
                Average(days.Select(d => d.ExpectedDuration)),
                required.Length == 0 ? null : required.Count(d => IsEarlyLeave(d, shift)),
                required.Length == 0 ? null : required.Count(d => IsLateForWork(d, shift)),
                Average(days.Select(d => d.ExpectedStartTime)),
                Average(days.Select(d => d.ExpectedEndTime)),
                withData.Length > 0);
        }).ToArray();
        return new StartEndViewModel(items, CreateHeader(workTime, from, to, groups.Values.SelectMany(g => g).SelectMany(d => d.Value).ToArray()));
    }

    /// <summary>A row per day of each group, its figures averaged over the group's users, and the group's header.</summary>
    public async Task<Dictionary<DayWorkSummaryGroup, StartEndDetailsViewModel>> GetDetailsAsync(DateOnly from, DateOnly to, int? teamId,
        string[] userIds, GroupByUnit grouping, DayOfWeek[] daysOfWeek, int[] hoursOfDay, CancellationToken cancellationToken)
    {
        var workTime = globalAppSettings.GetSnapshotForGlobalScope().GetWorkTime();
        var shift = workTime.DayStartShift();
        var groups = await analyticsService.GetDayWorkSummariesAsync(from, to, teamId, userIds, grouping, daysOfWeek, hoursOfDay, null, cancellationToken);
        return groups.ToDictionary(g => g.Key, g => new StartEndDetailsViewModel(g.Value.Select(day =>
        {
            var withData = day.Value.Where(d => d.DayInterval != null).ToArray();
            var duration = Average(withData.Select(d => d.Duration()));
            var expectedDuration = Average(day.Value.Select(d => d.ExpectedDuration));
            // A work day for any user makes it a work day; a leave day only when all are on leave.
            return new StartEndDetailItemViewModel(day.Key.ToDate(), day.Value.Select(d => d.DayType).MinBy(t => t.Type),
                Seconds(withData.AverageStartTime(d => d.DayInterval.Start, shift)),
                Seconds(withData.AverageEndTime(d => d.DayInterval.End, shift)),
                Average(withData.Select(d => (int?)d.ActiveTime)),
                duration,
                expectedDuration,
                duration - expectedDuration,
                Average(day.Value.Select(d => d.ExpectedStartTime)),
                Average(day.Value.Select(d => d.ExpectedEndTime)));
        }).ToArray(), CreateHeader(workTime, from, to, g.Value.Values.SelectMany(d => d).ToArray())));
    }

    /// <summary>The header over the summaries, grouped by date as one group (the header takes each date once).</summary>
    private static StartEndHeaderViewModel CreateHeader(WorkTimeSettings workTime, DateOnly from, DateOnly to, GroupDayWorkSummary[] summaries)
    {
        var custom = workTime.CustomWorkTime.Where(c => (c.From == null || c.From <= to) && (c.To == null || from <= c.To)).ToArray();
        return StartEndHeaderViewModel.CreateFromResult(workTime.DayStartShift(), workTime.RequiredPresenceFrom, workTime.RequiredPresenceTo,
            workTime.ExpectedWorkTime, summaries.Select(s => s.UserId).Distinct().ToArray(),
            custom.Where(c => c.ExpectedWorkTime != null).GroupBy(c => c.UserId).ToDictionary(c => c.Key, c => c.Last().ExpectedWorkTime.Value),
            custom.Where(c => c.RequiredPresenceFrom != null && c.RequiredPresenceTo != null).GroupBy(c => c.UserId)
                .ToDictionary(c => c.Key, c => Tuple.Create(c.Last().RequiredPresenceFrom.Value, c.Last().RequiredPresenceTo.Value)),
            new() { [DayWorkSummaryGroup.Total] = summaries.GroupBy(s => s.Date).ToDictionary(d => d.Key, d => d.ToArray()) });
    }

    private static bool IsLateForWork(GroupDayWorkSummary day, DayStartShift shift) =>
        day.DayInterval != null && day.DayInterval.Start.StartTimeToElapsedSinceDayStart(shift)
        > TimeSpan.FromSeconds(day.ExpectedStartTime.Value).StartTimeToElapsedSinceDayStart(shift);

    private static bool IsEarlyLeave(GroupDayWorkSummary day, DayStartShift shift) =>
        day.DayInterval != null && day.DayInterval.End.EndTimeToElapsedSinceDayStart(shift)
        < TimeSpan.FromSeconds(day.ExpectedEndTime.Value).EndTimeToElapsedSinceDayStart(shift);

    private static int? Seconds(TimeSpan? time) => (int?)time?.ToTimeSpanSeconds();

    private static int? Average(IEnumerable<int?> values) => (int?)values.Average();
}
