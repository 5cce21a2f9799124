/*
 * Converts one day of the controller's attendance details into the UI record. It carries over the
 * date and translates the day type, each leave type with its usernames and leave id, and each
 * user's display name, status and limit flags.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance.Details;

public record AttendanceDetailsItem(
    DateTime Date,
    DayWorkTypeInfoViewModel DayType,
    AttendanceLeaveTypeWithUsers[] LeaveTypesWithUsers,
    AttendanceUser[] Users)
{
    /// <summary>
    /// A null DayType or null LeaveTypesWithUsers stays null rather than becoming empty. Users
    /// itself is read without a null check, but a null entry inside it stays null. The day type
    /// number is cast straight to DayWorkTypeModel, so the two enums must match by value.
    /// </summary>
    public static AttendanceDetailsItem CreateFromModel(AttendanceDetailsViewModelItem model)
    {
        return new AttendanceDetailsItem(Date: model.Date,
            DayType: model.DayType == null ? null : new DayWorkTypeInfoViewModel((DayWorkTypeModel) model.DayType.Type, model.DayType.Name),
            LeaveTypesWithUsers: model.LeaveTypesWithUsers?.Select(x =>
                new AttendanceLeaveTypeWithUsers(AttendanceLeaveType.CreateFromModel(x.Type), x.Usernames, x.LeaveId)).ToArray(),
            Users: model.Users.Select(x =>
                x == null ? null : new AttendanceUser(x.DisplayName, (int) x.AttendanceStatus, x.IsOverLimit, x.IsUnderLimit)).ToArray());
    }
}
