/*
 * Answers a start/end report request. The handler first checks the caller's token. If the check
 * passes, it queries StartEndControllerService with the request's date range, team, users,
 * grouping and days of week. It then copies the returned items and header into StartEndReportItem
 * and StartEndReportHeader records inside a StartEndReportsResponse. Nothing is computed here
 * beyond this mapping.
 */
namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd
{
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using ManicTime.Server.Controllers.WebSite.Reports.Analytics;
    using ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;
    using ManicTime.Server.Security;
    using Shared.Mediator;

    /// <summary>
    /// The late and early totals come before their two Ok flags, and CreateFromResult passes
    /// arguments by position, so reordering these parameters would swap values of the same type
    /// without any compile error.
    /// </summary>
    public record StartEndReportHeader(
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
        /// Copies each header field one for one; AverageDurationOk stays nullable, unlike the other
        /// Ok flags.
        /// </summary>
        public static StartEndReportHeader CreateFromResult(StartEndHeaderViewModel model)
        {
            return new StartEndReportHeader(
                model.AverageStartTime,
                model.AverageStartTimeOk,
                model.AverageEndTime,
                model.AverageEndTimeOk,
                model.AverageDuration,
                model.AverageDurationOk,
                model.TotalLateForWork,
                model.TotalEarlyLeave,
                model.TotalLateForWorkOk,
                model.TotalEarlyLeaveOk,
                model.RequiredPresenceEnabled,
                model.ExpectedUserWorkHoursEnabled);
        }
    }

    /// <summary>
    /// One row per group from the service result; DataExists is copied unchanged, so groups without
    /// data still appear as rows.
    /// </summary>
    public record StartEndReportItem(
        string GroupId,
        string GroupName,
        int? AverageStartTime,
        int? AverageEndTime,
        int? AverageActiveTime,
        int? AverageAwayTime,
        int? Duration,
        int? ExpectedDuration,
        int? DaysEarlyLeave,
        int? DaysLateForWork,
        int? ExpectedStartTime,
        int? ExpectedEndTime,
        bool DataExists);

    public class StartEndReportsRequestHandler : IRequestHandler<StartEndReportsRequest, StartEndReportsResponse>
    {
        private readonly StartEndControllerService _startEndControllerService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public StartEndReportsRequestHandler(StartEndControllerService startEndControllerService, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _startEndControllerService = startEndControllerService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        public async Task<StartEndReportsResponse> Handle(StartEndReportsRequest request, CancellationToken cancellationToken)
        {
            // When the token is authorized for Operation.ModifyNotAllowed, the service is never
            // called and the response carries null for both items and header, so consumers must
            // handle both being null.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            {
                return new StartEndReportsResponse(null, null);
            }

            var results = await _startEndControllerService.GetAsync(
                request.From,
                request.To,
                request.TeamId,
                request.UserIds,
                (Shared.Reporting.ReportQueries.GroupByUnit)request.GroupBy,
                AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
                cancellationToken);

            // Items come first and the header second; ToArray runs the projection once, before the
            // response is built.
            return new StartEndReportsResponse(
                results.Items.Select(x => new StartEndReportItem(x.GroupId,
                    x.GroupName,
                    x.AverageStartTime,
                    x.AverageEndTime,
                    x.AverageActiveTime,
                    x.AverageAwayTime,
                    x.Duration,
                    x.ExpectedDuration,
                    x.DaysEarlyLeave,
                    x.DaysLateForWork,
                    x.ExpectedStartTime,
                    x.ExpectedEndTime,
                    x.DataExists)).ToArray(),
                StartEndReportHeader.CreateFromResult(results.Header));

        }
    }
}
