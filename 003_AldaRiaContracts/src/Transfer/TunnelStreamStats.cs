namespace AldaRia.Contracts.Transfer;

/// <summary>
/// Telemetry snapshot from the mux send pump (manager side). Exposed so higher-level features can adapt quality from measured throughput and RTT.
/// </summary>
public readonly record struct TunnelStreamStats(long BytesUp, long BytesDown, long InFlightBytes, int Window, double RttMs, bool PeerNew);
