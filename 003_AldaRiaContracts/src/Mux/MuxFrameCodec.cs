using System;
using System.Buffers.Binary;

namespace AldaRia.Contracts.Mux;

/// <summary>One tagged view over any mux frame. Fields a type does not carry are zero/empty.</summary>
/// <remarks>
/// Ack ranges are EXCLUSIVE-END intervals (QUIC's frame sends inclusive-first-range /
/// inclusive-last-gap, which reads like a mistake to anyone reasoning in half-open
/// intervals). <see cref="MuxFrameReader.DecodeAckRanges"/> converts to
/// [Start, End) ascending; <see cref="MuxFrameWriter.Ack"/> takes the same form.
/// </remarks>
public ref struct MuxFrame
{
    public MuxFrameType Type;

    // StreamOpen/Stream/MaxStreamData/MaxStreams/ResetStream/StopSending/Datagram/Blocked
    public ulong Id;

    // StreamOpen
    public ulong Kind, Class, Weight, Group;

    // Stream
    public ulong Offset;
    public bool Fin;

    /// <summary>MaxData/MaxStreamData/MaxStreams/Blocked: the limit.
    /// ResetStream/StopSending/Close: the error code.
    /// Datagram: the sequence number.</summary>
    public ulong Value;

    /// <summary>ResetStream only: the exact byte count HAVING BEEN SENT for the
    /// stream — RFC 9000 3.2's final-size invariant. Tells the receiver the
    /// complete lifetime flow-control charge without reading the bytes.</summary>
    public ulong FinalSize;

    /// <summary>
    /// StreamOpen: the header.
    /// Stream/Datagram: the data.
    /// PathChallenge/PathResponse: the 8 bytes.
    /// Close: the reason.
    /// </summary>
    public ReadOnlySpan<byte> Data;

    // Ack
    public ulong Largest, AckDelayMicros, ReceivedAtMicros, FirstRange, RangeCount;

    /// <summary>Undecoded (gap, length) varint pairs, descending. At most 256.</summary>
    public ReadOnlySpan<byte> Ranges;

    /// <summary>Every type except Padding/Ack/Close requires an ack (RFC 9000 13.2.1).</summary>
    public readonly bool AckEliciting =>
        Type is not (MuxFrameType.Padding or MuxFrameType.Ack or MuxFrameType.Close);
}

