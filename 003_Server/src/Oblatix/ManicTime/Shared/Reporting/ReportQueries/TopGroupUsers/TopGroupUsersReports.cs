namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.TopGroupUsers;

/// <summary>
/// Hours per group (user) in the activities of the query's group type whose key is one of Keys,
/// from From to To (exclusive), on the given days of week and hours of day (null: every one).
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

public class TopGroupUsersReports
{
    public Task<TopGroupUserViewModel[]> GetAsync(GetTopGroupUsersQuery query, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
