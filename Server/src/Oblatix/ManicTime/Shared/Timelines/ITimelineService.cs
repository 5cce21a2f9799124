/*
 * Defines the interface for reading, saving and deleting timelines by key, and implements it over
 * a list in timelines.json. Saving replaces any timeline with the same key, so each key appears
 * once in the file.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);
    Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);
    Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken);
    Task DeleteTimelineAsync(string timelineKey, string reason, string deletedBy, CancellationToken cancellationToken);
}

/// <summary>The timelines, with their activities, kept in timelines.json in the data folder.</summary>
public class TimelineService(DataFolder dataFolder) : ITimelineService
{
    private readonly JsonFile<List<Timeline>> _file = new(dataFolder, "timelines.json");

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => Task.FromResult(_file.Read(t => t.ToArray()));

    /// <summary>
    /// SingleOrDefault gives null for an unknown key and throws if the file holds the key twice.
    /// </summary>
    public Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default) =>
        Task.FromResult(_file.Read(t => t.SingleOrDefault(x => x.TimelineKey == timelineKey)));

    public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        _file.Write(t =>
        {
            // Removing before adding makes save work as both insert and update; the saved timeline
            // ends up last.
            t.RemoveAll(x => x.TimelineKey == timeline.TimelineKey);
            t.Add(timeline);
        });
        return Task.CompletedTask;
    }

    public Task DeleteTimelineAsync(string timelineKey, string reason, string deletedBy, CancellationToken cancellationToken)
    {
        // Deleting an unknown key changes nothing.
        _file.Write(t => t.RemoveAll(x => x.TimelineKey == timelineKey));
        return Task.CompletedTask;
    }
}
