/*
 * Answers an overtime report request from the mediator by passing its filters to
 * OvertimeControllerService and reshaping the result for the UI. The handler turns the raw integer
 * grouping and the day-of-week text into typed values, awaits the service, then copies the totals
 * and maps each returned row view model to an OvertimeRow through CreateFromModel. The injected
 * service is the handler's only state.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Overtime;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime;

public record OvertimeRow(
    string GroupId,
    string GroupName, 
    int? WorkDaysWorkTime, 
    int? TotalWorkTime, 
    int? TotalWorkDays,
    int? TotalExpectedWorkDays,
    int? ExpectedWorkTime,
    int? WorkFreeDaysWorkTime,
    int? WorkFreeDays,
    int? Overtime,
    int? TotalDaysOver,
    int? TotalDaysUnder,
    int? GroupExpectedWorkTime)
{
    /// <summary>
    /// Fields are matched by name, so the argument order differs from the record's declaration
    /// without effect.
    /// </summary>
    public static OvertimeRow CreateFromModel(OvertimeRowViewModel model)
    {
        return new OvertimeRow(
            GroupName: model.GroupName,
            GroupId: model.GroupId,
            WorkDaysWorkTime: model.WorkDaysWorkTime,
            TotalWorkTime: model.TotalWorkTime,
            TotalWorkDays: model.TotalWorkDays,
            TotalExpectedWorkDays: model.TotalExpectedWorkDays,
            ExpectedWorkTime: model.ExpectedWorkTime,
            WorkFreeDaysWorkTime: model.WorkFreeDaysWorkTime,
            WorkFreeDays: model.WorkFreeDays,
            Overtime: model.Overtime,
            TotalDaysOver: model.TotalDaysOver,
            TotalDaysUnder: model.TotalDaysUnder,
            GroupExpectedWorkTime: model.GroupExpectedWorkTime);
    }
}

public class OvertimeRequestHandler(
    OvertimeControllerService overtimeControllerService) : IRequestHandler<OvertimeReportsRequest, OvertimeReportsResponse>
{
    public async Task<OvertimeReportsResponse> Handle(OvertimeReportsRequest request, CancellationToken cancellationToken)
    {
        // A null GroupBy falls back to per-user grouping, while any number is cast straight to
        // GroupByUnit; cancellation is passed on to the service.
        var res = await overtimeControllerService.GetOvertimeAsync(
            from: request.From,
            to: request.To,
            teamId: request.TeamId,
            userIds: request.UserIds,
            grouping: (GroupByUnit?)request.GroupBy ?? GroupByUnit.User,
            daysOfWeek: AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
            today: request.Today, 
            cancellationToken: cancellationToken);
        
        // Rows stay in the order the service returned them.
        return new OvertimeReportsResponse(
            TotalDaysUnder: res.TotalDaysUnder,
            TotalOvertime: res.TotalOvertime,
            TotalWorkDays: res.TotalWorkDays,
            Rows: res.Rows.Select(OvertimeRow.CreateFromModel).ToArray());
    }
}
