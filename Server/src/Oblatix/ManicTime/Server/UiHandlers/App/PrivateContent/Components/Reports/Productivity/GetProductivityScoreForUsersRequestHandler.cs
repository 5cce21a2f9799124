/*
 * Computes a productivity score for each user from the hours recorded in the "productive" and
 * "unproductive" server categories. Handle calls ProductivityReportService once for each category,
 * one after the other, with the same request filters. It then merges the two user lists into one
 * score per user.
 */
using Oblatix.ManicTime.Shared.Mediator;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity;

public class GetProductivityScoreForUsersRequestHandler : IRequestHandler<GetProductivityScoreForUsersRequest, GetProductivityScoreForUsersResponse>
{
    private readonly ProductivityReportService _productivityReportService;

    public GetProductivityScoreForUsersRequestHandler(ProductivityReportService productivityReportService)
    {
        _productivityReportService = productivityReportService;
    }

    public async Task<GetProductivityScoreForUsersResponse> Handle(GetProductivityScoreForUsersRequest request, CancellationToken cancellationToken)
    {
        var productive = await GetReportDataForServerFolder("productive");
        var unproductive = await GetReportDataForServerFolder("unproductive");

        return new GetProductivityScoreForUsersResponse(GetByUserProductivityTableData(productive, unproductive));

        async Task<Shared.Reporting.ReportQueries.TopGroupUsers.TopGroupUserViewModel[]> GetReportDataForServerFolder(string serverFolderName)
        {
            return await _productivityReportService.GetCategoriesByGroups(
                categoryName: serverFolderName,
                maxResultCount: null,
                from: request.From,
                to: request.To,
                teamId: request.TeamId,
                userIds: request.UserIds,
                groupByUnit: request.GroupBy,
                daysOfWeek: request.DaysOfWeek,
                hoursOfDay: request.HoursOfDay,
                cancellationToken: cancellationToken);
        }
    }

    private ProductivityScore[]? GetByUserProductivityTableData(Shared.Reporting.ReportQueries.TopGroupUsers.TopGroupUserViewModel[]? productive, Shared.Reporting.ReportQueries.TopGroupUsers.TopGroupUserViewModel[]? unproductive)
    {
        // If either list is null, the response carries null rows rather than a partial list.
        if (productive == null || unproductive == null)
            return null;

        // A user found in only one list still gets a row, with that user's missing hours counted
        // as 0. DistinctBy keeps the first occurrence, so the name comes from the productive list
        // when the user appears in both.
        return productive.Concat(unproductive)
            .DistinctBy(d => d.Id)
            .Select(u => new ProductivityScore(u.Id, u.Name, CalculateProductivityFactor(GetTotalHoursForAttribute(unproductive, u.Id), GetTotalHoursForAttribute(productive, u.Id))))
            .ToArray();
    }

    private double CalculateProductivityFactor(double unproductiveHours, double productiveHours)
    {
        // Handle divide by zero
        var totalTime = productiveHours + unproductiveHours;
        // The score is productive hours times the productive share, productive² divided by total.
        // For example, 6 productive and 2 unproductive hours give 36 / 8 = 4.5. A user with only
        // unproductive time scores 0, and no time at all also gives 0.
        return totalTime != 0 ? productiveHours * productiveHours / totalTime : 0;
    }

    private static double GetTotalHoursForAttribute(Shared.Reporting.ReportQueries.TopGroupUsers.TopGroupUserViewModel[] groupData, string id)
    {
        // Takes the first entry with a matching Id, or 0 hours when the user is absent from that
        // list.
        return groupData.FirstOrDefault(d => d.Id == id)?.TotalHours ?? 0;
    }
}
