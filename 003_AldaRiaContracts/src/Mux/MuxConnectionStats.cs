namespace AldaRia.Contracts.Mux;

/// <summary>A snapshot of a connection's counters and of its active path's rate controller.</summary>
public readonly record struct MuxConnectionStats(
    long PacketsSent,
    long PacketsReceived,
    long PacketsLost,
    long BytesSent,
    long BytesReceived,
    long Ptos,
    long Rate,
    long Window,
    long InFlight,
    double SmoothedRttMs,
    double BaseRttMs,
    double QueueMs,
    int Streams);
