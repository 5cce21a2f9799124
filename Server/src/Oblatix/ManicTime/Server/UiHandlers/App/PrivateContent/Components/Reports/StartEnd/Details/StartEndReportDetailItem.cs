/*
 * Holds one dated row of the start/end details report: the day's work type plus nullable start,
 * end, active, duration and expected times copied from analytics.
 */
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd.Details;

public record StartEndReportDetailItem(
    DateTime Date,
    DayWorkTypeInfoViewModel DayType,
    int? StartTime,
    int? EndTime,
    int? AverageActiveTime,
    int? Duration,
    int? ExpectedDuration,
    int? DurationDiff,
    int? ExpectedStartTime,
    int? ExpectedEndTime);
