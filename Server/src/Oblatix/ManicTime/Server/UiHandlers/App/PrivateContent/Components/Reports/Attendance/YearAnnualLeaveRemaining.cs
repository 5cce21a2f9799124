/*
 * Carries one user's remaining annual leave for one year to the UI, including carry-over days and
 * the date they expire.
 */
using System.Text.Json.Serialization;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

public record YearAnnualLeaveRemaining(int UserId, int Year, int TotalDaysRemaining, int? CarryOverDaysRemaining, DateOnly? CarryOverExpirationDate)
{
    /// <summary>
    /// Copies all five values unchanged, so a null carry-over count or expiration date stays null.
    /// </summary>
    public static YearAnnualLeaveRemaining CreateFromModel(YearAnnualLeaveRemainingModel model)
    {
        return new YearAnnualLeaveRemaining(
            UserId: model.UserId,
            Year: model.Year,
            TotalDaysRemaining: model.TotalDaysRemaining,
            CarryOverDaysRemaining: model.CarryOverDaysRemaining,
            CarryOverExpirationDate: model.CarryOverExpirationDate);
    }
}
