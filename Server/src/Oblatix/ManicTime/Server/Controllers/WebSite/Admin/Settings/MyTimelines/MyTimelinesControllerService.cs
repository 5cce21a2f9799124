/*
 * Merges one timeline into its owner's server tag timeline and then deletes the source. First it
 * checks EditTimelines, loads the source and finds the owner's server tag timeline. It refuses the
 * merge when the two keys are equal. Tags are imported while only the target is locked. That lock
 * is released before the source is locked for deletion, so the two locks are never held together.
 * Each lock waits at most 10 seconds.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
	private readonly ITimelineService _timelineService;
	private readonly ServerTagTimelineService _serverTagTimelineService;
	private readonly TagImportService _tagImportService;
	private readonly TimelineLockService _timelineLockService;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	
	public MyTimelinesControllerService(
		ITimelineService timelineService, 
		ServerTagTimelineService serverTagTimelineService,
		TagImportService tagImportService,
		TimelineLockService timelineLockService,
		IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		_timelineService = timelineService;
		_serverTagTimelineService = serverTagTimelineService;
		_tagImportService = tagImportService;
		_timelineLockService = timelineLockService;
		_authorizationTokenAccessor = authorizationTokenAccessor;
	}

	public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);
		var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey).ConfigureAwait(false);
		// An unknown key raises NotFoundException, so no lock is taken and nothing is changed.
		if (sourceTimeline == null)
			throw new NotFoundException("Timeline " + sourceTimelineKey + " not found!");
		var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
		if (serverTagTimeline == null)
			throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
		// Without this check the timeline would import its own tags and then be deleted.
		if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
			throw new OperationValidationException("Cannot merge same timeline!");
		// The target stays locked only for the import, with TagMode.Immediate.
		using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
			await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Immediate, cancellationToken).ConfigureAwait(false);
		// Deletion starts only after the import has finished, so an import that throws leaves the
		// source in place.
		using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
			await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
	}
}
