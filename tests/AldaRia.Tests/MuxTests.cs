using System.Security.Cryptography;
using AldaRia.Contracts.Mux;

namespace AldaRia.Tests;

public class MuxTests
{
    /// <summary>Two connections, desk and operator, joined by in-memory lanes; <paramref name="drop"/> silences both.</summary>
    internal static (MuxConnection Desk, MuxConnection Operator) Pair(MuxOptions? options = null, Func<bool>? drop = null)
    {
        // One key per direction; both sides get the same pair and isDesk picks which one each
        // sends with.
        var d2o = RandomNumberGenerator.GetBytes(MuxCrypto.KeyBytes);
        var o2d = RandomNumberGenerator.GetBytes(MuxCrypto.KeyBytes);
        MuxConnection? desk = null, op = null;
        FramedMuxPath? deskLane = null, opLane = null;
        // Lanes and connections refer to each other, so they are declared null first and captured;
        // a frame sent on one lane is received by the other side.
        deskLane = new FramedMuxPath("desk", (f, _) => { if (drop?.Invoke() != true) op!.Receive(opLane!, f); return Task.CompletedTask; });
        opLane = new FramedMuxPath("operator", (f, _) => { if (drop?.Invoke() != true) desk!.Receive(deskLane, f); return Task.CompletedTask; });
        desk = new MuxConnection(new MuxCrypto(d2o, o2d, isDesk: true), true, deskLane, options);
        op = new MuxConnection(new MuxCrypto(d2o, o2d, isDesk: false), false, opLane, options);
        return (desk, op);
    }

    [Fact]
    public async Task StreamOfSeveralMiBAndALargeMessageArriveIntact()
    {
        var (desk, op) = Pair();
        using var _ = desk; using var __ = op;
        var payload = RandomNumberGenerator.GetBytes(5 * 1024 * 1024);
        var message = RandomNumberGenerator.GetBytes(3 * 1024 * 1024);

        // Sending runs on its own task so the receiver can read while it writes; it is awaited
        // only after the reads.
        var sending = Task.Run(async () =>
        {
            var s = await op.OpenStreamAsync(MuxClass.Bulk, header: "file"u8.ToArray());
            await s.WriteMessageAsync(message);
            // Disposing the write stream ends the stream, which is what lets CopyToAsync finish.
            await using (var w = s.AsStream()) await w.WriteAsync(payload);
        });
        var got = await desk.AcceptStreamAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("file"u8.ToArray(), got.Header.ToArray());
        Assert.Equal(message, await got.ReadMessageAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30)));
        var received = new MemoryStream();
        await got.AsStream().CopyToAsync(received).WaitAsync(TimeSpan.FromSeconds(30));
        await sending;
        Assert.Equal(payload, received.ToArray());
    }

    [Fact]
    public async Task DatagramsArriveOnAStaticStream()
    {
        // Static stream 1 exists on both sides without being opened; any other id, such as 2,
        // throws.
        var options = new MuxOptions { StaticStreams = [new MuxStaticStream(1, MuxStreamKind.Datagram, MuxClass.Interactive, -1, 1, 65536, 65536, null, "input")] };
        var (desk, op) = Pair(options);
        using var _ = desk; using var __ = op;
        Assert.True(op.Stream(1).SendMessage([1, 2, 3]));
        Assert.Equal(new byte[] { 1, 2, 3 }, await desk.Stream(1).ReadMessageAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Throws<ArgumentException>(() => desk.Stream(2));
    }

    [Fact]
    public async Task ASilentLaneClosesWithIdleTimeout()
    {
        var silent = false;
        // Keepalives every 200 ms hold the 1 s idle timer off while frames pass; the open check
        // after 1.5 s shows that.
        var (desk, op) = Pair(new MuxOptions { IdleTimeout = TimeSpan.FromSeconds(1), KeepAlive = TimeSpan.FromMilliseconds(200) }, () => silent);
        using var _ = desk; using var __ = op;
        await Task.Delay(1500);
        Assert.False(desk.IsClosed);
        silent = true;
        await desk.Closed.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(MuxError.IdleTimeout, desk.CloseCode);
    }

    [Fact]
    public async Task AStreamEndingInsideAMessageFailsTheRead()
    {
        var (desk, op) = Pair();
        using var _ = desk; using var __ = op;
        var s = await op.OpenStreamAsync(MuxClass.Messaging);
        await s.WriteAsync(new byte[] { 10, 1, 2 });   // a prefix of 10 bytes, then only 2
        // Ends the stream two bytes into a ten-byte message.
        s.Complete();
        var got = await desk.AcceptStreamAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        var ex = await Assert.ThrowsAsync<IOException>(() => got.ReadMessageAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains("inside a message", ex.Message);
    }

    [Fact]
    public void AckRangesDecodeAscendingAsWritten()
    {
        (ulong, ulong)[] sent = [(1, 3), (5, 8), (10, 20)];
        var packet = new byte[64];
        var w = new MuxFrameWriter(packet);
        // Ranges go in ascending and non-overlapping, and must decode in that same order.
        Assert.True(w.Ack(sent, 0));
        var r = new MuxFrameReader(packet.AsSpan(0, w.Length));
        Assert.True(r.TryRead(out var ack));
        var got = new (ulong, ulong)[8];
        // DecodeAckRanges returns how many ranges it wrote into the eight slots.
        Assert.Equal(sent, got[..MuxFrameReader.DecodeAckRanges(in ack, got)]);
    }

    [Fact]
    public async Task ALaneWhoseWriteIsCancelledOnItsOwnIsMarkedBroken()
    {
        var key = RandomNumberGenerator.GetBytes(MuxCrypto.KeyBytes);
        // The cancellation comes from the lane's own send, not from a caller token, which is what
        // marks it broken.
        using var lane = new FramedMuxPath("timed out", (_, _) => throw new TaskCanceledException("the write timed out"));
        lane.Send(new MuxCrypto(key, key, isDesk: true), 0, [1, 2, 3]);
        // The send completes asynchronously, so this polls up to 100 × 50 ms = 5 s.
        for (var i = 0; i < 100 && !lane.IsBroken; i++) await Task.Delay(50);
        Assert.True(lane.IsBroken);
    }
}
