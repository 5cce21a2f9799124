/*
 * Totals, per user, the hours recorded against a named category. GetCategoriesByGroups loads the
 * category's groups and splits them by group type. It runs one GetByGroupsAsync query per type
 * with that type's keys, then sums the results by user Id. GetByGroupsAsync turns the raw filter
 * arguments into a GetTopGroupUsersQuery built on AnalyticsService's common query.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.TopGroupUsers;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity;

public class ProductivityReportService
{
    private readonly ICategoryDatabase _categoryDatabase;
    private readonly TopGroupUsersReports _topGroupUsersReports;
    private readonly AnalyticsService _analyticsService;

    public ProductivityReportService(ICategoryDatabase categoryDatabase, TopGroupUsersReports topGroupUsersReports, AnalyticsService analyticsService)
    {
        _categoryDatabase = categoryDatabase;
        _topGroupUsersReports = topGroupUsersReports;
        _analyticsService = analyticsService;
    }

    public async Task<TopGroupUserViewModel[]> GetCategoriesByGroups(string categoryName, int? maxResultCount, DateOnly from, DateOnly to, int? teamId,
        string[] userIds, int groupByUnit, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
    {
        var category = await _categoryDatabase.GetCategoryGroupsAsync(categoryName, cancellationToken);
        // Each group type is queried separately because the common query in GetByGroupsAsync is
        // built for one group type.
        var groupTypes = category.GroupBy(x => x.GroupType);
        var topGroupUsers = new List<TopGroupUserViewModel>();
        foreach (var groupType in groupTypes)
        {
            // maxResultCount is passed to each per-type query and is not applied again to the
            // merged result below.
            var data = await GetByGroupsAsync(
                groupType.Key,
                groupType.Select(g => g.Key).ToArray(),
                maxResultCount,
                from,
                to,
                teamId,
                userIds,
                groupByUnit,
                daysOfWeek,
                hoursOfDay,
                cancellationToken
            );
            topGroupUsers.AddRange(data);
        }

        // A user found under several group types becomes one entry, with summed hours and the name
        // from its first entry. For example, 3 h and 1.5 h merge to 4.5 h. A category with no
        // groups yields an empty array.
        return topGroupUsers.GroupBy(x => x.Id).Select(x =>
            new TopGroupUserViewModel()
            {
                Id = x.Key,
                Name = x.First().Name,
                TotalHours = x.Sum(g => g.TotalHours),
            }
        ).ToArray();
    }

    public async Task<TopGroupUserViewModel[]> GetByGroupsAsync(
        ReportGroupType groupType, string[] keys,
        int? maxResultCount,
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        int groupByUnit,
        string daysOfWeek, string hoursOfDay,
        CancellationToken cancellationToken)
    {
        // The team and user filters are built here for the given group type.
        var commonQuery = await _analyticsService.CreateReportQueryAsync(groupType, teamId, userIds, cancellationToken);
        // Dates are converted with ToDate and the day and hour strings are parsed by
        // AnalyticsService. The integer groupByUnit is cast directly to GroupByUnit.
        return await _topGroupUsersReports.GetAsync(new GetTopGroupUsersQuery(
            from.ToDate(),
            to.ToDate(),
            AnalyticsService.ParseDaysOfWeek(daysOfWeek),
            AnalyticsService.ParseHoursOfDay(hoursOfDay),
            (GroupByUnit)groupByUnit,
            keys,
            maxResultCount,
            commonQuery
        ), cancellationToken);
    }
}
