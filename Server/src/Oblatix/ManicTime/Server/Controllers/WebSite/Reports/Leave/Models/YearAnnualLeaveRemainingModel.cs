namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

/// <summary>A user's annual leave days left in a year.</summary>
public record YearAnnualLeaveRemainingModel(int UserId, int Year, int TotalDaysRemaining, int? CarryOverDaysRemaining, DateOnly? CarryOverExpirationDate);
