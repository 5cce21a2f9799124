/*
 * Builds the user set behind a report from explicit user ids and a team's members, following
 * member teams recursively, then loads those users.
 */
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

public partial class AnalyticsService
{
    /// <summary>
    /// The users of the team (and of its member teams) and of the user ids, for the given group type;
    /// every user when neither is given.
    /// </summary>
    public async Task<ReportQuery> CreateReportQueryAsync(ReportGroupType groupType, int? teamId, string[] userIds, CancellationToken cancellationToken) =>
        new(groupType, (await GetReportUsersAsync(teamId, userIds, cancellationToken)).Select(u => u.UserId).ToArray());

    private async Task<ServerUser[]> GetReportUsersAsync(int? teamId, string[] userIds, CancellationToken cancellationToken)
    {
        var ids = (userIds ?? []).Select(int.Parse).ToList();
        if (teamId != null)
            ids.AddRange(TeamUserIds(await teamDatabase.GetAllAsync(cancellationToken), teamId.Value, []));
        // Every user is loaded only when there is no team and no ids; a team with no members still
        // filters by an empty id list.
        var query = teamId == null && ids.Count == 0 ? UserDatabaseQuery.All : UserDatabaseQuery.All.WithUserIds(ids.ToArray());
        return await userDatabase.GetAsync(query, cancellationToken);
    }

    /// <summary>
    /// A team is expanded only on its first visit, so cycles end. A user reached through several
    /// teams is added once per path.
    /// </summary>
    private static IEnumerable<int> TeamUserIds(Team[] teams, int teamId, HashSet<int> seen) =>
        seen.Add(teamId)
            ? teams.Where(t => t.Id == teamId).SelectMany(t => t.Members)
                .SelectMany(m => m.Type == TeamMemberType.User ? [m.ObjectId] : TeamUserIds(teams, m.ObjectId, seen))
            : [];
}
