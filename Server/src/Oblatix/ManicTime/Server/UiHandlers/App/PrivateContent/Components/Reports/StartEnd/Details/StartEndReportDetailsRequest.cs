/*
 * Carries the user-access UI query for start/end report details: a date range, an optional team,
 * user ids and a days-of-week string.
 */
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd.Details;

[UiRequest(UiRequestAccess.User)]
public record StartEndReportDetailsRequest(DateOnly From, DateOnly To, int? TeamId, string[] UserIds, string DaysOfWeek)
  : IRequest<StartEndReportDetailsResponse>;
