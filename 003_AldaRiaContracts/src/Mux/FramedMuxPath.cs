using System;
using System.Buffers.Binary;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Google.Protobuf;
using AldaRia.Contracts.Grpc;

namespace AldaRia.Contracts.Mux;

/// <summary>
/// A lane that carries each mux packet as one <see cref="EncryptedFrame"/>: the
/// packet number rides in <c>seq</c> with <see cref="MuxSeqBit"/> set, the sealed
/// payload in <c>ciphertext</c> and the AEAD tag in <c>tag</c>. Outgoing frames
/// are queued and written by one background loop, so a send never waits on the
/// lane's socket.
/// </summary>
public class FramedMuxPath : MuxPath, IDisposable
{
    /// <summary>
    /// The top bit of <c>EncryptedFrame.seq</c> marks a mux frame; the bits below
    /// it carry the packet number.
    /// </summary>
    public const ulong MuxSeqBit = 0x8000_0000_0000_0000UL;

    private readonly Func<EncryptedFrame, CancellationToken, Task> _write;
    private readonly Task _writer;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Unbounded, so TryWrite never fails while the writer is open; a stalled lane makes the queue
    /// grow instead of refusing frames.
    /// </summary>
    private readonly Channel<EncryptedFrame> _out = Channel.CreateUnbounded<EncryptedFrame>(
        new UnboundedChannelOptions { SingleReader = true });
    private volatile bool _broken;
    private long _sent, _received, _rejected;

    /// <param name="write">Puts one already-encrypted frame onto this lane.</param>
    /// <param name="maxPayload">The largest plaintext frame this lane carries per packet.</param>
    public FramedMuxPath(string name, Func<EncryptedFrame, CancellationToken, Task> write, int maxPayload = 8 * 1024)
    {
        Name = name;
        _write = write ?? throw new ArgumentNullException(nameof(write));
        MaxPayload = maxPayload;
        // Send() must not block the emitter loop on the lane's socket (head-of-line).
        _writer = Task.Run(WriteLoopAsync);
    }

    public override string Name { get; }
    public override int MaxPayload { get; }

    /// <summary>Outer AEAD tag (16) + header/seq/portable framing + mux framing slack.</summary>
    public override int Overhead => 48;

    /// <summary>True once the lane is dead. The session must fail over, not silently stall.</summary>
    public override bool IsBroken => _broken;

    /// <summary>Frames written, opened and refused on this lane.</summary>
    public long FramesSent => Interlocked.Read(ref _sent);
    public long FramesReceived => Interlocked.Read(ref _received);
    public long FramesRejected => Interlocked.Read(ref _rejected);

    /// <summary>True for a frame that carries a mux packet (<see cref="MuxSeqBit"/> set in <c>seq</c>).</summary>
    public static bool IsMux(EncryptedFrame frame) => (frame.Seq & MuxSeqBit) != 0;

    public override void Send(MuxCrypto crypto, ulong pn, ReadOnlySpan<byte> payload)
    {
        // Packets sent on a broken lane are dropped in silence; the session watches IsBroken and
        // fails over.
        if (_broken) { return; }
        // A packet number is at most 2^62 - 1, so OR-ing in the top bit never collides with number
        // bits.
        var seq = pn | MuxSeqBit;
        Span<byte> aad = stackalloc byte[12];
        Aad(aad, seq, crypto.SendDirection);
        // Fresh arrays for each packet, because UnsafeWrap takes them without copying and the
        // queued frame must not share a buffer.
        var ct = new byte[payload.Length];
        var tag = new byte[MuxCrypto.TagBytes];
        crypto.Seal(pn, aad, payload, ct, tag);
        _out.Writer.TryWrite(new EncryptedFrame
        {
            Seq = seq,
            Ciphertext = UnsafeByteOperations.UnsafeWrap(ct),
            Tag = UnsafeByteOperations.UnsafeWrap(tag),
        });
    }

    public override bool TryOpen(MuxCrypto crypto, EncryptedFrame frame, out ulong pn, out byte[] payload)
    {
        pn = 0;
        payload = Array.Empty<byte>();
        // Frames without the mux bit or with a tag of the wrong length fail here and are not
        // counted as rejected.
        if (!IsMux(frame) || frame.Tag.Length != MuxCrypto.TagBytes) { return false; }
        pn = frame.Seq & ~MuxSeqBit;
        Span<byte> aad = stackalloc byte[12];
        // Opening uses the receive direction, so a packet sealed by this end and reflected back
        // fails authentication.
        Aad(aad, frame.Seq, crypto.ReceiveDirection);
        var pt = new byte[frame.Ciphertext.Length];
        if (!crypto.TryOpen(pn, aad, frame.Ciphertext.Span, frame.Tag.Span, pt))
        {
            Interlocked.Increment(ref _rejected);
            return false;
        }
        Interlocked.Increment(ref _received);
        payload = pt;
        return true;
    }

    /// <summary>Parses one serialized <see cref="EncryptedFrame"/> and opens it.</summary>
    public override bool TryOpen(MuxCrypto crypto, ReadOnlySpan<byte> wire, out ulong pn, out byte[] payload)
    {
        EncryptedFrame frame;
        // Bad protobuf is returned as false, not thrown, because the bytes come from the peer.
        try { frame = EncryptedFrame.Parser.ParseFrom(wire); }
        catch (InvalidProtocolBufferException) { pn = 0; payload = Array.Empty<byte>(); return false; }
        return TryOpen(crypto, frame, out pn, out payload);
    }

    /// <summary>
    /// The additional data: the whole seq (with <see cref="MuxSeqBit"/>) and the
    /// direction, so a packet cannot be replayed under another number or sent back
    /// the other way.
    /// </summary>
    private static void Aad(Span<byte> aad, ulong seq, uint direction)
    {
        // AAD layout: seq (8 bytes BE, top bit included) followed by the direction (4 bytes BE),
        // 12 bytes in all.
        BinaryPrimitives.WriteUInt64BigEndian(aad, seq);
        BinaryPrimitives.WriteUInt32BigEndian(aad[8..], direction);
    }

    /// <summary>Marks this lane dead (its carrier failed). The session then fails over.</summary>
    protected void MarkBroken() => _broken = true;

    private async Task WriteLoopAsync()
    {
        try
        {
            await foreach (var frame in _out.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
            {
                // Frames go out one at a time in queue order; the count rises only after the write
                // has finished.
                await _write(frame, _cts.Token).ConfigureAwait(false);
                Interlocked.Increment(ref _sent);
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception) { _broken = true; }
        // Leftover packets are dropped, not written again.
        while (_out.Reader.TryRead(out _)) { }
    }

    public virtual void Dispose()
    {
        // Completing before cancelling ends the read loop; frames still queued are dropped, not
        // flushed.
        _out.Writer.TryComplete();
        _cts.Cancel();
        // Waits at most a second for the writer; a write hung on the socket does not hold up
        // Dispose past that.
        try { _writer.Wait(TimeSpan.FromSeconds(1)); } catch { }
        _cts.Dispose();
    }
}

/// <summary>
/// The relay lane: one mux packet per relayed frame.
/// </summary>
public sealed class RelayMuxPath : FramedMuxPath
{
    public RelayMuxPath(Func<EncryptedFrame, CancellationToken, Task> write, int maxPayload = 8 * 1024)
        : base("relay", write, maxPayload) { }
}
