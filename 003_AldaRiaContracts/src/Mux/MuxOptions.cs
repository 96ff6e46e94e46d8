namespace AldaRia.Contracts.Mux;

/// <summary>The windows, limits, timers and static streams of a <see cref="MuxConnection"/>; both ends must agree on the
/// static streams.</summary>
public sealed class MuxOptions
{
    /// <summary>Each path's rate-controller options.</summary>
    public MuxRateOptions Rate { get; init; } = new();

    /// <summary>How long this end may hold an ACK; at most 100 ms, the most the peer allows for it.</summary>
    public TimeSpan MaxAckDelay { get; init; } = TimeSpan.FromMilliseconds(25);

    /// <summary>Passed to the scheduler; null is its own default of 100 ms.</summary>
    public TimeSpan? BulkFloorAfter { get; init; }

    /// <summary>Passed to the scheduler; 0 or less disables the bulk floor.</summary>
    public int BulkFloorEvery { get; init; } = 10;

    /// <summary>Connection credit, both ways, in bytes.</summary>
    public long ConnectionWindow { get; init; } = 1024 * 1024;

    /// <summary>How many dynamic streams the peer may have open at once.</summary>
    public int MaxStreams { get; init; } = 100;

    /// <summary>Streams with ids below 64 that both ends create alike.</summary>
    public IReadOnlyList<MuxStaticStream> StaticStreams { get; init; } = [];

    /// <summary>Each dynamic stream's first receive window and its ceiling.</summary>
    public int DynamicWindow { get; init; } = 256 * 1024;
    public int DynamicMaxWindow { get; init; } = 1024 * 1024;

    /// <summary>The most written but unacknowledged bytes of all streams together.</summary>
    public long SendQueueLimit { get; init; } = 16 * 1024 * 1024;

    /// <summary>Nothing from the peer for this long closes the connection with <see cref="MuxError.IdleTimeout"/>.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>A ping goes when nothing is in flight for this long: well under <see cref="IdleTimeout"/> and under the path
    /// manager's failover times, or an idle lane is failed.</summary>
    public TimeSpan KeepAlive { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>Follow the path of the peer's newest non-probing packet; off unless asked.</summary>
    public bool FollowPeer { get; init; }

    /// <summary>With <see cref="FollowPeer"/>: how long the active path may fall silent before the follower takes another.</summary>
    public TimeSpan FollowerFailover { get; init; } = TimeSpan.FromSeconds(1);
}

/// <summary>A stream both ends create with the connection: an id below 64, a window both ends give alike, and for datagrams an
/// optional expiry.</summary>
public sealed record MuxStaticStream(ulong Id, MuxStreamKind Kind, MuxClass Class, long Group, int Weight,
    int InitialWindow, int MaxWindow, TimeSpan? MaxAge, string Name);
