/*
 * Answers a start/end details request by asking StartEndControllerService for data folded into one
 * total group. It then maps that group's daily items and header into the UI response. A token
 * authorized for ModifyNotAllowed gets an empty response instead.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd.Details;

public class StartEndReportDetailsRequestHandler : IRequestHandler<StartEndReportDetailsRequest, StartEndReportDetailsResponse>
{
    private readonly StartEndControllerService _startEndControllerService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public StartEndReportDetailsRequestHandler(
        StartEndControllerService startEndControllerService,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _startEndControllerService = startEndControllerService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<StartEndReportDetailsResponse> Handle(
        StartEndReportDetailsRequest request,
        CancellationToken cancellationToken)
    {
        // The check runs before the service call, so such tokens never reach the query and get
        // null items and a null header.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
        {
            return new StartEndReportDetailsResponse(null, null);
        }

        // GroupByUnit.Total folds all selected users into one group. The weekday string is parsed
        // by AnalyticsService, and the hour-of-day filter is passed as null.
        var details = await _startEndControllerService.GetDetailsAsync(
            request.From,
            request.To,
            request.TeamId,
            request.UserIds,
            GroupByUnit.Total,
            AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
            null,
            cancellationToken);

        // Single throws if the dictionary holds zero or several groups, so this relies on Total
        // grouping returning exactly one entry.
        var group = details.Values.Single();

        // Each item's day type is converted with ToDayWorkTypeModel and paired with its name. The
        // header is built separately from the same group.
        return new StartEndReportDetailsResponse(group.Items
            .Select(x => new StartEndReportDetailItem(
                x.Date,
                new DayWorkTypeInfoViewModel(x.DayType.Type.ToDayWorkTypeModel(), x.DayType.Name),
                x.StartTime,
                x.EndTime,
                x.AverageActiveTime,
                x.Duration,
                x.ExpectedDuration,
                x.DurationDiff,
                x.ExpectedStartTime,
                x.ExpectedEndTime))
            .ToArray(),
            StartEndReportDetailsHeader.CreateFromResult(group.Header));
    }
}
