/*
 * Describes a private UI request for per-user productivity scores over a date range, filtered by
 * users or team, grouping, weekdays and hours.
 */
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity;

[UiRequest(UiRequestAccess.Private)]
public record GetProductivityScoreForUsersRequest(
    DateOnly From,
    DateOnly To,
    string[] UserIds,
    int? TeamId,
    int GroupBy,
    string DaysOfWeek,
    string HoursOfDay) : IRequest<GetProductivityScoreForUsersResponse>;
