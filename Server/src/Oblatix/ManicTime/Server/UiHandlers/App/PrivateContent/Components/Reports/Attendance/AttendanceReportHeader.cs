/*
 * Holds the attendance report's header totals: five day counts and a nullable percentage of
 * workdays worked.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

public record AttendanceReportHeader(int TotalWorkdays, int TotalActiveWorkdays, int TotalAbsentWorkdays, int TotalActiveWorkFreeDays, int TotalLeaveDays, decimal? PercentWorkdaysWorked);
