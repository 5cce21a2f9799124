using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Core.Database;

/// <summary>
/// The global settings under "workTime". Times of day and durations are in seconds.
/// </summary>
public class WorkTimeSettings
{
    public DayOfWeek[] WorkDays { get; set; } = [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday];
    public int DayStart { get; set; }
    public int? ExpectedWorkTime { get; set; }
    public int? RequiredPresenceFrom { get; set; }
    public int? RequiredPresenceTo { get; set; }
    public CustomWorkTime[] CustomWorkTime { get; set; } = [];

    public DayStartShift DayStartShift() => new(TimeSpan.FromSeconds(DayStart));
}

/// <summary>
/// A user's own work time over a date interval (open ends when null); a null value falls back to
/// the global one. Key is "userId_anything".
/// </summary>
public record CustomWorkTime(
    string Key,
    DateOnly? From,
    DateOnly? To,
    DayOfWeek[] WorkDays,
    int? ExpectedWorkTime,
    int? RequiredPresenceFrom,
    int? RequiredPresenceTo)
{
    [JsonIgnore] public int UserId => int.Parse(Key.Split('_')[0]);
}

public static class CustomWorkTimeSettingsHelper
{
    /// <summary>The user's own required presence if the map has one, else the given from and to.</summary>
    public static Tuple<int?, int?> GetRequiredPresenceForUser(int userId, int? requiredPresenceFrom, int? requiredPresenceTo,
        Dictionary<int, Tuple<int, int>> expectedPresenceByUser)
    {
        return expectedPresenceByUser != null && expectedPresenceByUser.TryGetValue(userId, out var presence)
            ? Tuple.Create((int?)presence.Item1, (int?)presence.Item2)
            : Tuple.Create(requiredPresenceFrom, requiredPresenceTo);
    }

    public static int? GetExpectedDurationForUser(int userId, Dictionary<int, int> expectedUserWorkHoursByUser)
    {
        return expectedUserWorkHoursByUser != null && expectedUserWorkHoursByUser.TryGetValue(userId, out var duration)
            ? duration
            : null;
    }
}
