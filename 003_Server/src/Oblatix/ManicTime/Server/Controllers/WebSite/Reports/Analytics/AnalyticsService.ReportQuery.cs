using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

public partial class AnalyticsService
{
    /// <summary>The users of the team and of the user ids, for the given group type.</summary>
    public Task<ReportQuery> CreateReportQueryAsync(ReportGroupType groupType, int? teamId, string[] userIds, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
