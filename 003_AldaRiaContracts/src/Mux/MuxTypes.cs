/*
 * Shared mux vocabulary: what the scheduler reads from each stream, traffic classes, error codes,
 * frame types and stream kinds.
 */
namespace AldaRia.Contracts.Mux;

/// <summary>Поток, который планировщик мультиплексора может обслужить.</summary>
public interface IMuxSchedulable
{
    MuxClass Class { get; }
    long Group { get; }
    int Weight { get; }
    bool Sendable { get; }
    bool HasRepair { get; }
}

/// <summary>Класс трафика.</summary>
public enum MuxClass : byte
{
    Control = 0,
    Interactive = 1,
    Messaging = 2,
    Bulk = 3,
}

/// <summary>Код ошибки мультиплексора.</summary>
public enum MuxError : ulong
{
    /// <summary>
    /// None is zero, so default(MuxError) means no error.
    /// </summary>
    None = 0,
    Internal = 1,
    FlowControl = 3,
    StreamLimit = 4,
    StreamState = 5,
    FinalSize = 6,
    FrameEncoding = 7,
    Protocol = 10,
    /// <summary>
    /// IdleTimeout and Disposed sit above 255, which is why the enum is backed by ulong rather than
    /// byte.
    /// </summary>
    IdleTimeout = 256,
    Disposed = 257,
}

/// <summary>Тип кадра.</summary>
public enum MuxFrameType : byte
{
    Padding = 0,
    Ping = 1,
    Ack = 2,
    StreamOpen = 3,
    Stream = 8,
    MaxData = 16,
    MaxStreamData = 17,
    MaxStreams = 18,
    ResetStream = 19,
    StopSending = 20,
    Datagram = 21,
    PathChallenge = 22,
    PathResponse = 23,
    Close = 24,
    Blocked = 25,
}

/// <summary>Вид потока.</summary>
public enum MuxStreamKind : byte
{
    Reliable = 0,
    Datagram = 1,
    Latest = 2,
}
