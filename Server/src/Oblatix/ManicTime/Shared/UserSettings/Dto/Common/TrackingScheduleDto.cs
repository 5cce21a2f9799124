/*
 * A serializable schedule shape: a list of days, each with a day-of-week number and the periods
 * when tracking is on. Each period is a From and To string.
 */
namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>When the tracker tracks: on the listed days, in the listed periods ("hh:mm").</summary>
public class TrackingScheduleDto
{
    public Day[] Days { get; set; }
}

public class Day
{
    /// <summary>
    /// The empty constructors let serializers create the object and then fill its properties.
    /// </summary>
    public Day()
    {
    }

    public Day(int dayOfWeek, TrackingEnabledDto[] trackingEnabled)
    {
        DayOfWeek = dayOfWeek;
        TrackingEnabled = trackingEnabled;
    }

    public int DayOfWeek { get; set; }
    public TrackingEnabledDto[] TrackingEnabled { get; set; }
}

public class TrackingEnabledDto
{
    public TrackingEnabledDto()
    {
    }

    public TrackingEnabledDto(string from, string to)
    {
        From = from;
        To = to;
    }

    public string From { get; set; }
    public string To { get; set; }
}
