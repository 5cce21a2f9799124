/*
 * Answers the attendance report request by asking AttendanceControllerService for attendance and
 * leave data over the requested dates, team, users, grouping and day or hour filters. The result
 * is then reshaped into the UI response. The only value not taken from the request is the caller's
 * user id, read from IUserAccessor. The rest is a one-to-one copy of the per-group rows and the
 * header totals.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Mediator;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

public class GetAttendanceReportsRequestHandler : IRequestHandler<GetAttendanceReportsRequest, GetAttendanceReportResponse>
{
    private readonly AttendanceControllerService _attendanceControllerService;
    private readonly IUserAccessor _userAccessor;

    public GetAttendanceReportsRequestHandler(AttendanceControllerService attendanceControllerService, IUserAccessor userAccessor)
    {
        _attendanceControllerService = attendanceControllerService;
        _userAccessor = userAccessor;
    }

    /// <summary>
    /// GroupBy is cast by number to the reporting GroupByUnit, and the day-of-week and hour-of-day
    /// values go through AnalyticsService parsers before the call. The cancellation token is passed
    /// on to the service.
    /// </summary>
    public async Task<GetAttendanceReportResponse> Handle(GetAttendanceReportsRequest request, CancellationToken cancellationToken)
    {
        var attendanceAndLeave = await _attendanceControllerService
            .GetAttendanceAndLeaveAsync(request.From,
                request.To,
                request.TeamId,
                request.UserIds,
                (Shared.Reporting.ReportQueries.GroupByUnit) request.GroupBy,
                AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
                AnalyticsService.ParseHoursOfDay(request.HoursOfDay),
                request.Today,
                _userAccessor.User.UserId,
                cancellationToken);

        // Each service item becomes one AttendanceReportItem, in the same order, and the header is
        // copied field by field, with PercentWorkdaysWorked still nullable. Both records take
        // positional int arguments, so swapping two counts would still compile and silently
        // mislabel them.
        return new GetAttendanceReportResponse(attendanceAndLeave
                .Items
                .Select(x =>
                    new AttendanceReportItem(x.GroupId,
                        x.GroupName,
                        x.ActiveWorkdayCount,
                        x.AbsentWorkdayCount,
                        x.ActiveWorkFreeDayCount,
                        x.LeaveWorkdaysCount,
                        x.TotalWorkdayCount))
                .ToArray(),
            new AttendanceReportHeader(attendanceAndLeave.Header.TotalWorkdays,
                attendanceAndLeave.Header.TotalActiveWorkdays,
                attendanceAndLeave.Header.TotalAbsentWorkdays,
                attendanceAndLeave.Header.TotalActiveWorkFreeDays,
                attendanceAndLeave.Header.TotalLeaveDays,
                attendanceAndLeave.Header.PercentWorkdaysWorked));
    }
}
