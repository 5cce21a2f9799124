using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

/// <summary>
/// GroupBy is a GroupByUnit value (0: a row per user); DaysOfWeek is comma-separated numbers.
/// </summary>
[UiRequest(UiRequestAccess.AdministratorsOrSelfExceptNobody)]
public record StartEndReportsRequest(DateOnly From, DateOnly To, int? TeamId, string[] UserIds, int GroupBy, string DaysOfWeek)
    : IRequest<StartEndReportsResponse>;

public record StartEndReportsResponse(StartEndReportItem[] Items, StartEndReportHeader Header);
