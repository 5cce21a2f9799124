/*
 * Authorized UI request for an overtime report over a date range, filterable by team, users and
 * weekdays, with a Today date supplied by the caller.
 */
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime;

[UiRequest(UiRequestAccess.Authorized)]
public record OvertimeReportsRequest(DateOnly From, DateOnly To, int? TeamId, string[] UserIds, int? GroupBy, string? DaysOfWeek, DateOnly Today) : IRequest<OvertimeReportsResponse>;
