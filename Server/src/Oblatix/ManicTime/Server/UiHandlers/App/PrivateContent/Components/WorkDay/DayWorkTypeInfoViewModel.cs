using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

/// <summary>The UI's day type, aligned by value with the server's DayWorkType.</summary>
public enum DayWorkTypeModel
{
    WorkDay = 0,
    WorkFreeDay = 1,
    Leave = 2
}

/// <summary>
/// Type comes from a numeric cast of the model's day type; Name is copied as given.
/// </summary>
public record DayWorkTypeInfoViewModel(DayWorkTypeModel Type, string Name);

public static class DayWorkTypeExtensions
{
    public static DayWorkTypeModel ToDayWorkTypeModel(this DayWorkType type) => (DayWorkTypeModel)type;
}
