using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    Immediate
}

/// <summary>Copies tags (the activities of a tag timeline) from one timeline into another.</summary>
public class TagImportService(ITimelineService timelineService)
{
    /// <summary>The caller holds the target's lock, so the tags are added to the target as it is now.</summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken)
    {
        var current = await timelineService.GetTimelineAsync(target.TimelineKey, cancellationToken).ConfigureAwait(false) ?? target;
        await timelineService.SaveTimelineAsync(current with { Activities = [..current.Activities, ..source.Activities] }, cancellationToken).ConfigureAwait(false);
    }
}
