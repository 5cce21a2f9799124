namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

public static class RangeService
{
    /// <summary>
    /// Seconds from start to end (both seconds since midnight); an end before the start lies on the
    /// next day. Null when either is missing.
    /// </summary>
    public static long? GetDuration(long? start, long? end)
    {
        if (start == null || end == null)
            return null;
        var duration = end.Value - start.Value;
        return duration < 0 ? duration + 24 * 60 * 60 : duration;
    }
}
