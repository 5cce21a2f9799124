namespace Oblatix.ManicTime.Shared;

/// <summary>Runs one piece of work at a time; a call made while it runs starts nothing.</summary>
public class SingleInstanceTask
{
    private int _running;

    /// <summary>True when this call ran the work, false when another run was still going.</summary>
    public async Task<bool> ExecuteIfNotRunningAsync(Func<Task> work)
    {
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return false;
        try
        {
            await work().ConfigureAwait(false);
            return true;
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }
}
