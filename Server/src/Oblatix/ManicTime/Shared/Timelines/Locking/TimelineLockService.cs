/*
 * Hands out a per-key lock: a one-slot semaphore created on first request and kept in a dictionary
 * guarded by a monitor.
 */
namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>One writer at a time for each timeline.</summary>
public class TimelineLockService
{
    private readonly Dictionary<string, SemaphoreSlim> _locks = new();

    public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
            if (!_locks.TryGetValue(timelineKey, out semaphore))
                _locks[timelineKey] = semaphore = new SemaphoreSlim(1, 1);
        // A timeout throws TimeoutException. The returned handle must be disposed exactly once to
        // free the key.
        if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException($"Timeline {timelineKey} is locked.");
        return new Release(semaphore);
    }

    private class Release(SemaphoreSlim semaphore) : IDisposable
    {
        public void Dispose() => semaphore.Release();
    }
}
