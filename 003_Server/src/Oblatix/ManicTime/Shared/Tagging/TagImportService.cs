using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    Immediate
}

/// <summary>Copies tags (the activities of a tag timeline) from one timeline into another.</summary>
public class TagImportService(ITimelineService timelineService)
{
    public Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken) =>
        timelineService.SaveTimelineAsync(target with { Activities = [..target.Activities, ..source.Activities] }, cancellationToken);
}
