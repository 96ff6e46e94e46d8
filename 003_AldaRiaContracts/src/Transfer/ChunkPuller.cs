using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace AldaRia.Contracts.Transfer;

/// <summary>
/// Ordered chunk pump over a peer transport.
///
/// The puller keeps <see cref="E2eFileProtocol.Window"/> chunks in flight to hide
/// latency, stamps each with its byte offset, and retransmits any chunk left
/// unanswered for <see cref="E2eFileProtocol.ChunkTimeout"/>.
/// </summary>
[System.Reflection.Obfuscation(Feature = "controlflow", Exclude = true, ApplyToMembers = true)]
public sealed class ChunkPuller
{
    /// <summary>
    /// Total file size in bytes. Together with _chunk it fixes the chunk count and the final
    /// chunk's length.
    /// </summary>
    private readonly long _total;
    private readonly int _chunk;
    /// <summary>
    /// Asked for (offset, length). The answer is expected to come back through Deliver, not through
    /// the returned task.
    /// </summary>
    private readonly Func<long, int, CancellationToken, Task> _request;
    /// <summary>
    /// Called once per accepted chunk with its offset, so chunks may be written out of order into a
    /// file of size _total.
    /// </summary>
    private readonly Func<long, ReadOnlyMemory<byte>, CancellationToken, Task> _write;
    private readonly IProgress<long>? _progress;

    /// <summary>Replies land here; the pull loop owns the file, not the buffer.</summary>
    private readonly Channel<(long Offset, ReadOnlyMemory<byte> Data)> _pending =
        Channel.CreateUnbounded<(long, ReadOnlyMemory<byte>)>(
            new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// chunkBytes must be positive, or the chunk count divides by zero. Deliver and the requester
    /// must agree on this size, because reply offsets are checked against it.
    /// </summary>
    public ChunkPuller(
        long totalBytes,
        Func<long, int, CancellationToken, Task> request,
        Func<long, ReadOnlyMemory<byte>, CancellationToken, Task> write,
        IProgress<long>? progress = null,
        int chunkBytes = E2eFileProtocol.ChunkBytes)
    {
        _total = totalBytes;
        _chunk = chunkBytes;
        _request = request;
        _write = write;
        _progress = progress;
    }

    /// <summary>Called by the receiving transport for every returned chunk.</summary>
    public void Deliver(long offset, ReadOnlyMemory<byte> data) =>
        _pending.Writer.TryWrite((offset, data));

    /// <summary>
    /// Ends the pull: RunAsync rethrows ex on its next read. Deliver calls after this are dropped,
    /// because TryWrite fails on a completed channel.
    /// </summary>
    public void Fail(Exception ex) => _pending.Writer.TryComplete(ex);

    public async Task RunAsync(CancellationToken ct)
    {
        // Ceiling division, so a partial tail still counts as a chunk. For example, 500,000 bytes
        // in 196,608-byte chunks gives 3 chunks. A total of zero returns before any request is
        // sent.
        int count = (int)((_total + _chunk - 1) / _chunk);
        if (count == 0) return;
        var received = new bool[count];
        var outstanding = new Dictionary<int, (DateTime SentAt, int Retries)>();
        int next = 0, done = 0;
        long bytes = 0;

        // Every chunk is full length except the last. In the example above, chunk 2 is 500,000 -
        // 393,216 = 106,784 bytes. The long cast keeps idx * _chunk from overflowing int on large
        // files.
        int Len(int idx) => (int)Math.Min(_chunk, _total - (long)idx * _chunk);

        async Task SendAsync(int idx, int retries = 0)
        {
            await _request((long)idx * _chunk, Len(idx), ct).ConfigureAwait(false);
            // The send time is stamped only after the request call returns. A retry overwrites the
            // entry, restarting its timeout and carrying the incremented retry count.
            outstanding[idx] = (DateTime.UtcNow, retries);
        }

        async Task ApplyAsync(long offset, ReadOnlyMemory<byte> data)
        {
            // Replies must land on a chunk boundary. Any other offset cannot map to a requested
            // chunk and is dropped.
            if (offset < 0 || offset % _chunk != 0) return;
            int idx = (int)(offset / _chunk);
            // Duplicate replies, such as a late answer to a chunk that was already resent, are
            // ignored, so each chunk is written and counted once.
            if (idx >= count || received[idx]) return;
            if (data.Length != Len(idx)) return; // a short/garbled answer; the timeout retries it
            // The write happens before the chunk is marked received. If the write throws, the
            // chunk stays outstanding and progress is not advanced.
            await _write(offset, data, ct).ConfigureAwait(false);
            received[idx] = true;
            outstanding.Remove(idx);
            done++;
            bytes += data.Length;
            // Progress reports cumulative bytes written, not a chunk index, so it ends at exactly
            // _total.
            _progress?.Report(bytes);
        }

        while (done < count)
        {
            ct.ThrowIfCancellationRequested();
            // Refill the window up to Window requests. `next` only moves forward, so each chunk
            // gets at most one first send here. Later sends come only from the timeout sweep.
            while (outstanding.Count < E2eFileProtocol.Window && next < count)
            {
                if (!received[next]) await SendAsync(next).ConfigureAwait(false);
                next++;
            }

            // Wait briefly for a reply, then fall through to the retry sweep.
            // `using` — this runs every iteration; an undisposed CTS would leak
            // its linked registration onto the caller's token.
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // 400 ms bounds how long the loop can go without running the timeout sweep, even
                // when no replies arrive.
                wait.CancelAfter(400);
                try
                {
                    var (off, data) = await _pending.Reader.ReadAsync(wait.Token).ConfigureAwait(false);
                    await ApplyAsync(off, data).ConfigureAwait(false);
                    // Drain whatever else is queued without waiting, so one pass applies a burst
                    // of replies.
                    while (_pending.Reader.TryRead(out var more))
                        await ApplyAsync(more.Offset, more.Data).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (wait.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    // Just the lull; check for timed-out chunks below. An OperationCanceledException that Fail()
                    // completed the channel with is not the lull and ends the pull.
                }
                catch (ChannelClosedException cex) when (cex.InnerException is not null)
                {
                    // Fail() completes the channel with the transport's exception. That exception
                    // surfaces here as the inner exception and is rethrown as the puller's own
                    // failure.
                    throw cex.InnerException;
                }
            }

            var now = DateTime.UtcNow;
            // The sweep iterates a snapshot because SendAsync writes into `outstanding` during the
            // loop.
            foreach (var (idx, (sentAt, retries)) in outstanding.ToArray())
            {
                if (now - sentAt < E2eFileProtocol.ChunkTimeout) continue;
                // A chunk is requested at most 1 + MaxRetriesPerChunk times. With a 6 s timeout
                // and 8 retries, a silent peer is given roughly 54 s per chunk before the transfer
                // aborts.
                if (retries >= E2eFileProtocol.MaxRetriesPerChunk)
                    throw new TimeoutException("The other desk stopped answering during the transfer.");
                await SendAsync(idx, retries + 1).ConfigureAwait(false);
            }
        }
    }
}
