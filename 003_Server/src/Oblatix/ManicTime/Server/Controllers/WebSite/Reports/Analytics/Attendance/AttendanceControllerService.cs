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

public class AttendanceControllerService
{
    public Task<AttendanceAndLeaveViewModel> GetAttendanceAndLeaveAsync(DateOnly from, DateOnly to, int? teamId, string[] userIds,
        GroupByUnit grouping, DayOfWeek[] daysOfWeek, int[] hoursOfDay, DateOnly today, int currentUserId, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
