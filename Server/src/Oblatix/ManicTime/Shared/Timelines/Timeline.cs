using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// One timeline of a user's device (or the server's tag timeline, Home "server"): its schema names
/// what its activities are, e.g. ManicTime/ComputerUsage (Active, Away), ManicTime/Applications,
/// ManicTime/Tags.
/// </summary>
public record Timeline
{
    public string TimelineKey { get; init; }
    public int OwnerId { get; init; }
    public string SchemaName { get; init; }
    public string Home { get; init; }
    public string DeviceName { get; init; }
    public Activity[] Activities { get; init; } = [];

    [JsonIgnore] public TimelineSchema Schema => new(new TimelineType(SchemaName));

    public string GetDeviceDisplayName() => DeviceName ?? Home;
}

public record TimelineSchema(TimelineType Type);

public record TimelineType(string Name);

/// <summary>A stretch of time on a timeline; GroupKey is what reports group it by.</summary>
public record Activity(DateTime Start, DateTime End, string Name, string GroupKey = null);

public static class TimelineSchemas
{
    public const string ComputerUsage = "ManicTime/ComputerUsage";
    public const string Tags = "ManicTime/Tags";
}
