namespace Oblatix.ManicTime.Server.Plugins.Scheduler;

/// <summary>
/// Runs a task after a delay; the delay the task returns schedules its next run, and null ends
/// the series. Schedule replaces a run still waiting; runs never overlap; StopAsync cancels the
/// running task's token and waits for it.
/// </summary>
public class AsyncTaskScheduler(Func<CancellationToken, Task<TimeSpan?>> task)
{
    private readonly CancellationTokenSource _stopped = new();
    private readonly object _lock = new();
    private CancellationTokenSource _pending;
    private Task _last = Task.CompletedTask;

    public void Schedule(TimeSpan delay)
    {
        lock (_lock)
        {
            if (_stopped.IsCancellationRequested)
                return;
            _pending?.Cancel();
            _pending?.Dispose();
            _pending = CancellationTokenSource.CreateLinkedTokenSource(_stopped.Token);
            _last = RunAsync(_last, delay, _pending.Token);
        }
    }

    public Task StopAsync()
    {
        lock (_lock)
        {
            _stopped.Cancel();
            return Task.WhenAny(_last);
        }
    }

    private async Task RunAsync(Task previous, TimeSpan delay, CancellationToken pending)
    {
        try
        {
            await Task.Delay(delay, pending).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        await Task.WhenAny(previous).ConfigureAwait(false);
        if (pending.IsCancellationRequested)
            return;
        var next = await task(_stopped.Token).ConfigureAwait(false);
        if (next != null)
            Schedule(next.Value);
    }
}
