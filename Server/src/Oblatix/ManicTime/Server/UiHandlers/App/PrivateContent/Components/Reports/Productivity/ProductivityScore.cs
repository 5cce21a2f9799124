/*
 * Builds one user's productivity row from a top-group-user report entry, keeping its id and name
 * and using the entry's TotalHours as the score.
 */
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.TopGroupUsers;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity;

public record ProductivityScore(
        string Id,
        string Name,
        double Score)
{
    /// <summary>
    /// The Score is TotalHours copied as is, so it carries the same units and range.
    /// </summary>
    public static ProductivityScore Create(TopGroupUserViewModel user)
    {
        return new ProductivityScore(user.Id, user.Name, user.TotalHours);
    }
}
