namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance.Details;

/// <summary>Aligned by value with the server's DayWorkType.</summary>
public enum DayWorkType2
{
    WorkDay = 0,
    WorkFreeDay = 1,
    Leave = 2
}
