namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance.Details;

/// <summary>
/// Type comes from a numeric cast of the model's day type; Name is copied as given.
/// </summary>
public record DayWorkTypeInfoViewModel2(DayWorkType2 Type, string Name);
