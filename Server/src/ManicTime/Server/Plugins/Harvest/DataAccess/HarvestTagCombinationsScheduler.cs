/*
 * Runs a periodic refresh of Harvest tag combinations through an AsyncTaskScheduler whose callback
 * is ProcessRequestsAsync. Start sets up the first run one minute out, but only when a Harvest
 * client secret is configured. The public Schedule sets it up with no such check. Each run calls
 * the updater and returns the next delay: one hour after a true result, one minute after a false
 * result or an error, and null when the run's own token is cancelled.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using ManicTime.Server.Plugins.Harvest.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Plugins.Scheduler;

namespace ManicTime.Server.Plugins.Harvest.DataAccess;
public class HarvestTagCombinationsScheduler : IPluginScheduler
{
    private readonly HarvestTagCombinationsUpdater _tagCombinationsUpdater;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ISecretProtector _secretProtector;
    private readonly ILogger<HarvestTagCombinationsScheduler> _logger;
    /// <summary>
    /// Created in the constructor around ProcessRequestsAsync, and Stop awaits its StopAsync.
    /// </summary>
    private readonly AsyncTaskScheduler _taskScheduler;

    public HarvestTagCombinationsScheduler(
        HarvestTagCombinationsUpdater tagCombinationsUpdater,
        ILogger<HarvestTagCombinationsScheduler> logger,
        GlobalAppSettings globalAppSettings,
        ISecretProtector secretProtector)
    {
        _tagCombinationsUpdater = tagCombinationsUpdater;
        _logger = logger;
        _globalAppSettings = globalAppSettings;
        _secretProtector = secretProtector;
        _taskScheduler = new AsyncTaskScheduler(ProcessRequestsAsync);
    }

    public void Schedule()
    {
        _taskScheduler.Schedule(TimeSpan.FromMinutes(1));
    }

    private void Schedule(TimeSpan time)
    {
        _taskScheduler.Schedule(time);
    }

    public void Start()
    {
        var configuration = _globalAppSettings.GetSnapshot().GetHarvestConfiguration(_secretProtector);
        // With no configuration, or no client secret, nothing is scheduled here, so no runs happen
        // until Schedule is called.
        if (configuration?.ClientSecret == null)
            return;

        Schedule(TimeSpan.FromMinutes(1));
    }

    public Task Stop()
    {
        return _taskScheduler.StopAsync();
    }
    
    private async Task<TimeSpan?> ProcessRequestsAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var trace = Profiler.NewTask(nameof(HarvestTagCombinationsScheduler));
            var harvestHasTasks = await _tagCombinationsUpdater.UpdateHarvestTasksAsync(cancellationToken).ConfigureAwait(false);
            return harvestHasTasks
                ? TimeSpan.FromHours(1)
                : TimeSpan.FromMinutes(1);
        }
        catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
        {
            // Only cancellation of this run's own token gives null. Cancellation from any other
            // token falls through to the general handler, which logs it and retries in a minute.
            return null;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error processing requests");
            return TimeSpan.FromMinutes(1);
        }
    }
}
