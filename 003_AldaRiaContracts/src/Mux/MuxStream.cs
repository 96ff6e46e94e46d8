/*
 * Runs one stream of a multiplexed connection: it keeps the send buffer with its retransmission
 * and acknowledgment bookkeeping, the receive reassembly buffer, and the per-stream flow-control
 * limits in both directions. All mutable state is guarded by the owning connection's Gate lock,
 * and every member whose name ends in Locked assumes the caller already holds it. Public calls
 * take the lock, change state and ask the connection to schedule the stream through WakeLocked or
 * ControlLocked. The connection then pulls frames with WriteFrameLocked and WriteControlLocked,
 * and reports each recorded SentFrame back through OnFrameAckedLocked or OnFrameLostLocked.
 * Incoming frames enter through the On…Locked handlers, and parked readers and writers wait on the
 * one-shot _data and _room signals, then re-check state in a loop.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace AldaRia.Contracts.Mux;

/// <summary>
/// A stream of a mux connection. According to its <see cref="Kind"/> it is a reliable stream, a datagram
/// stream or a latest-value stream; an operation meant for another kind throws.
///
/// <para>On a reliable stream <see cref="WriteAsync"/> is the byte stream (a <see cref="Stream"/> via
/// <see cref="AsStream"/>), <see cref="WriteMessageAsync"/>/<see cref="ReadMessageAsync"/> are length-prefixed
/// messages, and <see cref="Complete"/>/<see cref="Abort"/>/<see cref="StopReading"/> the close. Datagram and
/// latest-value streams send with <see cref="SendMessage"/>. Opening a stream is lazy: the open announcement
/// (kind, class, weight, group, header) is its first frame.</para>
///
/// <para>All of this type's operations are thread safe.</para>
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "controlflow")]
public sealed partial class MuxStream : IMuxSchedulable
{
    /// <summary>The largest reliable message, in bytes.</summary>
    public const int MaxReliableMessage = 64 * 1024 * 1024;

    /// <summary>
    /// Smallest send-buffer chunk; AppendLocked allocates max(16 KiB, min(write length, 64 KiB)),
    /// so a 100-byte write gets a 16 KiB chunk and a 40 KiB write gets a 40 KiB chunk.
    /// </summary>
    const int ChunkBytes = 16 * 1024;
    /// <summary>
    /// Floor for the bytes AppendAsync lets a stream hold unacknowledged, used even when the peer's
    /// remaining credit is smaller.
    /// </summary>
    const int MinSendBuffer = 64 * 1024;
    /// <summary>
    /// Caps both the outgoing _datagrams queue and the incoming _messages queue; on overflow the
    /// oldest entry is dropped and counted in _messagesDropped.
    /// </summary>
    const int MaxQueuedMessages = 64;
    /// <summary>
    /// Largest piece WriteAsync hands to AppendAsync at once, and the largest chunk AppendLocked
    /// allocates for one append.
    /// </summary>
    const int MaxWritePiece = 64 * 1024;

    /// <summary>
    /// One send-buffer segment covering stream offsets [Offset, Offset + Length); Data is its
    /// capacity, and only the newest chunk is still filled further.
    /// </summary>
    sealed class Chunk
    {
        public readonly ulong Offset;
        public readonly byte[] Data;
        public int Length;
        public Chunk(ulong offset, byte[] data) { Offset = offset; Data = data; }
    }

    /// <summary>
    /// The owning connection; its Gate lock protects every mutable field of this stream.
    /// </summary>
    readonly MuxConnection _c;
    bool _removed;                                 // removed from the connection

    // --- Send: the unacknowledged bytes `_chunks[_chunkHead..]`, [_ackedBase, _writeEnd) (the head chunk's offset may
    // sit below _ackedBase); sent through _sentEnd; _acked holds acknowledged ranges above _ackedBase,
    // _lost lost ones. _room is a waiting writer.
    readonly List<Chunk> _chunks = [];
    /// <summary>
    /// Index of the first live chunk; FreeLocked nulls acknowledged entries before it and compacts
    /// the list now and then.
    /// </summary>
    int _chunkHead;
    /// <summary>
    /// _writeEnd is the offset after the last appended byte, _sentEnd the end of first-time sends,
    /// _ackedBase the offset below which everything is acknowledged, and _peerLimit the peer's
    /// advertised limit that caps _sentEnd.
    /// </summary>
    ulong _writeEnd, _sentEnd, _ackedBase, _peerLimit;
    /// <summary>
    /// FIN state: requested by Complete, sent at least once, acknowledged, and lost so it must be
    /// resent.
    /// </summary>
    bool _finWritten, _finSent, _finAcked, _finLost;
    readonly MuxRangeSet _acked = new(), _lost = new();
    bool _openPending;            // the open announcement awaits its first placement
    ulong? _resetCode;            // the stream was aborted
    ulong _resetFinalSize;
    /// <summary>
    /// _resetPending means a reset frame must still be written; _resetAcked stops a lost reset from
    /// being queued again.
    /// </summary>
    bool _resetPending, _resetAcked;
    ulong? _stoppedByPeer;        // the peer stopped reading it
    TaskCompletionSource? _room;

    // --- Datagram: queued messages and the next sequence number.
    readonly Queue<(ulong Seq, byte[] Data, long Enqueued)> _datagrams = new();
    /// <summary>
    /// Sequence number of the next queued datagram, starting at 0; the receiver drops any sequence
    /// not above the last one it accepted.
    /// </summary>
    ulong _nextSeq;

    // --- Latest: the current value and its sequence number.
    byte[]? _latest;
    /// <summary>
    /// Incremented by each SendMessage on a latest-value stream, so the first value carries 1; acks
    /// and losses are matched by it, which makes reports for older values no-ops.
    /// </summary>
    ulong _latestSeq;
    /// <summary>
    /// _latestUnsent: the current value still needs a send; _latestLost: that send is a repair,
    /// counted in _bytesResent and reported by HasRepairLocked.
    /// </summary>
    bool _latestUnsent, _latestLost;
    /// <summary>
    /// Datagram age limit in Stopwatch ticks, or 0 for none; 0.5 s at a frequency of 10,000,000
    /// gives 5,000,000.
    /// </summary>
    readonly long _maxAgeTicks;

    // --- Receive: the unread prefix `_readable[_readOffset..]`, [consumed, contiguous) ⊂ [consumed, highest); the segments above contiguous are in `_pending` with `_receivedAhead` as the index; `_consumed` the read bytes, `_limit` the limit advertised to the peer; `_data` a waiting reader.
    readonly Queue<byte[]> _readable = new();
    int _readOffset;
    /// <summary>
    /// Unread byte count across _readable, already reduced by _readOffset; ReadAsync and EndLocked
    /// depend on it.
    /// </summary>
    long _readableBytes;
    readonly SortedDictionary<ulong, byte[]> _pending = new();
    readonly MuxRangeSet _receivedAhead = new();
    /// <summary>
    /// _contiguous is the end of in-order data, _highest the largest offset seen (it drives
    /// connection-level accounting), _consumed the bytes read by the application, and _limit the
    /// current advertised limit.
    /// </summary>
    ulong _contiguous, _highest, _consumed, _limit;
    int _window;                 // the per-stream window currently advertised; adapts up under throughput
    readonly int _maxWindow;     // its ceiling — the larger initial receive window
    long _lastLimitAt;           // when the last limit was granted — adaptive window
    /// <summary>
    /// Set by a FIN or a peer reset; after that no further limit grants are made.
    /// </summary>
    ulong? _finalSize;
    ulong? _resetByPeer;
    /// <summary>
    /// Set once this end stops reading; later data is discarded and counted consumed at once.
    /// </summary>
    ulong? _stopCode;
    bool _stopPending;
    /// <summary>
    /// A new _limit must still be sent in a MaxStreamData frame.
    /// </summary>
    bool _sendLimit;
    TaskCompletionSource? _data;

    // --- Received messages.
    readonly Queue<byte[]> _messages = new();
    /// <summary>
    /// Highest datagram or latest sequence accepted; _anySeq tells "nothing yet" apart so that
    /// sequence 0 is accepted first.
    /// </summary>
    ulong _lastSeq;
    bool _anySeq;

    // --- Counters.
    long _bytesSent;
    long _bytesResent;
    long _bytesReceived;
    long _messagesDropped;
    long _creditBlocked;

    public ulong Id { get; }
    public ReadOnlyMemory<byte> Header { get; private set; } = ReadOnlyMemory<byte>.Empty;
    public string Name { get; }
    public MuxStreamKind Kind { get; private set; }
    public MuxClass Class { get; private set; }
    public long Group { get; private set; }
    public int Weight { get; private set; }
    /// <summary>Whether this end opened the stream.</summary>
    public bool IsLocal { get; }
    /// <summary>Born with the connection on the receiving side; never announced.</summary>
    public bool IsStatic { get; }
    internal bool Announced { get; set; }

    internal MuxStream(MuxConnection c, ulong id, MuxStreamKind kind, MuxClass cls, long group, int weight,
        int receiveWindow, int maxReceiveWindow, ulong sendCredit, TimeSpan? maxAge, bool isLocal, bool isStatic, string name)
    {
        _c = c;
        Id = id;
        Kind = kind;
        Class = cls;
        Group = group;
        // A weight below 1 is raised to 1.
        Weight = Math.Max(1, weight);
        _window = receiveWindow;
        // The ceiling never drops below the initial window, so the doubling in ConsumedLocked
        // cannot shrink it.
        _maxWindow = Math.Max(receiveWindow, maxReceiveWindow);
        // The first limit the peer may send up to is the initial window measured from offset 0.
        _limit = (ulong)receiveWindow;
        _peerLimit = sendCredit;
        // Converts the age limit to Stopwatch ticks so it compares directly with GetTimestamp
        // differences in WriteFrameLocked.
        _maxAgeTicks = maxAge is { } age ? (long)(age.TotalSeconds * Stopwatch.Frequency) : 0;
        IsLocal = isLocal;
        IsStatic = isStatic;
        Name = name;
    }

    /// <summary>
    /// The per-message ceiling for datagram and latest-value streams comes from the connection.
    /// </summary>
    public int MaxMessageBytes => _c.MaxDatagramBytes;
    public long BytesSent
    {
        get { return Interlocked.Read(ref _bytesSent); }
    }
    public long BytesResent
    {
        get { return Interlocked.Read(ref _bytesResent); }
    }
    public long BytesReceived
    {
        get { return Interlocked.Read(ref _bytesReceived); }
    }
    public long MessagesDropped
    {
        get { return Interlocked.Read(ref _messagesDropped); }
    }
    /// <summary>Times the peer raised this stream's send limit while the stream had unsent data and had used up the
    /// previous limit.</summary>
    public long CreditBlocked
    {
        get { return Interlocked.Read(ref _creditBlocked); }
    }
    public long WaitingBytes
    {
        // Bytes never sent plus bytes marked lost; with 100 written, 60 sent and lost [10, 20),
        // this returns 40 + 10 = 50.
        get { lock (_c.Gate) { long n = (long)(_writeEnd - _sentEnd); foreach (var (f, t) in _lost.AsSpan()) n += (long)(t - f); return n; } }
    }

    // --- Send

    /// <summary>Writes the reliable stream in pieces of at most <see cref="MaxWritePiece"/> bytes, waiting while the
    /// send buffer is full.</summary>
    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        // A 150 KiB write goes as pieces of 64, 64 and 22 KiB, each admitted separately, so a
        // cancellation or failure can leave earlier pieces queued.
        RequireKind(MuxStreamKind.Reliable);
        while (data.Length > 0)
        {
            var piece = data[..Math.Min(data.Length, MaxWritePiece)];
            await AppendAsync(piece, prefix: null, ct).ConfigureAwait(false);
            data = data[piece.Length..];
        }
    }

    /// <summary>
    /// On a reliable stream writes one length-prefixed message, waiting while the send buffer is full;
    /// on other kinds sends it as <see cref="SendMessage"/> does.
    /// </summary>
    public ValueTask WriteMessageAsync(ReadOnlyMemory<byte> message, CancellationToken ct = default)
    {
        if (Kind == MuxStreamKind.Reliable)
        {
            // The varint length prefix is built on the stack, then copied to an array because a
            // span cannot cross the await in AppendAsync.
            Span<byte> head = stackalloc byte[8];
            var n = 0;
            MuxVarint.TryWrite(head, ref n, (ulong)message.Length);
            // Prefix and body are appended in one locked step, so they stay adjacent in the stream
            // and admission counts both together.
            return new(AppendAsync(message, head[..n].ToArray(), ct));
        }
        // Non-reliable kinds ignore SendMessage's false result here.
        SendMessage(message.Span);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Sends one datagram or latest-value message, copying it. Datagrams queued beyond
    /// <see cref="MaxQueuedMessages"/> are dropped oldest first and counted. Returns false once the stream
    /// or its connection is closed; a reliable stream throws.
    /// </summary>
    public bool SendMessage(ReadOnlySpan<byte> message)
    {
        if (Kind == MuxStreamKind.Reliable) throw new InvalidOperationException("a Reliable stream sends with WriteMessageAsync");
        if (message.Length > MaxMessageBytes) throw new ArgumentException($"a {Kind} message is at most {MaxMessageBytes} bytes", nameof(message));
        lock (_c.Gate)
        {
            // A closed connection or a removed stream rejects the message without queuing it.
            if (_c.IsClosedLocked || _removed) return false;
            if (Kind == MuxStreamKind.Datagram)
            {
                // With 64 already queued, a new datagram evicts the oldest unsent one.
                if (_datagrams.Count >= MaxQueuedMessages) { _datagrams.Dequeue(); _messagesDropped++; }
                _datagrams.Enqueue((_nextSeq++, message.ToArray(), Stopwatch.GetTimestamp()));
            }
            else
            {
                // A latest-value stream keeps only the newest value; an unsent earlier value is
                // replaced and never goes out.
                _latest = message.ToArray();
                _latestSeq++;
                _latestUnsent = true;
            }
            _c.WakeLocked(this);
        }
        return true;
    }

    /// <summary>Completes the stream's sending direction; reliable streams only.</summary>
    public void Complete()
    {
        lock (_c.Gate)
        {
            // Repeated calls, and calls after an abort, a removal or on other kinds, do nothing.
            if (Kind != MuxStreamKind.Reliable || _finWritten || _resetCode is not null || _removed) return;
            _finWritten = true;
            _c.WakeLocked(this);
            // Lets the connection re-check whether the stream is finished, since sending may now
            // be complete.
            _c.CheckFinishedLocked(this);
        }
    }

    /// <summary>Aborts both directions: resets sending and stops receiving.</summary>
    public void Abort(ulong code)
    {
        // Both halves run under one lock acquisition, so no other thread sees one direction
        // aborted and the other not.
        lock (_c.Gate) { AbortSendLocked(code); StopReceivingLocked(code); }
    }

    /// <summary>Tells the peer to stop sending and stops delivering here — a reliable stream's reader is gone.</summary>
    public void StopReading(ulong code)
    {
        lock (_c.Gate) StopReceivingLocked(code);
    }

    // --- Receive

    /// <summary>Reads into <paramref name="buffer"/>, returning 0 at a clean end of stream; throws after a reset by the peer, a stop, or the connection closing.</summary>
    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        RequireKind(MuxStreamKind.Reliable);
        // An empty buffer returns 0 at once, the same value that signals a clean end.
        if (buffer.Length == 0) return 0;
        while (true)
        {
            Task wait;
            lock (_c.Gate)
            {
                // Buffered data is handed out before failure checks, so bytes that arrived before
                // the connection closed stay readable.
                if (_readableBytes > 0) return TakeLocked(buffer.Span);
                ThrowIfReceiveFailedLocked();
                if (EndLocked()) return 0;
                // All waiters share one signal, created on demand; Signal completes it and clears
                // the field, so each wait gets a fresh one.
                wait = (_data ??= NewSignal()).Task;
            }
            // Cancellation only abandons the wait; the loop re-checks state after every wake-up
            // because the signal carries no data.
            await wait.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Reads one message: on a reliable stream the next length-prefixed message, or null at a clean end of
    /// stream; on other kinds the next received message, or null once the stream or its connection is closed.</summary>
    public async ValueTask<byte[]?> ReadMessageAsync(CancellationToken ct = default)
    {
        while (true)
        {
            Task wait;
            lock (_c.Gate)
            {
                if (Kind == MuxStreamKind.Reliable)
                {
                    // A complete length-prefixed message is taken from the unread prefix when one
                    // is fully present.
                    if (TryTakeMessageLocked(out var message)) return message;
                    // an ended stream's unread prefix may hold a message cut mid-way only when FIN
                    // arrived with a partial message — a truncated stream, not a normal end
                    if (_finalSize is { } final && _contiguous >= final && _resetByPeer is null && _stopCode is null)
                        return _readableBytes > 0 ? throw new IOException("the stream ended inside a message") : null;
                    // Reset, stop or a closed connection throws; otherwise the loop waits for more
                    // data.
                    ThrowIfReceiveFailedLocked();
                }
                else
                {
                    if (_messages.Count > 0) return _messages.Dequeue();
                    // Queued messages are drained first, so messages received before closing are
                    // still returned.
                    if (_c.IsClosedLocked || _removed) return null;
                }
                wait = (_data ??= NewSignal()).Task;
            }
            await wait.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each call returns a new adapter over the same stream.
    /// </summary>
    public Stream AsStream()
    {
        return new MuxStreamAdapter(this);
    }

    // --- Scheduler (under Gate)

    bool IMuxSchedulable.Sendable { get { return SendableLocked; } }
    bool IMuxSchedulable.HasRepair { get { return HasRepairLocked; } }

    /// <summary>
    /// Tells the connection scheduler whether this stream has anything to pack; a reset reliable
    /// stream has nothing.
    /// </summary>
    internal bool SendableLocked
    {
        get
        {
            if (_removed) return false;
            return Kind switch
            {
                MuxStreamKind.Reliable => _resetCode is null && (_openPending || HasRepairLocked || HasNewDataLocked || NeedsFinLocked),
                MuxStreamKind.Datagram => _datagrams.Count > 0,
                _ => _latestUnsent,
            };
        }
    }

    /// <summary>
    /// True only while a reliable stream has lost ranges or a lost unacknowledged FIN, or a
    /// latest-value repair is pending.
    /// </summary>
    internal bool HasRepairLocked
    {
        get
        {
            return Kind switch
            {
                MuxStreamKind.Reliable => _resetCode is null && (!_lost.IsEmpty || _finLost && !_finAcked),
                MuxStreamKind.Latest => _latestUnsent && _latestLost,
                _ => false,
            };
        }
    }

    /// <summary>
    /// New data needs unsent bytes, per-stream peer credit and positive connection-level credit.
    /// </summary>
    bool HasNewDataLocked =>
        _sentEnd < _writeEnd && _sentEnd < _peerLimit
        && _c.SendCreditLeftLocked > 0;
    /// <summary>
    /// A separate FIN is needed only after every written byte has gone out.
    /// </summary>
    bool NeedsFinLocked => _finWritten && !_finSent && _sentEnd == _writeEnd;

    // --- Sending: open what is pending, repair losses, send new data, then close.

    /// <summary>Packs this stream's due frames into <paramref name="w"/>, recording what was packed; returns the bytes packed.</summary>
    internal int WriteFrameLocked(ref MuxFrameWriter w, List<MuxConnection.SentFrame> sent, long now)
    {
        // The return value is the writer's growth from this point on.
        var start = w.Length;
        switch (Kind)
        {
            case MuxStreamKind.Reliable: WriteReliableLocked(ref w, sent); break;
            case MuxStreamKind.Datagram:
                // Expired datagrams are dropped from the head; the queue is in enqueue order, so
                // the oldest expire first.
                while (_datagrams.Count > 0 && _maxAgeTicks > 0 && now - _datagrams.Peek().Enqueued > _maxAgeTicks)
                {
                    _datagrams.Dequeue();
                    _messagesDropped++;
                }

                // At most one datagram per call; if it does not fit, it stays queued for the next
                // datagram.
                if (_datagrams.Count > 0
                    && _datagrams.Peek() is { Data: var dg, Seq: var s }
                    && w.Datagram(Id, s, dg))
                {
                    _datagrams.Dequeue();
                    _bytesSent += dg.Length;
                    sent.Add(new(MuxConnection.SentKind.Datagram, this, s, dg.Length, false));
                }
                break;

            default:
                if (_latestUnsent && _latest is { } value && w.Datagram(Id, _latestSeq, value))
                {
                    if (_latestLost)
                        _bytesResent += value.Length;
                    else
                        _bytesSent += value.Length;
                    // Once packed, the value waits for an ack or a loss report that matches
                    // _latestSeq.
                    _latestUnsent = false;
                    _latestLost = false;
                    sent.Add(new(MuxConnection.SentKind.Latest, this, _latestSeq, value.Length, false));
                }
                break;
        }
        return w.Length - start;
    }

    void WriteReliableLocked(ref MuxFrameWriter w, List<MuxConnection.SentFrame> sent)
    {
        // After a reset no data, FIN or open is sent; only the reset frame remains, in
        // WriteControlLocked.
        if (_resetCode is not null) return;
        if (_openPending)
        {
            // The group is sent as Group + 1 and a negative group as 0, so group 0 goes out as 1
            // and -1 as 0; if the open does not fit, nothing else is packed.
            if (!w.StreamOpen(Id, (byte)Kind, (byte)Class, (ulong)Weight, (ulong)(Group >= 0 ? Group + 1 : 0), Header.Span)) return;
            _openPending = false;
            sent.Add(new(MuxConnection.SentKind.Open, this, 0, 0, false));
            // fallthrough: the open and the first data share the datagram
        }
        // One data frame per call, in priority order: lost ranges first, then a lost bare FIN,
        // then new data, then a first FIN.
        if (!_lost.IsEmpty)
        {
            var (from, upTo) = _lost.First;
            // Payload room is what remains after the frame header; 1200 bytes left with a 10-byte
            // header leaves 1190.
            var room = w.Remaining - MuxFrameWriter.StreamHeaderSize(Id, from, w.Remaining);
            if (room <= 0) return;
            var n = (int)Math.Min(upTo - from, (ulong)room);
            // The FIN is sent again when the repaired range reaches _writeEnd.
            var fin = _finWritten && from + (ulong)n == _writeEnd && !_finAcked;
            if (!w.StreamReserve(Id, from, n, fin, out var into)) return;
            CopyOutLocked(from, into);
            // Only the part just repacked leaves the lost set; the rest of the range waits for a
            // later frame.
            _lost.Remove(from, from + (ulong)n);
            if (fin) { _finLost = false; _finSent = true; }
            _bytesResent += n;
            sent.Add(new(MuxConnection.SentKind.Data, this, from, n, fin));
        }
        else if (_finLost && !_finAcked && _sentEnd == _writeEnd)
        {
            if (!w.StreamReserve(Id, _writeEnd, 0, true, out _)) return;
            _finLost = false;
            sent.Add(new(MuxConnection.SentKind.Data, this, _writeEnd, 0, true));
        }
        else if (Math.Min(_writeEnd, _peerLimit) is { } limit && limit > _sentEnd)
        {
            // Credit left < 0: nothing may be sent.
            var allowed = Math.Min(limit - _sentEnd, (ulong)Math.Max(0, _c.SendCreditLeftLocked));
            if (allowed == 0) return;
            var room = w.Remaining - MuxFrameWriter.StreamHeaderSize(Id, _sentEnd, w.Remaining);
            if (room <= 0) return;
            var n = (int)Math.Min(allowed, (ulong)room);
            var offset = _sentEnd;
            // The FIN rides on the frame that carries the last written byte.
            var fin = _finWritten && offset + (ulong)n == _writeEnd;
            if (!w.StreamReserve(Id, offset, n, fin, out var into)) return;
            CopyOutLocked(offset, into);
            _sentEnd += (ulong)n;
            // Only first-time sends use connection credit; repairs above do not.
            _c.ConsumeSendCreditLocked(n);
            if (fin) _finSent = true;

            _bytesSent += n;
            sent.Add(new(MuxConnection.SentKind.Data, this, offset, n, fin));
        }
        else if (NeedsFinLocked)
        {
            if (!w.StreamReserve(Id, _writeEnd, 0, true, out _)) return;
            _finSent = true;
            sent.Add(new(MuxConnection.SentKind.Data, this, _writeEnd, 0, true));
        }
    }

    // --- Control writes.

    /// <summary>Writes pending control frames — limit, reset, stop; returns whether all fitted.</summary>
    internal bool WriteControlLocked(ref MuxFrameWriter w, List<MuxConnection.SentFrame> sent)
    {
        // Limit, reset and stop go in that order; the first that does not fit returns false and
        // leaves it and the later ones pending.
        if (_sendLimit)
        {
            if (!w.MaxStreamData(Id, _limit)) return false;
            _sendLimit = false;
            // The granted limit is recorded in Offset, so a loss report can tell whether it is
            // still the current one.
            sent.Add(new(MuxConnection.SentKind.MaxStreamData, this, _limit, 0, false));
        }
        if (_resetPending && _resetCode is { } r)
        {
            if (!w.ResetStream(Id, r, _resetFinalSize)) return false;
            _resetPending = false;
            sent.Add(new(MuxConnection.SentKind.Reset, this, 0, 0, false));
        }
        if (_stopPending && _stopCode is { } s)
        {
            if (!w.StopSending(Id, s)) return false;
            _stopPending = false;
            sent.Add(new(MuxConnection.SentKind.Stop, this, 0, 0, false));
        }
        return true;
    }

    // --- Loss and acknowledgment.

    internal void OnFrameAckedLocked(in MuxConnection.SentFrame f)
    {
        if (_removed) return;
        switch (f.Kind)
        {
            case MuxConnection.SentKind.Data:
                var end = f.Offset + (ulong)f.Length;
                // Empty frames, or frames wholly below _ackedBase, change only the FIN state.
                if (f.Length > 0 && end > _ackedBase)
                {
                    _acked.Add(f.Offset, end);
                    _lost.Remove(f.Offset, end);
                    var base0 = _ackedBase;
                    // _ackedBase advances through touching acked ranges: base 100 with acked [100,
                    // 200) and [250, 300) moves to 200 and keeps [250, 300).
                    while (!_acked.IsEmpty && _acked.First.Start <= _ackedBase)
                    {
                        _ackedBase = Math.Max(_ackedBase, _acked.First.End);
                        _acked.RemoveFirst();
                    }
                    // Chunks are freed only when the base moved, since only then are bytes fully
                    // acknowledged.
                    if (_ackedBase > base0) FreeLocked(base0);
                }
                if (f.Fin) { _finAcked = true; _finLost = false; }
                // The base or FIN state changed, so a writer waiting in AppendAsync may now fit.
                Signal(ref _room);
                _c.CheckFinishedLocked(this);
                break;
            case MuxConnection.SentKind.Latest:
                // An ack for an older value is ignored; a newer value may already be in flight.
                if (f.Offset == _latestSeq)
                {
                    _latest = null;
                    _latestUnsent = _latestLost = false;
                }
                break;
            case MuxConnection.SentKind.Reset:
                _resetAcked = true;
                _c.CheckFinishedLocked(this);
                break;
        }
    }

    internal void OnFrameLostLocked(in MuxConnection.SentFrame f)
    {
        if (_removed) return;
        switch (f.Kind)
        {
            case MuxConnection.SentKind.Data:
                // Losses after an abort are ignored because the send buffer was already released.
                if (_resetCode is not null) return;
                var end = f.Offset + (ulong)f.Length;
                if (end > _ackedBase && f.Length > 0)
                {
                    // Bytes below _ackedBase were acknowledged by another copy, so the lost range
                    // is clipped there.
                    var from = Math.Max(f.Offset, _ackedBase);
                    _lost.Add(from, end);
                    // Already-acknowledged ranges are taken out: lost [100, 200) with acked [150,
                    // 170) becomes [100, 150) and [170, 200).
                    foreach (var (af, at) in _acked.AsSpan())
                    {
                        if (af >= end) break;
                        if (at > from) _lost.Remove(af, at);
                    }
                }
                if (f.Fin && !_finAcked) _finLost = true;
                _c.WakeLocked(this);
                break;
            case MuxConnection.SentKind.Open:
                // A lost open is announced again unless the stream was reset.
                if (_resetCode is null) { _openPending = true; _c.WakeLocked(this); }
                break;
            case MuxConnection.SentKind.Latest:
                // Resent only if the lost value is still current and not already queued again; a
                // newer value supersedes it.
                if (f.Offset == _latestSeq && _latest is not null && !_latestUnsent) { _latestUnsent = true; _latestLost = true; _c.WakeLocked(this); }
                break;
            case MuxConnection.SentKind.MaxStreamData:
                // Resent only if the lost limit is still current; a newer limit is pending on its
                // own.
                if (f.Offset == _limit && !_removed) { _sendLimit = true; _c.ControlLocked(this); }
                break;
            case MuxConnection.SentKind.Reset:
                if (!_resetAcked) { _resetPending = true; _c.ControlLocked(this); }
                break;
            case MuxConnection.SentKind.Stop:
                // A stop is resent only while the final size is unknown, that is, while the peer
                // may still be sending.
                if (_stopCode is not null && _finalSize is null) { _stopPending = true; _c.ControlLocked(this); }
                break;
        }
    }

    /// <summary>
    /// Applies the peer's open announcement, raising a weight below 1 to 1.
    /// </summary>
    internal void SetOpenedLocked(MuxStreamKind kind, MuxClass cls, int weight, long group, ReadOnlyMemory<byte> header)
    {
        Kind = kind;
        Class = cls;
        Weight = Math.Max(1, weight);
        Group = group;
        Header = header;
    }

    /// <summary>
    /// The open frame goes out with the next data packing; the header is carried in it.
    /// </summary>
    internal void MarkOpenPendingLocked(ReadOnlyMemory<byte> header)
    {
        Header = header;
        _openPending = true;
    }

    /// <summary>
    /// Validates the frame against the final size and the advertised limit before changing any
    /// state, and returns the matching error.
    /// </summary>
    internal MuxError? OnStreamDataLocked(ulong off, ReadOnlySpan<byte> data, bool fin)
    {
        if (Kind != MuxStreamKind.Reliable) return MuxError.Protocol;
        var end = off + (ulong)data.Length;
        // With a known final size, data beyond it, or a FIN at another size, is an error.
        if (_finalSize is { } f && (end > f || fin && end != f)) return MuxError.FinalSize;
        // A FIN below data already received is an error.
        if (fin && end < _highest) return MuxError.FinalSize;
        if (end > _limit) return MuxError.FlowControl;
        if (fin) _finalSize = end;
        // Connection-level accounting sees only bytes above the old _highest: with highest 1000,
        // frame [900, 1200) adds 200.
        if (end > _highest)
        {
            var added = end - _highest;
            _highest = end;
            if (!_c.OnReceivedDataLocked(added)) return MuxError.FlowControl;
            // After a stop or reset the new bytes count as consumed at once, so the connection
            // window is not held by discarded data.
            if (_stopCode is not null || _resetByPeer is not null) _c.OnConsumedLocked(added, 0);
        }
        // After a stop or reset the data is discarded.
        if (_stopCode is not null || _resetByPeer is not null) { _c.CheckFinishedLocked(this); return null; }

        if (end > _contiguous && data.Length > 0)
        {
            // The part below _contiguous is trimmed: contiguous 1000 and frame [900, 1200) become
            // [1000, 1200).
            if (off < _contiguous) { data = data[(int)(_contiguous - off)..]; off = _contiguous; }
            if (off == _contiguous)
            {
                Enqueue(data.ToArray());
                _contiguous = end;
                // Held segments now reachable are moved in; ones wholly below _contiguous are
                // dropped, and overlapping ones are trimmed.
                while (_pending.Count > 0 && _pending.First() is var p && p.Key <= _contiguous)
                {
                    _pending.Remove(p.Key);
                    var e = p.Key + (ulong)p.Value.Length;
                    if (e > _contiguous)
                    {
                        Enqueue(p.Value.AsSpan((int)(_contiguous - p.Key)).ToArray());
                        _contiguous = e;
                    }
                }
                // Ranges now covered by contiguous data are no longer tracked as ahead.
                _receivedAhead.RemoveBelow(_contiguous);
            }
            else if (!_receivedAhead.Covers(off, end))
            {
                // A received range starting exactly at off trims the front, so the duplicate bytes
                // are not stored twice.
                if (_receivedAhead.TryFirstFrom(off, out var a) && a.Start == off)
                {
                    data = data[(int)Math.Min((ulong)data.Length, a.End - off)..];
                    off = Math.Min(end, a.End);
                }
                // An existing held segment at the same offset is kept if it is at least as long.
                if (data.Length > 0 && !(_pending.TryGetValue(off, out var held) && held.Length >= data.Length))
                    _pending[off] = data.ToArray();
                _receivedAhead.Add(off, end);
            }
        }
        // The reader wakes only when it has bytes or the stream has ended.
        if (_readableBytes > 0 || EndLocked()) Signal(ref _data);
        _c.CheckFinishedLocked(this);
        return null;
    }

    internal MuxError? OnDatagramLocked(ulong seq, ReadOnlySpan<byte> data)
    {
        switch (Kind)
        {
            case MuxStreamKind.Reliable:
                return MuxError.Protocol;
            default:
                _bytesReceived += data.Length;
                // Duplicates and older sequences are dropped: with last 5, an arrival of 3 is
                // dropped; its bytes were still counted in _bytesReceived.
                if (_anySeq && seq <= _lastSeq)
                {
                    _messagesDropped++;
                    return null;
                }
                _anySeq = true;
                _lastSeq = seq;
                // A full receive queue drops its oldest message to make room.
                if (_messages.Count >= MaxQueuedMessages) { _messages.Dequeue(); _messagesDropped++; }
                _messages.Enqueue(data.ToArray());
                break;
        }
        Signal(ref _data);
        return null;
    }

    internal MuxError? OnResetLocked(ulong code, ulong finalSize)
    {
        if (Kind != MuxStreamKind.Reliable) return MuxError.Protocol;
        // The final size must match any earlier FIN and cannot be below data already seen.
        if ((_finalSize is { } f && f != finalSize) || finalSize < _highest) return MuxError.FinalSize;
        if (finalSize > _limit) return MuxError.FlowControl;
        // A repeated reset is checked, then ignored.
        if (_resetByPeer is not null) return null;
        // Bytes up to the final size count against connection-level flow control even if they
        // never arrive.
        if (finalSize > _highest)
        {
            var added = finalSize - _highest;
            _highest = finalSize;
            if (!_c.OnReceivedDataLocked(added)) return MuxError.FlowControl;
        }
        _finalSize = finalSize;
        _resetByPeer = code;
        // Unread data is discarded and reported as consumed so the connection window reopens.
        DropReceivedLocked();
        Signal(ref _data);
        _c.CheckFinishedLocked(this);
        return null;
    }

    internal void OnStopSendingLocked(ulong code)
    {
        // Only the first stop counts; the send side is reset with the peer's code.
        if (_stoppedByPeer is not null) return;
        _stoppedByPeer = code;
        AbortSendLocked(code);
    }

    internal void OnMaxStreamDataLocked(ulong limit)
    {
        // Limits only grow; stale or repeated grants are ignored.
        if (limit <= _peerLimit) return;
        // Counts a grant that reached a stream which had used up its limit with data still
        // waiting.
        if (_sentEnd >= _peerLimit && _writeEnd > _sentEnd) _creditBlocked++;
        _peerLimit = limit;
        Signal(ref _room);
        _c.WakeLocked(this);
    }

    /// <summary>
    /// Marks the stream gone and wakes all waiters so they see it and return or throw.
    /// </summary>
    internal void RemovedLocked()
    {
        _removed = true;
        ReleaseSendBufferLocked();
        Signal(ref _room);
        Signal(ref _data);
    }

    /// <summary>
    /// Releases the send buffer and wakes waiters; _removed stays unset, so they observe the closed
    /// connection instead.
    /// </summary>
    internal void ClosedLocked()
    {
        ReleaseSendBufferLocked();
        Signal(ref _room);
        Signal(ref _data);
    }

    /// <summary>A snapshot of the stream's state for diagnostics.</summary>
    internal string DescribeLocked() =>
        $"{Name} [{Kind}, class {(int)Class}] send: written {_writeEnd}, sent {_sentEnd}, acked {_ackedBase}, lost [{_lost}], fin {(_finWritten ? "w" : "")}{(_finSent ? "s" : "")}{(_finAcked ? "a" : "")}{(_finLost ? "l" : "")}{(_openPending ? ", open pending" : "")}{(_resetCode is { } a ? $", reset {a}{(_resetAcked ? " acked" : "")}" : "")}, window {_peerLimit}; " +
        $"receive: contiguous {_contiguous}, highest {_highest}, read {_consumed}, final {_finalSize?.ToString() ?? "-"}, limit {_limit}, unread {_readableBytes}, ahead [{_receivedAhead}]{(_resetByPeer is { } b ? $", reset by peer {b}" : "")}{(_stopCode is { } c ? $", stopped {c}" : "")}{(_data is not null ? ", reader waiting" : "")}{(_room is not null ? ", writer waiting" : "")}";

    /// <summary>
    /// Waits until both this stream and the connection can take total bytes, then appends them in
    /// one locked step.
    /// </summary>
    async Task AppendAsync(ReadOnlyMemory<byte> data, byte[]? prefix, CancellationToken ct)
    {
        int total = data.Length + (prefix?.Length ?? 0);
        while (true)
        {
            Task wait;
            lock (_c.Gate)
            {
                ThrowIfSendFailedLocked();
                // Bytes written but not yet acknowledged.
                var used = (long)(_writeEnd - _ackedBase);
                // Allowance is the peer credit beyond _ackedBase, at least 64 KiB: limit 200K with
                // base 50K gives 150K, and limit 10K gives 64K.
                var peer = Math.Max(MinSendBuffer, (long)(_peerLimit - Math.Min(_peerLimit, _ackedBase)));
                // an empty buffer always admits a write; otherwise the write must fit the peer's credit
                var room = used == 0 || used + total <= peer;
                // The connection-wide queue limit must also admit the bytes.
                if (room && _c.MayQueueLocked(total))
                {
                    if (prefix != null) AppendLocked(prefix);
                    AppendLocked(data.Span);
                    _c.WakeLocked(this);
                    return;
                }
                // If the stream has room, the wait is on the connection's queue; otherwise it is
                // on this stream's _room signal.
                wait = room ? _c.QueueRoomLocked() : (_room ??= NewSignal()).Task;
            }
            await wait.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fills the newest chunk, then adds chunks, advancing _writeEnd and the connection's queued
    /// byte count by each piece.
    /// </summary>
    void AppendLocked(ReadOnlySpan<byte> data)
    {
        while (data.Length > 0)
        {
            // Chunks before _chunkHead are freed, so a list holding only those counts as empty.
            var last = _chunks.Count > _chunkHead ? _chunks[^1] : null;
            if (last == null || last.Length == last.Data.Length)
            {
                last = new(_writeEnd, new byte[Math.Max(ChunkBytes, Math.Min(data.Length, MaxWritePiece))]);
                _chunks.Add(last);
            }
            var n = Math.Min(data.Length, last.Data.Length - last.Length);
            data[..n].CopyTo(last.Data.AsSpan(last.Length));
            last.Length += n;
            _writeEnd += (ulong)n;
            // Balanced by the negative counts in FreeLocked and ReleaseSendBufferLocked.
            _c.QueuedLocked(n);
            data = data[n..];
        }
    }

    /// <summary>
    /// Finds by binary search the last live chunk starting at or below offset, then copies across
    /// chunks; with chunks at 0, 16384 and 32768, offset 20000 starts in the second with skip 3616.
    /// </summary>
    void CopyOutLocked(ulong offset, Span<byte> into)
    {
        var (lo, hi) = (_chunkHead, _chunks.Count - 1);
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (_chunks[mid].Offset <= offset) lo = mid; else hi = mid - 1;
        }
        int e = lo;
        while (into.Length > 0)
        {
            var chunk = _chunks[e];
            var skip = (int)(offset - chunk.Offset);
            var n = Math.Min(into.Length, chunk.Length - skip);
            chunk.Data.AsSpan(skip, n).CopyTo(into);
            into = into[n..];
            offset += (ulong)n;
            e++;
        }
    }

    /// <summary>
    /// Reports the newly acknowledged bytes to the connection, then frees chunks wholly below
    /// _ackedBase except a last chunk that still has capacity, which later writes keep filling.
    /// </summary>
    void FreeLocked(ulong before)
    {
        var freed = _ackedBase - before;
        _c.QueuedLocked(-(long)freed);
        while (_chunkHead < _chunks.Count && _chunks[_chunkHead].Offset + (ulong)_chunks[_chunkHead].Length <= _ackedBase && (_chunkHead < _chunks.Count - 1 || _chunks[_chunkHead].Length == _chunks[_chunkHead].Data.Length))
            _chunks[_chunkHead++] = null!;
        // Compacts once more than 32 dead entries make up over half the list, so removal cost is
        // spread out.
        if (_chunkHead > 32 && _chunkHead * 2 > _chunks.Count)
        {
            _chunks.RemoveRange(0, _chunkHead);
            _chunkHead = 0;
        }
    }

    /// <summary>
    /// Discards all buffered send data and setting _ackedBase to _writeEnd, so later acks find
    /// nothing to free and queued counts stay balanced.
    /// </summary>
    void ReleaseSendBufferLocked()
    {
        if (_writeEnd > _ackedBase)
        {
            _c.QueuedLocked(-(long)(_writeEnd - _ackedBase));
        }
        _ackedBase = _writeEnd;
        _chunks.Clear();
        _chunkHead = 0;
        _lost.Clear();
        _acked.Clear();
        _datagrams.Clear();
    }

    /// <summary>
    /// No-op on other kinds, a second abort, a removed stream, or once the FIN is acknowledged and
    /// nothing is left to abort.
    /// </summary>
    void AbortSendLocked(ulong code)
    {
        if (Kind != MuxStreamKind.Reliable || _resetCode is not null || _finAcked || _removed) return;
        _resetCode = code;
        // The reset's final size is the bytes sent so far; written but unsent bytes are never
        // sent.
        _resetFinalSize = _sentEnd;

        _resetPending = true;
        ReleaseSendBufferLocked();
        // An open still pending is never sent; the reset frame alone tells the peer.
        _openPending = false;
        _c.ControlLocked(this);
        Signal(ref _room);
    }

    /// <summary>
    /// The first stop wins; a stream already reset by the peer or removed is left alone.
    /// </summary>
    void StopReceivingLocked(ulong code)
    {
        if (Kind != MuxStreamKind.Reliable || _stopCode is not null || _resetByPeer is not null || _removed) return;
        _stopCode = code;
        // A stop frame is sent only if the peer may still have unsent data.
        if (_finalSize is null || _contiguous < _finalSize) { _stopPending = true; _c.ControlLocked(this); }
        DropReceivedLocked();
        Signal(ref _data);
        _c.CheckFinishedLocked(this);
    }

    /// <summary>
    /// Reports all received but unread bytes as consumed: highest 5000 with 2000 read releases
    /// 3000.
    /// </summary>
    void DropReceivedLocked()
    {
        if (_highest > _consumed) _c.OnConsumedLocked(_highest - _consumed, 0);
        _consumed = _highest;
        _readable.Clear();
        _readOffset = 0;
        _readableBytes = 0;
        _pending.Clear();
        _receivedAhead.Clear();
    }

    /// <summary>
    /// _bytesReceived on a reliable stream counts bytes as they become in-order.
    /// </summary>
    void Enqueue(byte[] data)
    {
        _readable.Enqueue(data);
        _readableBytes += data.Length;
        _bytesReceived += data.Length;
    }

    /// <summary>
    /// Ended cleanly: a final size is known, all of it was read, and nothing is buffered.
    /// </summary>
    bool EndLocked() => _finalSize is { } f && _consumed >= f && _readableBytes == 0;

    /// <summary>
    /// Copies from the queued segments, dequeuing each one it exhausts, then records the total as
    /// consumed.
    /// </summary>
    int TakeLocked(Span<byte> into)
    {
        var total = 0;
        while (into.Length > 0 && _readable.Count > 0)
        {
            var segment = _readable.Peek();
            var n = Math.Min(into.Length, segment.Length - _readOffset);
            segment.AsSpan(_readOffset, n).CopyTo(into);
            into = into[n..];
            _readOffset += n;
            total += n;
            // A partly read segment stays at the head with _readOffset marking its unread start.
            if (_readOffset == segment.Length) { _readable.Dequeue(); _readOffset = 0; }
        }
        ConsumedLocked(total);
        return total;
    }

    /// <summary>
    /// Copies the unread prefix without consuming it, up to the buffer's length.
    /// </summary>
    int PeekLocked(Span<byte> into)
    {
        var total = 0;
        var first = true;
        foreach (var segment in _readable)
        {
            var skip = first ? _readOffset : 0;
            first = false;
            var n = Math.Min(into.Length - total, segment.Length - skip);
            segment.AsSpan(skip, n).CopyTo(into[total..]);
            total += n;
            if (total == into.Length) break;
        }
        return total;
    }

    /// <summary>
    /// Advances _consumed, reports it to the connection, and may grant a new limit.
    /// </summary>
    void ConsumedLocked(int n)
    {
        if (n <= 0) return;
        _readableBytes -= n;
        _consumed += (ulong)n;
        var now = Stopwatch.GetTimestamp();
        _c.OnConsumedLocked((ulong)n, now);
        // a new limit is granted once half the window is read; a grant due within two round trips
        // of the last one doubles the window, up to its ceiling
        if (_finalSize is null && _limit - _consumed <= (ulong)_window / 2)
        {
            // Window 64K, limit 128K, consumed 96K leaves 32K, which triggers a grant; if that
            // comes soon after the last, the window doubles to 128K and the limit becomes 224K.
            if (_lastLimitAt != 0 && now - _lastLimitAt < _c.TwoRoundTripsTicksLocked && _window < _maxWindow)
                _window = Math.Min(_maxWindow, _window * 2);
            _limit = _consumed + (ulong)_window;
            _lastLimitAt = now;
            _sendLimit = true;
            _c.ControlLocked(this);
        }
        _c.CheckFinishedLocked(this);
    }

    /// <summary>
    /// The peer's stop is reported before this end's own reset, then a completed send, then
    /// closing.
    /// </summary>
    void ThrowIfSendFailedLocked()
    {
        if (_stoppedByPeer is { } s) throw new MuxStreamAbortedException(s, $"the peer stopped stream {Id} ({s})");
        if (_resetCode is { } r) throw new MuxStreamAbortedException(r, $"stream {Id} was aborted ({r})");
        if (_finWritten) throw new InvalidOperationException("the stream's sending direction is complete");
        if (_c.IsClosedLocked || _removed) throw new IOException("the mux connection is closed", _c.CloseException);
    }

    /// <summary>
    /// Receive failures rank reset by peer, then own stop; a cleanly ended stream returns even
    /// after the connection closed.
    /// </summary>
    void ThrowIfReceiveFailedLocked()
    {
        if (_resetByPeer is { } r) throw new MuxStreamAbortedException(r, $"the peer aborted stream {Id} ({r})");
        if (_stopCode is { } s) throw new MuxStreamAbortedException(s, $"stream {Id} was aborted ({s})");
        if (EndLocked()) return;
        if (_c.IsClosedLocked || _removed) throw new IOException("the mux connection is closed", _c.CloseException);
    }

    void RequireKind(MuxStreamKind kind)
    {
        if (Kind != kind) throw new InvalidOperationException($"stream {Name} is {Kind}, not {kind}");
    }

    /// <summary>
    /// Continuations run asynchronously, so completing a signal under Gate never runs awaiting code
    /// inline while the lock is held.
    /// </summary>
    static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Completes and clears the signal, so the next waiter creates a fresh one; a null signal is a
    /// no-op.
    /// </summary>
    static void Signal(ref TaskCompletionSource? signal)
    {
        signal?.TrySetResult();
        signal = null;
    }
}
