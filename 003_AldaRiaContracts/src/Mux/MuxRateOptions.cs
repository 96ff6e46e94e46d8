namespace AldaRia.Contracts.Mux;

public sealed class MuxRateOptions
{
    /// <summary>Before a path has been measured. Bytes per second.</summary>
    public long InitialRate { get; init; } = 512 * 1024;

    /// <summary>It never goes below this; a dead path is declared by the failure timer, not by the rate fading to nothing.</summary>
    public long MinRate { get; init; } = 32 * 1024;

    /// <summary>The highest rate a path is allowed, 1 GiB/s. Bytes per second.</summary>
    public long MaxRate { get; init; } = 1024L * 1024 * 1024;

    /// <summary>The standing queue a path can build before losses are suspected, as time at the path's own speed.</summary>
    public TimeSpan QueueTarget { get; init; } = TimeSpan.FromMilliseconds(15);

    /// <summary>Tokens can accumulate for this long with nothing to send.</summary>
    public TimeSpan Burst { get; init; } = TimeSpan.FromMilliseconds(2);
}
