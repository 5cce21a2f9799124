using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>A user's server tag timeline: their tag timeline kept on the server (Home "server").</summary>
public class ServerTagTimelineService(ITimelineService timelineService)
{
    public async Task<Timeline> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        .FirstOrDefault(t => t.OwnerId == ownerId && t.SchemaName == TimelineSchemas.Tags && t.Home == "server");
}
