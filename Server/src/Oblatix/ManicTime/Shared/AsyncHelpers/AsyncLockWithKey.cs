/*
 * Serializes work per string key with a one-slot semaphore per key. It counts holders and waiters
 * so that an unused key can be dropped.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>One holder at a time for each key; a key's lock is dropped when nobody holds or waits for it.</summary>
public class AsyncLockWithKey(bool removeUnused)
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.GetValueOrDefault(key, (Semaphore: new SemaphoreSlim(1, 1), Users: 0));
            // Counted before waiting, so Leave never drops a semaphore that someone is still
            // queued on.
            _locks[key] = (entry.Semaphore, entry.Users + 1);
            semaphore = entry.Semaphore;
        }
        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // On cancellation or failure, the count is undone before rethrowing.
            Leave(key);
            throw;
        }
        return new Releaser(() =>
        {
            semaphore.Release();
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            // With removeUnused off, entries stay with a zero count and their semaphore is reused.
            if (entry.Users == 1 && removeUnused)
                _locks.Remove(key);
            else
                _locks[key] = (entry.Semaphore, entry.Users - 1);
        }
    }

    private class Releaser(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}
