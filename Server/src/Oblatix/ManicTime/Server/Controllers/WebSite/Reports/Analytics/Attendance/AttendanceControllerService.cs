using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveTypes;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

public record AttendanceItemViewModel(
    string GroupId,
    string GroupName,
    int ActiveWorkdayCount,
    int AbsentWorkdayCount,
    int ActiveWorkFreeDayCount,
    int LeaveWorkdaysCount,
    int TotalWorkdayCount);

public record AttendanceHeaderViewModel(
    int TotalWorkdays,
    int TotalActiveWorkdays,
    int TotalAbsentWorkdays,
    int TotalActiveWorkFreeDays,
    int TotalLeaveDays,
    decimal? PercentWorkdaysWorked);

public record AttendanceAndLeaveViewModel(AttendanceItemViewModel[] Items, AttendanceHeaderViewModel Header);

/// <summary>A user's attendance on a day; the UI's AttendanceUser carries it as a number.</summary>
public enum AttendanceStatus
{
    Active = 0,
    Absent = 1,
    Leave = 2,
    WorkFreeDay = 3
}

public record AttendanceUserModel(string DisplayName, AttendanceStatus AttendanceStatus, bool IsOverLimit, bool IsUnderLimit);

public record AttendanceLeaveTypeWithUsersModel(LeaveType Type, string[] Usernames, int LeaveId);

public record AttendanceDetailsViewModelItem(
    DateTime Date,
    DayWorkTypeInfo DayType,
    AttendanceLeaveTypeWithUsersModel[] LeaveTypesWithUsers,
    AttendanceUserModel[] Users);

/// <summary>
/// Counts users' days from the day summaries, which leave out the days after today. A workday is a
/// day the work-time settings make one (a leave on such a day included); a workday that is no leave
/// is active with activity, else absent. Percent: active workdays of all workdays.
/// </summary>
public class AttendanceControllerService(AnalyticsService analyticsService)
{
    public async Task<AttendanceAndLeaveViewModel> GetAttendanceAndLeaveAsync(DateOnly from, DateOnly to, int? teamId, string[] userIds,
        GroupByUnit grouping, DayOfWeek[] daysOfWeek, int[] hoursOfDay, DateOnly today, int currentUserId, CancellationToken cancellationToken)
    {
        var groups = await analyticsService.GetDayWorkSummariesAsync(from, to, teamId, userIds, grouping, daysOfWeek, hoursOfDay, today, cancellationToken);
        var items = groups.Select(g =>
        {
            var days = g.Value.Values.SelectMany(d => d).ToArray();
            return new AttendanceItemViewModel(g.Key.Id, g.Key.Name,
                days.Count(d => d.DayType.Type == DayWorkType.WorkDay && d.DayInterval != null),
                days.Count(d => d.DayType.Type == DayWorkType.WorkDay && d.DayInterval == null),
                days.Count(d => d.DayType.Type == DayWorkType.WorkFreeDay && d.DayInterval != null),
                days.Count(d => d.DayType.Type == DayWorkType.Leave && !d.IsWeekend),
                days.Count(d => !d.IsWeekend));
        }).ToArray();
        var totalWorkdays = items.Sum(x => x.TotalWorkdayCount);
        var totalActiveWorkdays = items.Sum(x => x.ActiveWorkdayCount);
        return new AttendanceAndLeaveViewModel(items, new AttendanceHeaderViewModel(totalWorkdays, totalActiveWorkdays,
            items.Sum(x => x.AbsentWorkdayCount),
            items.Sum(x => x.ActiveWorkFreeDayCount),
            items.Sum(x => x.LeaveWorkdaysCount),
            totalWorkdays == 0 ? null : Math.Round(100m * totalActiveWorkdays / totalWorkdays, 2)));
    }
}
