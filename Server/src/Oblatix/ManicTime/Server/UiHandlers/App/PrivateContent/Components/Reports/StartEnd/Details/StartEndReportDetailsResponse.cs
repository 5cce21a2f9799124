/*
 * Shapes the answer to a start/end report details request, made of detail items plus a header. The
 * header holds averages, totals, their Ok flags and two feature switches. CreateFromResult builds
 * the header from a StartEndHeaderViewModel by copying its twelve values across by name,
 * unchanged.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd.Details;

public record StartEndReportDetailsResponse(StartEndReportDetailItem[] Items, StartEndReportDetailsHeader Header);

public record StartEndReportDetailsHeader(
  int? AverageStartTime,
  bool AverageStartTimeOk,
  int? AverageEndTime,
  bool AverageEndTimeOk,
  int? AverageDuration,
  bool? AverageDurationOk,
  int? TotalLateForWork,
  int? TotalEarlyLeave,
  bool TotalLateForWorkOk,
  bool TotalEarlyLeaveOk,
  bool RequiredPresenceEnabled,
  bool ExpectedUserWorkHoursEnabled)
{
  /// <summary>
  /// AverageDurationOk is the only nullable flag, so a null in the model stays null here and does
  /// not become false.
  /// </summary>
  public static StartEndReportDetailsHeader CreateFromResult(StartEndHeaderViewModel model) 
  {
    return new StartEndReportDetailsHeader(
      AverageStartTime: model.AverageStartTime,
      AverageStartTimeOk: model.AverageStartTimeOk,
      AverageEndTime: model.AverageEndTime,
      AverageEndTimeOk: model.AverageEndTimeOk,
      AverageDuration: model.AverageDuration,
      AverageDurationOk: model.AverageDurationOk,
      TotalLateForWork: model.TotalLateForWork,
      TotalEarlyLeave: model.TotalEarlyLeave,
      TotalLateForWorkOk: model.TotalLateForWorkOk,
      TotalEarlyLeaveOk: model.TotalEarlyLeaveOk,
      RequiredPresenceEnabled: model.RequiredPresenceEnabled,
      ExpectedUserWorkHoursEnabled: model.ExpectedUserWorkHoursEnabled
    );
  }
}
