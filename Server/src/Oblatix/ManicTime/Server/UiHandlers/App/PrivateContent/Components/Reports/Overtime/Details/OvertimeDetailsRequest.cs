/*
 * Defines the author-only UI request for overtime details: a date range, optional team and user
 * filters, grouping, weekdays and today.
 */
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime.Details;

[UiRequest(UiRequestAccess.Author)]
public record OvertimeDetailsRequest(DateOnly From, DateOnly To, int? TeamId, string[]? UserIds, int? GroupBy, string DaysOfWeek, DateOnly Today) : IRequest<OvertimeDetailsResponse>;
