/*
 * Overtime report result with nullable totals for days under, overtime and work days, plus
 * optional rows.
 */
namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime;

public record OvertimeReportsResponse(
    int? TotalDaysUnder,
    int? TotalOvertime,
    int? TotalWorkDays,
    OvertimeRow[]? Rows);
