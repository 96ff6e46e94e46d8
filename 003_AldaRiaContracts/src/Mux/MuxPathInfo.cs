namespace AldaRia.Contracts.Mux;

/// <summary>
/// A machine-readable snapshot of one QUIC path on the data socket.
///
/// Kept separate from the log line so every consumer reads the same fields instead of parsing them back out of
/// text. Durations are milliseconds relative to the snapshot, and the packet counters are totals for the path's
/// lifetime: consecutive snapshots difference them to get a loss rate.
/// </summary>
public readonly record struct MuxPathInfo(
    /// Whether this path is still in use.
    bool Active,
    /// Whether this path has been abandoned.
    bool Abandoned,
    /// Since a datagram from the peer was last received on this path.
    double SinceReceivedMs,
    /// Since the peer last acknowledged data on this path.
    double SinceAckedMs,
    /// Since a probe on this path was last answered.
    double SinceAnsweredMs,
    /// The round-trip time measured by the last probe on this path.
    double ProbeRttMs,
    /// Bytes still unacknowledged on this path.
    long InFlight,
    /// The path's smoothed round-trip time.
    double SmoothedRttMs,
    /// The path's transmit rate.
    long Rate,
    /// Total datagrams sent on this path, and the denominator for <see cref="PacketsLost"/> as a loss rate.
    long PacketsSent,
    /// Total datagrams received on this path.
    long PacketsReceived,
    /// Total datagrams this path declared lost.
    long PacketsLost);
