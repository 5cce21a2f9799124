/*
 * Defines the input and output of an attendance report request. A date range, optional team, user
 * ids and raw filter strings go in, and the handler returns per-group workday counts with a
 * header.
 */
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

[UiRequest(UiRequestAccess.AdministratorsOrSelfExceptNobody)]
public record GetAttendanceReportsRequest(
    DateOnly From,
    DateOnly To,
    int? TeamId,
    string[] UserIds,
    int GroupBy,
    string DaysOfWeek,
    string HoursOfDay,
    string AttendanceFilter,
    DateOnly Today) : IRequest<GetAttendanceReportResponse>;

public record GetAttendanceReportResponse(AttendanceReportItem[] Items, AttendanceReportHeader Header);

/// <summary>
/// One row per group, keyed by GroupId and shown by GroupName, with its workday counts split by
/// active, absent, active on work-free days and leave.
/// </summary>
public record AttendanceReportItem(string GroupId,
    string GroupName,
    int ActiveWorkdayCount,
    int AbsentWorkdayCount,
    int ActiveWorkFreeDayCount,
    int LeaveWorkdaysCount,
    int TotalWorkdayCount);