/// <summary>
/// Allocation-free walker over a decrypted packet payload. Returns false at the end
/// or on the first malformed frame; <see cref="Error"/> distinguishes the two, and
/// once it is set the walk NEVER RESUMES (RFC 9000 12.4: a connection error — and
/// ignoring the rest of the datagram is a form of resuming).
///
/// Every length is checked against what remains and is overflow-safe — a hostile
/// length must not reach an array index.
/// </summary>
public ref struct MuxFrameReader
{
    /// <summary>Upper bound on the ranges one ACK frame may carry.</summary>
    public const int MaxAckRanges = 256;

    /// <summary>Header and reason bound a declared length before any bytes are taken.</summary>
    public const int MaxHeaderBytes = 1024;
    public const int MaxReasonBytes = 512;

    private readonly ReadOnlySpan<byte> _src;
    private int _pos;

    public MuxFrameReader(ReadOnlySpan<byte> packet)
    {
        _src = packet;
        _pos = 0;
        Error = false;
    }

    /// <summary>Set once a malformed frame has been seen, and stays set.</summary>
    public bool Error { get; private set; }

    /// <returns>False at a clean end OR after an error; <see cref="Error"/> says which.</returns>
    public bool TryRead(out MuxFrame f)
    {
        f = default;
        while (_pos < _src.Length && _src[_pos] == 0)
            _pos++; // padding-run: pure padding costs nothing and is not reported
        if (_pos >= _src.Length)
            return false;

        // The frame type is itself a varint and must fit in a byte; larger values are a malformed
        // frame.
        if (!Var(out var t) || t > byte.MaxValue)
            return Fail();
        f.Type = (MuxFrameType)t;

        switch (f.Type)
        {
            case MuxFrameType.Ping:
                return true;

            case MuxFrameType.Ack:
                if (!Var(out f.Largest) || !Var(out f.AckDelayMicros) || !Var(out f.ReceivedAtMicros)
                    || !Var(out f.RangeCount) || !Var(out f.FirstRange))
                    return Fail();
                // Counts above 256 fail before any pair is read, so a hostile count cannot make
                // this loop long.
                if (f.FirstRange > f.Largest || f.RangeCount > MaxAckRanges)
                    return Fail();
                {
                    // Every range is checked here, so DecodeAckRanges can never wrap below zero.
                    var rangesStart = _pos;
                    var smallest = f.Largest - f.FirstRange;
                    for (ulong i = 0; i < f.RangeCount; i++)
                    {
                        if (!Var(out var gap) || !Var(out var length))
                            return Fail();
                        // The gap and its fixed 2 must fit under the current smallest number, or
                        // the next range would go below zero.
                        if (smallest < gap + 2)
                            return Fail();
                        // Each gap skips gap + 1 missing numbers: from smallest 90 with gap 3, the
                        // next range's largest is 85.
                        var end = smallest - gap - 2;
                        if (length > end)
                            return Fail();
                        smallest = end - length;
                    }
                    f.Ranges = _src.Slice(rangesStart, _pos - rangesStart);
                }
                return true;

            case MuxFrameType.StreamOpen:
                if (!Var(out f.Id) || !Var(out f.Kind) || !Var(out f.Class) || !Var(out f.Weight) || !Var(out f.Group))
                    return Fail();
                if (!Bytes(MaxHeaderBytes, out f.Data))
                    return Fail();
                return true;

            // Types 0x08 to 0x0F are STREAM: bit 4 means an offset is present, bit 2 a length is
            // present, bit 1 is FIN.
            case >= MuxFrameType.Stream and <= (MuxFrameType)0x0F:
                if (!Var(out f.Id))
                    return Fail();
                if ((t & 4) != 0 && !Var(out f.Offset))
                    return Fail();
                // RFC 9000 3.2 — the Len bit's whole meaning. Without it the
                // frame runs to the packet end and nothing behind it parses.
                var len = (t & 2) != 0
                    ? Var(out var l) && l <= (ulong)(_src.Length - _pos) ? l : ulong.MaxValue
                    : (ulong)(_src.Length - _pos);
                if (len == ulong.MaxValue)
                    return Fail();
                // len is at most the bytes left, so adding it to a 62-bit offset cannot overflow a
                // ulong.
                if (f.Offset + len > MuxVarint.Max)
                    return Fail();        // RFC 9000 19.8 bounds this by 2^62 - 1
                f.Fin = (t & 1) != 0;
                f.Data = _src.Slice(_pos, (int)len);
                _pos += (int)len;
                // The type is folded to Stream, so callers never see the flag bits; Fin and Offset
                // carry them.
                f.Type = MuxFrameType.Stream;
                return true;

            case MuxFrameType.MaxData:
                if (!Var(out f.Value)) { return Fail(); }
                return true;

            case MuxFrameType.MaxStreamData:
                if (!Var(out f.Id) || !Var(out f.Value))
                    return Fail();
                return true;

            case MuxFrameType.MaxStreams:
                // MAX_STREAMS is meaningful only for the two initiators (RFC 9000
                // 4.6); any other value is a protocol violation.
                if (!Var(out f.Id) || f.Id > 1 || !Var(out f.Value))
                    return Fail();
                return true;

            case MuxFrameType.ResetStream:
                if (!Var(out f.Id) || !Var(out f.Value) || !Var(out f.FinalSize))
                    return Fail();
                return true;

            case MuxFrameType.StopSending:
                if (!Var(out f.Id) || !Var(out f.Value))
                    return Fail();
                return true;

            case MuxFrameType.Datagram:
                if (!Var(out f.Id) || !Var(out f.Value))
                    return Fail();
                // Datagram data has no cap of its own; the bytes left in the packet are its only
                // bound.
                if (!Bytes(int.MaxValue, out f.Data))
                    return Fail();
                return true;

            case MuxFrameType.PathChallenge or MuxFrameType.PathResponse:
                // The check is done before slicing so a packet cut short is marked as an error,
                // not thrown out of Slice.
                if (_pos + 8 > _src.Length)
                    return Fail();
                f.Data = _src.Slice(_pos, 8);
                _pos += 8;
                return true;

            case MuxFrameType.Close:
                // The error code, then the reason phrase: varint length + bytes.
                if (!Var(out f.Value)) { return Fail(); }
                if (!Bytes(MaxReasonBytes, out f.Data))
                    return Fail();
                return true;

            case MuxFrameType.Blocked:
                if (!Var(out f.Id) || !Var(out f.Value))
                    return Fail();
                return true;

            default:
                return Fail();
        }
    }

    /// <summary>Decode the receiver's ranges into sorted, half-open [Start, End) intervals.</summary>
    public static int DecodeAckRanges(in MuxFrame ack, Span<(ulong Start, ulong End)> into)
    {
        var n = 0;
        // DecodeAckRanges trusts that TryRead checked these ranges and does no bounds checks of
        // its own.
        var largest = ack.Largest - ack.FirstRange;
        if (n < into.Length)
            into[n++] = (largest, ack.Largest + 1);

        var p = 0;
        // The output stops at into.Length; ranges past that are left undecoded.
        for (ulong i = 0; i < ack.RangeCount && n < into.Length; i++)
        {
            MuxVarint.TryRead(ack.Ranges, ref p, out var gap);
            MuxVarint.TryRead(ack.Ranges, ref p, out var length);
            var end = largest - gap - 2; // the +2 is QUIC's encoding, not ours
            largest = end - length;
            into[n++] = (largest, end + 1);
        }
        into[..n].Reverse(); // decoded newest first; callers get them ascending
        return n;
    }

    private bool Var(out ulong v) => MuxVarint.TryRead(_src, ref _pos, out v);

    /// <summary>Length-prefixed bytes, bounded BEFORE the buffer ever sees them.</summary>
    private bool Bytes(int max, out ReadOnlySpan<byte> data)
    {
        data = default;
        if (!Var(out var len) || len > (ulong)max || len > (ulong)(_src.Length - _pos))
            return false;   // refused before the buffer
        data = _src.Slice(_pos, (int)len);
        _pos += (int)len;
        return true;
    }

    private bool Fail()
    {
        Error = true;
        // Putting the position at the end makes every later TryRead return false while Error stays
        // set.
        _pos = _src.Length; // stop at once
        return false;
    }
}

