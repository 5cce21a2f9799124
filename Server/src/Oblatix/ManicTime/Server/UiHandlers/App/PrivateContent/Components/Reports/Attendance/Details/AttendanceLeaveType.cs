/*
 * Attendance report view models: leave types, who is on each leave, and a user's attendance row.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveTypes;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance.Details;

public record AttendanceLeaveType(int Id, string Name)
{
    /// <summary>
    /// Copies the id and name from the stored leave type.
    /// </summary>
    public static AttendanceLeaveType CreateFromModel(LeaveType model) => new(model.Id, model.Name);
}

public record AttendanceLeaveTypeWithUsers(AttendanceLeaveType Type, string[] Usernames, int LeaveId);

/// <summary>AttendanceStatus is the number of the server's AttendanceStatus.</summary>
public record AttendanceUser(string DisplayName, int AttendanceStatus, bool IsOverLimit, bool IsUnderLimit);
