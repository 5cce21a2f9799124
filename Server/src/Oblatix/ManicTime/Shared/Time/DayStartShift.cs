namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// When a work day starts (the work-time setting workTime.dayStart): activity before it belongs to
/// the day before.
/// </summary>
public record DayStartShift(TimeSpan Shift)
{
    public TimeSpan DayStartTime() => Shift;
}

/// <summary>Times of day (TimeSpan since midnight) measured against the shifted day start.</summary>
public static class TimeOfDayExtensions
{
    private const long DaySeconds = 24 * 60 * 60;

    public static long ToTimeSpanSeconds(this TimeSpan time) => (long)time.TotalSeconds;

    /// <summary>A start at the day start is 0 elapsed.</summary>
    public static long StartTimeToElapsedSinceDayStart(this TimeSpan start, DayStartShift dayStartShift)
    {
        var elapsed = start.ToTimeSpanSeconds() - dayStartShift.DayStartTime().ToTimeSpanSeconds();
        return elapsed < 0 ? elapsed + DaySeconds : elapsed;
    }

    /// <summary>An end at the day start is the end of the day: a whole day elapsed.</summary>
    public static long EndTimeToElapsedSinceDayStart(this TimeSpan end, DayStartShift dayStartShift)
    {
        var elapsed = end.ToTimeSpanSeconds() - dayStartShift.DayStartTime().ToTimeSpanSeconds();
        return elapsed <= 0 ? elapsed + DaySeconds : elapsed;
    }

    /// <summary>The time of day that lies the given seconds after the day start.</summary>
    public static TimeSpan ElapsedSinceDayStartToTime(this long elapsed, DayStartShift dayStartShift) =>
        TimeSpan.FromSeconds((elapsed + dayStartShift.DayStartTime().ToTimeSpanSeconds()) % DaySeconds);
}
