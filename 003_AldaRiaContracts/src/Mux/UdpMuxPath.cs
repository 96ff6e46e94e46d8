using System.Buffers.Binary;
using System.Threading;

namespace AldaRia.Contracts.Mux;

/// <summary>
/// The flat path: one sealed packet per UDP datagram, for LAN reach and hole punching.
///
///  wire := 0x07 | tag(4, big endian) | packet number(8, big endian) | sealed payload | AEAD tag(16)
///
/// The 13 byte header is authenticated along with the payload. Datagrams never exceed
/// 1200 bytes, so any link that carries UDP at all carries this path too.
/// </summary>
public sealed class UdpMuxPath : MuxPath
{
    public const byte TypeMux = 0x07;
    public const int HeaderBytes = 13;
    /// <summary>The datagram size every link carries.</summary>
    public const int MaxDatagram = 1200;
    /// <summary>The largest payload frame(1200 - 13 - tag 16)</summary>
    public const int MaxPayloadBytes = MaxDatagram - HeaderBytes - MuxCrypto.TagBytes;

    private readonly uint _connectionTag;
    private readonly Action<ReadOnlyMemory<byte>> _send;
    private long _sent, _received, _rejected;

    public UdpMuxPath(uint connectionTag, Action<ReadOnlyMemory<byte>> send, string name = "udp")
    {
        _connectionTag = connectionTag;
        _send = send ?? throw new ArgumentNullException(nameof(send));
        Name = name;
    }

    public override string Name { get; }
    public override int MaxPayload => MaxPayloadBytes;
    public override int Overhead => HeaderBytes + MuxCrypto.TagBytes;
    public long DatagramsSent => Interlocked.Read(ref _sent);
    public long DatagramsReceived => Interlocked.Read(ref _received);
    public long DatagramsRejected => Interlocked.Read(ref _rejected);

    /// <summary>Is this datagram one of ours? Other datagrams on the port are told apart
    /// here by their first byte.</summary>
    public static bool IsMux(ReadOnlySpan<byte> datagram) => datagram.Length > 0 && datagram[0] == TypeMux;

    public override void Send(MuxCrypto crypto, ulong pn, ReadOnlySpan<byte> payload)
    {
        // The buffer is exactly header, ciphertext and tag, so the tag is written into the last 16
        // bytes that Seal receives.
        var d = new byte[HeaderBytes + payload.Length + MuxCrypto.TagBytes];
        d[0] = TypeMux;
        BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(1, 4), _connectionTag);
        BinaryPrimitives.WriteUInt64BigEndian(d.AsSpan(5, 8), pn);
        // The first 13 bytes go in as associated data, so a changed tag, type byte or packet
        // number fails to open on the other side.
        crypto.Seal(pn, d.AsSpan(0, HeaderBytes), payload, d.AsSpan(HeaderBytes, payload.Length),
                    d.AsSpan(HeaderBytes + payload.Length));
        Interlocked.Increment(ref _sent);
        // The counter goes up before the hand-off, so a send callback that throws still leaves the
        // datagram counted as sent.
        _send(d);
    }

    public override bool TryOpen(MuxCrypto crypto, ReadOnlySpan<byte> wire, out ulong pn, out byte[] payload)
    {
        pn = 0;
        payload = Array.Empty<byte>();
        // Too short, another type or another connection's tag: dropped before any crypto,
        // without counting it as rejected.
        if (wire.Length < HeaderBytes + MuxCrypto.TagBytes || wire[0] != TypeMux) return false;
        // Header offsets are type at 0, tag at 1 to 4 and packet number at 5 to 12. They must
        // match the layout Send writes.
        var tag = BinaryPrimitives.ReadUInt32BigEndian(wire.Slice(1, 4));
        if (tag != _connectionTag) return false;
        pn = BinaryPrimitives.ReadUInt64BigEndian(wire.Slice(5, 8));

        // Open straight into the exactly-sized payload: the AEAD output IS the payload, so
        // the datagram is never copied and re-copied into the owned buffer.
        var ctLen = wire.Length - HeaderBytes - MuxCrypto.TagBytes;
        // A datagram of exactly 29 bytes gives a zero-length payload that still has to pass the
        // tag check.
        var owned = new byte[ctLen];
        if (!crypto.TryOpen(pn, wire.Slice(0, HeaderBytes), wire.Slice(HeaderBytes, ctLen),
                            wire.Slice(wire.Length - MuxCrypto.TagBytes), owned))
        {
            // Only datagrams that carry our type and tag but fail authentication are counted here.
            Interlocked.Increment(ref _rejected);
            return false;
        }
        Interlocked.Increment(ref _received);
        payload = owned;
        return true;
    }
}
