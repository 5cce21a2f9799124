/*
 * Answers an overtime-details request by passing its filters to OvertimeControllerService and
 * taking at most one group from the result. It then maps each day's entry in that group to an
 * OvertimeDetailsItem, converting the day type to a view model along the way.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Overtime;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime.Details;

public record OvertimeDetailsItem(
    DateTime Date,
    DayWorkTypeInfoViewModel DayType,
    int? StartTime,
    int? EndTime,
    int? WorkTime,
    int? ExpectedWorkTime,
    int? Overtime);

public class OvertimeDetailsRequestHandler : IRequestHandler<OvertimeDetailsRequest, OvertimeDetailsResponse>
{
    private readonly OvertimeControllerService _overtimeControllerService;

    public OvertimeDetailsRequestHandler(OvertimeControllerService overtimeControllerService)
    {
        _overtimeControllerService = overtimeControllerService;
    }

    public async Task<OvertimeDetailsResponse> Handle(OvertimeDetailsRequest request,
        CancellationToken cancellationToken)
    {
        // A missing GroupBy falls back to GroupByUnit.User, and the raw DaysOfWeek string
        // goes through AnalyticsService.ParseDaysOfWeek.
        var overtimeDetails = await _overtimeControllerService.GetOvertimeDetailsAsync(
            request.From,
            request.To,
            request.TeamId,
            request.UserIds,
            (GroupByUnit?)request.GroupBy ?? GroupByUnit.User,
            AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
            request.Today,
            cancellationToken);

        // SingleOrDefault allows zero or one group and throws if the service returns more. With no
        // groups it yields the default element, whose Value is null.
        var items = overtimeDetails.SingleOrDefault().Value;
        // An empty result becomes an empty array, so the response holds no items rather than null.
        items ??= [];

        // The times pass through unchanged as nullable ints. Only the day type is rebuilt, with
        // ToDayWorkTypeModel converting its Type while its Name is kept.
        return new OvertimeDetailsResponse(items.Select(x => new OvertimeDetailsItem(
                x.Date,
                new DayWorkTypeInfoViewModel(x.DayType.Type.ToDayWorkTypeModel(), x.DayType.Name),
                x.StartTime,
                x.EndTime,
                x.WorkTime,
                x.ExpectedWorkTime,
                x.Overtime))
            .ToArray());
    }
}
