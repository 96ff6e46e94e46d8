using AldaRia.Contracts.Grpc;
using AldaRia.Contracts.Transfer;

namespace AldaRia.Tests;

public class TransferTests
{
    [Fact]
    public async Task ReliableTunnelStreamPairMovesBytesBothWays()
    {
        var a = new ReliableTunnelStream("s", "f");
        var b = new ReliableTunnelStream("s", "f");
        a.MarkOpen(); b.MarkOpen();
        var up = new byte[100_000]; Random.Shared.NextBytes(up);
        var down = new byte[50_000]; Random.Shared.NextBytes(down);
        await a.OfferFromSocketAsync(up, default); a.SocketReadDone();
        await b.OfferFromSocketAsync(down, default); b.SocketReadDone();

        var atB = new MemoryStream(); var atA = new MemoryStream();
        // The 50-round cap makes a stall fail the asserts instead of hanging; the loop ends early
        // once both sides report fully drained.
        for (var round = 0; round < 50 && !(a.FullyDrained && b.FullyDrained); round++)
        {
            var now = DateTime.UtcNow;
            foreach (var m in a.Collect(now)) b.OnMessage(m);
            foreach (var m in b.Collect(now)) a.OnMessage(m);
            Drain(b, atB); Drain(a, atA);
        }
        Assert.Equal(up, atB.ToArray());
        Assert.Equal(down, atA.ToArray());
        Assert.True(a.FullyDrained && b.FullyDrained);

        static void Drain(ReliableTunnelStream s, MemoryStream into)
        {
            while (s.ToSocket.TryRead(out var chunk)) { into.Write(chunk.Span); s.Delivered(chunk.Length); }
        }
    }

    [Fact]
    public async Task ChunkPullerPullsInChunksAndReasksForADroppedOne()
    {
        var file = new byte[10_000]; Random.Shared.NextBytes(file);
        var written = new byte[file.Length];
        var asks = new List<long>();
        // Declared before construction so the ask callback can call Deliver on the same instance
        // it is passed to.
        ChunkPuller? puller = null;
        puller = new ChunkPuller(file.Length, (offset, length, _) =>
        {
            asks.Add(offset);
            // The first answer for the second chunk is lost.
            if (!(offset == 4096 && asks.Count(o => o == 4096) == 1)) puller!.Deliver(offset, file.AsMemory((int)offset, length));
            return Task.CompletedTask;
        }, (offset, data, _) => { data.CopyTo(written.AsMemory((int)offset)); return Task.CompletedTask; }, chunkBytes: 4096);

        await puller.RunAsync(default).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(file, written);
        // 10,000 bytes in 4096-byte chunks are asked at offsets 0, 4096 and 8192, and only the
        // lost one at 4096 is asked twice.
        Assert.Equal(2, asks.Count(o => o == 4096));
    }

    [Fact]
    public async Task ATunnelIdlePastThirtySecondsIsNotDeadRightAfterItSends()
    {
        var a = new ReliableTunnelStream("s", "f");
        a.MarkOpen();
        var later = DateTime.UtcNow + TimeSpan.FromMinutes(1);
        await a.OfferFromSocketAsync(new byte[100], default);
        Assert.NotEmpty(a.Collect(later));
        // Sending in Collect(later) restarts the dead clock: alive one second after it, dead
        // DeadAfter plus a second after it.
        Assert.False(a.IsDead(later + TimeSpan.FromSeconds(1)));
        Assert.True(a.IsDead(later + ReliableTunnelStream.DeadAfter + TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task APullerFailedWithACancellationThrowsItPromptly()
    {
        var puller = new ChunkPuller(10_000, (_, _, _) => Task.CompletedTask, (_, _, _) => Task.CompletedTask, chunkBytes: 4096);
        puller.Fail(new OperationCanceledException("the transport went away"));
        // Before the mend the failure read as the 400 ms lull and the pull ran on to its TimeoutException.
        var run = Task.Run(() => puller.RunAsync(default));
        // The five-second bound checks the failure surfaces promptly rather than after the pull's
        // own timeout.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
