namespace Jallenix.ViewModels.Games;

/// <summary>
/// A round's running time, pauses left out. While it runs, its tick is called every quarter second.
/// </summary>
public sealed class GameClock(TimeProvider time)
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);
    private TimeSpan _before;
    private long _since;
    private CancellationTokenSource? _running;
    private Func<Task>? _tick;

    public TimeSpan Elapsed => _before + (_running is null ? TimeSpan.Zero : time.GetElapsedTime(_since));

    /// <summary>
    /// Starts again from zero with a new tick.
    /// </summary>
    public void Restart(Func<Task>? tick)
    {
        Stop();
        _before = TimeSpan.Zero;
        _tick = tick;
        Resume();
    }

    public void Resume()
    {
        if (_running is not null)
        {
            return;
        }

        _running = new CancellationTokenSource();
        _since = time.GetTimestamp();
        if (_tick is not null)
        {
            _ = RunAsync(_tick, _running.Token);
        }
    }

    public void Stop()
    {
        _before = Elapsed;
        _running?.Cancel();
        _running?.Dispose();
        _running = null;
    }

    private async Task RunAsync(Func<Task> tick, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await Task.Delay(Interval, time, cancellationToken);
                await tick();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
