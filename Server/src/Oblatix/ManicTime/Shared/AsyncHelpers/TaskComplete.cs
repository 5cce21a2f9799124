/*
 * Retry helper that repeats an asynchronous action until it completes.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers;

public enum ErrorPolicy
{
    /// <summary>
    /// The only policy.
    /// </summary>
    RetryIndefinitely
}

public static class TaskComplete
{
    /// <summary>Runs the action until it succeeds, logging each failure and waiting a second.</summary>
    public static async Task RetryAsync(ErrorPolicy errorPolicy, Func<Task> action, ILogger logger, CancellationToken cancellationToken = default)
    {
        while (true)
        {
            // Once the token is cancelled, the failure is not caught and propagates.
            try
            {
                await action().ConfigureAwait(false);
                return;
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                logger.LogWarning(exception, "Retrying after an error.");
                // A cancel during the wait throws out of the loop.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