/// <summary>
/// Allocation-free packet builder. Every method returns false when the remaining space
/// cannot hold the WHOLE frame — frames are never split. Callers
/// size packets by MaxPayload minus Overhead and rely on these refusals.
/// </summary>
public ref struct MuxFrameWriter
{
    private readonly Span<byte> _dst;
    private int _pos;

    public MuxFrameWriter(Span<byte> packet)
    {
        _dst = packet;
        _pos = 0;
    }

    public readonly int Length => _pos;
    public readonly int Remaining => _dst.Length - _pos;

    public bool Ping() => One((byte)MuxFrameType.Ping);

    /// <summary>Zero bytes; the reader skips runs of them wherever they stand.</summary>
    public bool Padding(int bytes)
    {
        if (bytes > Remaining) { return false; }
        _dst.Slice(_pos, bytes).Clear();
        _pos += bytes;
        return true;
    }

    /// <summary>ACK with the receiver's hold time and its clock at arrival
    /// (<paramref name="receivedAtMicros"/>).</summary>
    /// <param name="ranges"><c>(Start, End)</c> exclusive-end pairs, ascending and
    /// disjoint with at least a one-packet gap — QUIC's frame is inclusive, which
    /// is not what callers reason in.</param>
    /// <param name="ackDelayMicros">Receiver hold time in microseconds.</param>
    public bool Ack(scoped ReadOnlySpan<(ulong Start, ulong End)> ranges, ulong ackDelayMicros,
                    int maxRanges = 32, ulong receivedAtMicros = 0)
    {
        if (ranges.Length == 0)
            return false;

        var start = _pos;
        var top = ranges[^1];
        var firstRange = top.End - 1 - top.Start; // inclusive length of the newest range
        // Starts with as many ranges as are allowed and drops the oldest one at a time until the
        // frame fits.
        var magnitude = Math.Min(ranges.Length - 1, maxRanges - 1);
        for (var i = magnitude; i >= 0; i--)
        {
            // Each try rewinds to the start, so a try that failed leaves no bytes behind.
            _pos = start;
            // firstRange + top.Start equals top.End - 1, the largest number acknowledged.
            if (V((ulong)MuxFrameType.Ack) && V(firstRange + top.Start) && V(ackDelayMicros) && V(receivedAtMicros) && V((ulong)i)
                && V(top.End - 1 - top.Start))
            {
                var highest = top.Start;
                var ok = true;
                for (var k = 0; k < i && ok; k++)
                {
                    var next = ranges[^(2 + k)];
                    // The gap is the older range's exclusive End subtracted from the newer Start,
                    // minus 1: ranges [10,20) and [5,8) give 10 - 8 - 1 = 1.
                    ok = V(highest - next.End - 1) && V(next.End - 1 - next.Start); // previous range's smallest - this range's largest - 2
                    highest = next.Start;
                }
                if (ok)
                    return true;
            }
        }
        _pos = start; // smaller sets do not fit either — refuse rather than write a prefix
        return false;
    }

    /// <summary>StreamOpen (0x03): declare a new stream, its kind/class/weight/group
    /// and a small header.</summary>
    public bool StreamOpen(ulong id, ulong kind, ulong cls, ulong weight, ulong group,
                           scoped ReadOnlySpan<byte> header)
    {
        var start = _pos;
        if (V((ulong)MuxFrameType.StreamOpen) && V(id) && V(kind) && V(cls) && V(weight) && V(group) && V((ulong)header.Length)
            && Raw(header))
        {
            return true;
        }
        _pos = start;
        return false;
    }

    /// <summary>Bytes a Stream frame takes before its data.</summary>
    public static int StreamHeaderSize(ulong id, ulong offset, int length)
    {
        return 1 + MuxVarint.Size(id) + (offset > 0 ? MuxVarint.Size(offset) : 0) + MuxVarint.Size((ulong)length);
    }

    /// <summary>Stream frame: writes a complete STREAM frame or nothing.</summary>
    public bool Stream(ulong id, ulong offset, scoped ReadOnlySpan<byte> data, bool fin)
    {
        var start = _pos;
        // The length bit 0x02 is always set, so a written Stream frame never runs to the packet
        // end.
        var type = (byte)(0x0A | (offset > 0 ? 0x04 : 0) | (fin ? 0x01 : 0));
        if (V(type) && V(id) && (offset == 0 || V(offset)) && V((ulong)data.Length) && Raw(data))
            return true;
        _pos = start;
        return false;
    }

    /// <summary>Reserves an exact Stream frame in place, so the caller can write the
    /// data straight into the packet. The caller MUST fill the returned span
    /// completely.</summary>
    public bool StreamReserve(ulong id, ulong offset, int length, bool fin, out Span<byte> data)
    {
        // Same frame layout as Stream.
        data = default;
        var start = _pos;
        var type = (byte)(0x0A | (offset > 0 ? 0x04 : 0) | (fin ? 0x01 : 0));
        // The length is checked against the space left only after the header is written; on
        // failure the header is rewound.
        if (!V(type) || !V(id) || (offset != 0 && !V(offset)) || !V((ulong)length) || length > Remaining)
        {
            _pos = start;
            return false;
        }
        data = _dst.Slice(_pos, length);
        _pos += length;
        return true;
    }

    // ---- control frames ---------------------------------------------------

    public bool MaxData(ulong limit) => Frame((byte)MuxFrameType.MaxData, limit);
    public bool MaxStreamData(ulong id, ulong limit) => Frame((byte)MuxFrameType.MaxStreamData, id, limit);
    /// <summary>MaxStreams: raises the initiator's share of open streams —
    /// towards the PEER when the sender is this end, towards us when it is the
    /// peer (RFC 9000 4.6).</summary>
    public bool MaxStreams(ulong initiator, ulong count) => Frame((byte)MuxFrameType.MaxStreams, initiator, count);
    public bool ResetStream(ulong id, ulong code, ulong finalSize) => Frame((byte)MuxFrameType.ResetStream, id, code, finalSize);

    public bool StopSending(ulong id, ulong code) => Frame((byte)MuxFrameType.StopSending, id, code);

    /// <summary>Bytes a Datagram frame takes before its data.</summary>
    public static int DatagramHeaderSize(ulong id, ulong seq, int length) =>
        1 + MuxVarint.Size(id) + MuxVarint.Size(seq) + MuxVarint.Size((ulong)length);

    /// <summary>Datagram (0x15): one sequenced datagram for a stream id, written
    /// whole or not at all.</summary>
    public bool Datagram(ulong id, ulong seq, scoped ReadOnlySpan<byte> data)
    {
        var start = _pos;
        if (V((ulong)MuxFrameType.Datagram) && V(id) && V(seq) && V((ulong)data.Length) && Raw(data))
            return true;
        _pos = start;
        return false;
    }

    public bool PathChallenge(scoped ReadOnlySpan<byte> eight) => PathFrame((byte)MuxFrameType.PathChallenge, eight);
    public bool PathResponse(scoped ReadOnlySpan<byte> eight) => PathFrame((byte)MuxFrameType.PathResponse, eight);

    /// <summary>Connection-level close with a code and a reason, cut to
    /// <see cref="MuxFrameReader.MaxReasonBytes"/>.</summary>
    public bool Close(ulong code, scoped ReadOnlySpan<byte> reason)
    {
        var start = _pos;
        // The reason is cut to what the reader accepts, so a long reason never makes the peer fail
        // the whole packet.
        if (reason.Length > MuxFrameReader.MaxReasonBytes) { reason = reason[..MuxFrameReader.MaxReasonBytes]; }
        if (V((ulong)MuxFrameType.Close) && V(code) && V((ulong)reason.Length) && Raw(reason))
            return true;
        _pos = start;
        return false;
    }

    public bool Blocked(ulong streamIdPlusOne, ulong limit) => Frame((byte)MuxFrameType.Blocked, streamIdPlusOne, limit);

    /// <summary>PathChallenge/PathResponse are exactly 8 opaque bytes (QUIC 19.17–19.18).</summary>
    private bool PathFrame(byte type, scoped ReadOnlySpan<byte> eight)
    {
        // A wrong length is a caller error and throws; a lack of space returns false like the
        // other frames.
        if (eight.Length != 8)
            throw new ArgumentException("8 bytes", nameof(eight));
        var start = _pos;
        if (V(type) && Raw(eight)) { return true; }
        _pos = start;
        return false;
    }

    private bool One(byte type)
    {
        if (Remaining < 1)
            return false;
        _dst[_pos++] = type;
        return true;
    }

    private bool Frame(byte type, ulong a, ulong? b = null, ulong? c = null)
    {
        var start = _pos;
        // Null for b or c leaves that field out, so one helper builds frames with one, two or
        // three varints.
        if (V(type) && V(a) && (b is not { } b2 || V(b2)) && (c is not { } c2 || V(c2)))
            return true;
        _pos = start;
        return false;
    }

    private bool V(ulong v) => MuxVarint.TryWrite(_dst, ref _pos, v);

    private bool Raw(scoped ReadOnlySpan<byte> data)
    {
        if (data.Length > Remaining)
            return false;
        data.CopyTo(_dst[_pos..]);
        _pos += data.Length;
        return true;
    }
}
