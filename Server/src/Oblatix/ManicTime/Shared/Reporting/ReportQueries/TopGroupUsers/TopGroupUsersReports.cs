using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.TopGroupUsers;

/// <summary>
/// Hours per group (user) in the activities of the query's group type whose key is one of Keys,
/// on the days from From to To (both included), on the given days of week and hours of day (null:
/// every one).
/// </summary>
public record GetTopGroupUsersQuery(
    DateTime From,
    DateTime To,
    DayOfWeek[] DaysOfWeek,
    int[] HoursOfDay,
    GroupByUnit GroupBy,
    string[] Keys,
    int? MaxResultCount,
    ReportQuery CommonQuery);

public class TopGroupUserViewModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    public double TotalHours { get; set; }
}

/// <summary>The groups with the most hours first; groups with no hours are left out.</summary>
public class TopGroupUsersReports(ITimelineService timelineService, IUserDatabase userDatabase)
{
    public async Task<TopGroupUserViewModel[]> GetAsync(GetTopGroupUsersQuery query, CancellationToken cancellationToken)
    {
        var schemaName = query.CommonQuery.GroupType == ReportGroupType.Tags ? TimelineSchemas.Tags : "ManicTime/Applications";
        var users = (await userDatabase.GetUsersAsync(cancellationToken, query.CommonQuery.UserIds)).ToDictionary(u => u.UserId);
        var hours = (await timelineService.GetTimelinesAsync(cancellationToken))
            .Where(t => t.SchemaName == schemaName && users.ContainsKey(t.OwnerId))
            .SelectMany(t => t.Activities.Where(a => query.Keys.Contains(a.GroupKey)).Select(a => (User: users[t.OwnerId], Hours: Hours(a, query))))
            .Where(x => x.Hours > 0);
        var groups = query.GroupBy == GroupByUnit.Total
            ? hours.GroupBy(_ => DayWorkSummaryGroup.Total)
            : hours.GroupBy(x => new DayWorkSummaryGroup(x.User.UserId.ToString(), x.User.DisplayName));
        var result = groups.Select(g => new TopGroupUserViewModel { Id = g.Key.Id, Name = g.Key.Name, TotalHours = g.Sum(x => x.Hours) })
            .OrderByDescending(g => g.TotalHours);
        return (query.MaxResultCount is { } max ? result.Take(max) : result).ToArray();
    }

    /// <summary>The activity's hours within the query's days, counting only its days of week and hours of day.</summary>
    private static double Hours(Activity activity, GetTopGroupUsersQuery query)
    {
        var start = activity.Start < query.From ? query.From : activity.Start;
        var end = activity.End < query.To.Date.AddDays(1) ? activity.End : query.To.Date.AddDays(1);
        var hours = 0.0;
        while (start < end)
        {
            var next = start.Date.AddHours(start.Hour + 1);
            if (next > end)
                next = end;
            if ((query.DaysOfWeek == null || query.DaysOfWeek.Contains(start.DayOfWeek)) && (query.HoursOfDay == null || query.HoursOfDay.Contains(start.Hour)))
                hours += (next - start).TotalHours;
            start = next;
        }
        return hours;
    }
}
