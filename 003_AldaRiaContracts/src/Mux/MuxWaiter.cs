using System.Diagnostics;

namespace AldaRia.Contracts.Mux;

/// <summary>The pump's sleep: <see cref="Wait"/> returns after the given time or as soon as it is poked; a poke that comes
/// first makes the next wait return at once.</summary>
internal sealed class MuxWaiter : IDisposable
{
    private readonly object _lock = new();
    private bool _poked, _disposed;

    /// <summary>How late a wait may wake: its time is rounded up to whole milliseconds, and on Windows the timer ticks every
    /// 15.6 ms.</summary>
    public double GranularityMs { get; } = OperatingSystem.IsWindows() ? 16 : 1;

    /// <summary>Wakes the waiter; never waits itself.</summary>
    public void Poke()
    {
        lock (_lock)
        {
            _poked = true;
            Monitor.Pulse(_lock);
        }
    }

    /// <summary>Sleeps for at most <paramref name="ticks"/> Stopwatch ticks, or until poked.</summary>
    public void Wait(long ticks)
    {
        var ms = (int)Math.Ceiling(Math.Clamp(ticks, 0, Stopwatch.Frequency) * 1000.0 / Stopwatch.Frequency);
        lock (_lock)
        {
            if (!_poked && !_disposed && ms > 0) Monitor.Wait(_lock, ms);
            _poked = false;
        }
    }

    /// <summary>From here on no wait sleeps.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            Monitor.PulseAll(_lock);
        }
    }
}
