namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>Which timelines a category's group keys match: ManicTime/Applications or ManicTime/Tags.</summary>
public enum ReportGroupType
{
    Applications,
    Tags
}

public static class DateOnlyExtensions
{
    /// <summary>Midnight at the start of the date.</summary>
    public static DateTime ToDate(this DateOnly date) => date.ToDateTime(TimeOnly.MinValue);
}
