using System.Threading.Channels;
using Google.Protobuf;
using AldaRia.Contracts.Grpc;

namespace AldaRia.Contracts.Transfer;

/// <summary>One stream of a forward multiplexed over the control channel.
///
/// Send side: bytes from the app's socket are buffered and sent in segments within the send window and
/// whatever the peer has advertised. A gap is resent after three duplicate ACKs or one RTO later. The RTO
/// starts at 400ms and doubles on each timeout, up to 4s. Receive side: in-order bytes go to the app's
/// socket, early arrivals are held and reported back as SACK ranges.
///
/// Against a peer that advertises its window, the congestion window grows or shrinks with the queueing
/// delay measured above the path's base RTT; against one that doesn't, the window stays at 256 KB.</summary>
[System.Reflection.Obfuscation(Feature = "controlflow", Exclude = true, ApplyToMembers = true)]
public sealed class ReliableTunnelStream
{
    public const int SegmentBytes = 32 * 1024;
    public const int WindowBytes = 256 * 1024;
    public const int MaxWindowBytes = 4 * 1024 * 1024;
    public const int SendBufferBytes = 1024 * 1024;
    private const int MaxSendBufferBytes = 6 * 1024 * 1024;
    private const int MinWindowBytes = 64 * 1024;
    public const int ReceiveBufferBytes = 4 * 1024 * 1024;
    private const int MinSegmentBytes = 4 * 1024;
    private const int BaseRttBuckets = 3;
    private const int MaxSackRanges = 4;
    private const int DeliverQueue = 4096;
    public static readonly TimeSpan Rto = TimeSpan.FromMilliseconds(400);
    public static readonly TimeSpan DeadAfter = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MinRto = TimeSpan.FromMilliseconds(250), MaxRto = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan TargetDelay = TimeSpan.FromMilliseconds(10);
    private static readonly TimeSpan SegmentTime = TimeSpan.FromMilliseconds(2);
    private static readonly TimeSpan Granularity = TimeSpan.FromMilliseconds(15), BaseRttBucket = TimeSpan.FromSeconds(10);
    private const int InitialRing = 64 * 1024;

    private readonly string _streamId, _forwardId;
    private readonly object _gate = new();
    private readonly Channel<ReadOnlyMemory<byte>> _toSocket = Channel.CreateBounded<ReadOnlyMemory<byte>>(
        new BoundedChannelOptions(DeliverQueue) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });

    // Send ring: [_head, _head+_count) covers [_sndUna, _sndUna+_count).
    private byte[] _ring = [];
    private int _head, _count;
    private ulong _sndUna, _sndNext, _sndMax;
    private int _dupAcks;
    private TimeSpan _rto = Rto;
    private DateTime _rtoStart = DateTime.MinValue;
    private bool _appEof, _open;
    private DateTime _lastFinUtc = DateTime.MinValue, _lastCloseUtc = DateTime.MinValue, _lastProbeUtc = DateTime.MinValue, _lastAckProgressUtc = DateTime.UtcNow;
    private TaskCompletionSource _sendSpace = Completed();

    // The peer's sack and how far back to go (go-back-n from snd.una is desperate); fast recovery past
    // recover. Without _peerNew the send buffer is 1 MB and the window stays at 256 KB.
    private bool _peerNew;
    private readonly List<(ulong Start, ulong End)> _peerSack = [];
    private ulong _peerWindowEnd, _recoverEnd, _resumeAt;
    private int _cwnd = WindowBytes;
    private bool _slowStart = true;
    private DateTime _lastCutUtc = DateTime.MinValue;

    private TimeSpan _srtt, _rttvar;
    private bool _rttKnown;

    private readonly TimeSpan[] _baseRtt = new TimeSpan[BaseRttBuckets];
    private DateTime _baseRttBucketStart = DateTime.MinValue;

    private readonly Queue<(ulong EndOffset, DateTime Sent)> _timed = new();

    // Receive: in-order bytes go out on ToSocket once the app's socket accepts them; early arrivals are
    // held. _queuedBytes is what hasn't been delivered yet; queued and held together stay within 4 MB.
    private readonly SortedList<ulong, ReadOnlyMemory<byte>> _held = new();
    private ulong _rcvNext;
    private bool _peerFinSeen;
    private ulong _peerFinOffset;
    private int _queuedBytes, _heldBytes;
    private uint _lastWindow = (uint)ReceiveBufferBytes;
    private bool _ackPending, _queueFull;

    private bool _closed;
    private string? _closeReason;

    public ReliableTunnelStream(string streamId, string forwardId)
    {
        _streamId = streamId;
        _forwardId = forwardId;
    }

    public string StreamId => _streamId;

    /// <summary>The peer's accept came back: sending may start.</summary>
    public void MarkOpen()
    {
        lock (_gate) _open = true;
        Poke?.Invoke();
    }

    /// <summary>Bytes from the peer, in stream order, for the app's socket.</summary>
    public ChannelReader<ReadOnlyMemory<byte>> ToSocket => _toSocket.Reader;

    /// <summary>New work appeared somewhere a drain thread should look.</summary>
    public event Action? Poke;

    public bool Closed { get { lock (_gate) return _closed; } }
    public string? CloseReason { get { lock (_gate) return _closeReason; } }
    public TimeSpan CurrentRto { get { lock (_gate) return _rto; } }
    public int CurrentWindow { get { lock (_gate) return SendWindow(); } }
    public bool PeerAdvertisesWindow { get { lock (_gate) return _peerNew; } }
    private static TaskCompletionSource Completed() { var t = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); t.SetResult(); return t; }

    private int SendLimit => _peerNew ? MaxSendBufferBytes : SendBufferBytes;
    private int SendWindow() => _peerNew
        ? _cwnd
        : WindowBytes;

    // Send

    /// <summary>Blocks while the send buffer is full and the peer hasn't confirmed enough of it.</summary>
    public async Task OfferFromSocketAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        var offset = 0;
        while (offset < data.Length)
        {
            Task? gate;
            lock (_gate)
            {
                if (_closed || _appEof) return; // the socket side of the stream is already spent
                var room = SendLimit - _count;
                if (room > 0)
                {
                    var n = Math.Min(room, data.Length - offset);
                    Append(data.Span.Slice(offset, n));
                    offset += n;
                    // A full buffer swaps in an unset gate. Writers then wait until an ack frees
                    // room, or CloseLocal releases them.
                    if (_count >= SendLimit) _sendSpace = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    Poke?.Invoke();
                    continue;
                }
                gate = _sendSpace.Task;
            }
            await gate.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    public void SocketReadDone()
    {
        lock (_gate) { _appEof = true; Poke?.Invoke(); }
    }

    // Receive

    /// <summary>Bytes have reached the app's socket; held data may follow and the window may reopen.</summary>
    public void Delivered(int bytes)
    {
        var send = false;
        lock (_gate)
        {
            if (_closed) return;
            _queuedBytes = Math.Max(0, _queuedBytes - bytes);
            if (DrainHeld()) { _ackPending = true; send = true; }
            // A window update is pushed once the advertised window has gone back above 2 MB after
            // the last advertisement dropped below 1 MB.
            if (_lastWindow < SendBufferBytes && AdvertisedWindow() >= ReceiveBufferBytes / 2) { _ackPending = true; send = true; } // window reopened
            CompleteIfPeerDone();
        }
        if (send) Poke?.Invoke();
    }

    // Close

    public void CloseLocal(string reason)
    {
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            _closeReason = reason;
            _sendSpace.TrySetResult();
            _held.Clear();
            _heldBytes = 0;
        }
        _toSocket.Writer.TryComplete(); Poke?.Invoke();
    }

    // Drain

    public List<TunnelMessage> Collect(DateTime now)
    {
        var outgoing = new List<TunnelMessage>();
        lock (_gate)
        {
            if (_closed)
            {
                // A closed stream repeats its close once per RTO until something removes it.
                if (now - _lastCloseUtc >= _rto)
                {
                    outgoing.Add(new TunnelMessage { Op = TunnelKind.TunnelClose, StreamId = _streamId, ForwardId = _forwardId, Error = _closeReason ?? "" });
                    _lastCloseUtc = now;
                }
                return outgoing;
            }
            if (_sndNext > _sndUna && now - _rtoStart >= _rto) GoBack(timeout: true, now);

            var windowEnd = WindowEnd();
            // A zero-window probe is sent only when nothing is in flight. Otherwise the RTO timer
            // already covers the stall.
            if (_peerNew && windowEnd <= _sndNext && _sndNext == _sndUna && HasUnsent() && now - _lastProbeUtc >= _rto)
            {
                windowEnd = _sndNext + SegmentBytes; // a probe segment past a closed window
                _lastProbeUtc = now;             // retried once per rto, so a lost window update can't stall the stream
            }
            var madeEnd = _sndUna + (ulong)_count;
            var segment = (ulong)SegmentSize();
            while (_open && _sndNext < madeEnd)
            {
                if (_recoverEnd > 0 && _sndNext >= _recoverEnd) // recovery point reached: resume where sending stood before the cut
                    { _sndNext = Math.Max(_sndNext, _resumeAt); _recoverEnd = 0; continue; }

                if (SackedAt(_sndNext) is { } past) { _sndNext = past; continue; } // peer already has it
                if (_sndNext >= windowEnd) break;   // window reopens, drain wakes on each one
                var end = Math.Min(madeEnd, Math.Min(windowEnd, _sndNext + segment));
                // A resend never crosses _sndMax, so every resent range lines up with a boundary
                // that was first sent whole.
                if (_sndNext < _sndMax) end = Math.Min(end, _sndMax); // a re-send stops where the first sending stopped
                end = Math.Min(end, NextSackStart(_sndNext)); // don't resend a run the peer already has
                if (_recoverEnd > 0) end = Math.Min(end, _recoverEnd); // the rest stay unsent until recovery
                var n = (int)(end - _sndNext);
                if (n <= 0) break;

                var data = new byte[n];
                CopyOut((int)(_sndNext - _sndUna), data);
                if (_sndNext == _sndUna) _rtoStart = now; // the oldest unacked segment's timer starts here
                if (_sndMax == _sndUna) _lastAckProgressUtc = now; // nothing was outstanding: the dead clock starts with this send
                // Only bytes sent for the first time are timed. The tuple marks their end offset
                // for SampleRtt.
                if (end > _sndMax)
                {
                    _timed.Enqueue((end, now));
                    _sndMax = end;
                }
                outgoing.Add(Advertise(new TunnelMessage { Op = TunnelKind.TunnelData, StreamId = _streamId, ForwardId = _forwardId,
                    Offset = _sndNext, Data = UnsafeByteOperations.UnsafeWrap(data),
                    Ack = _rcvNext }));
                _sndNext = end;
                _ackPending = false; // this segment carried the ack
            }
            // The FIN goes out only after every buffered byte has been sent once and the send
            // pointer is past it. It repeats once per RTO until the stream drains.
            if (_open && _appEof && _sndMax >= madeEnd && _sndNext >= madeEnd && now - _lastFinUtc >= _rto)
            {
                outgoing.Add(Advertise(new TunnelMessage { Op = TunnelKind.TunnelData, StreamId = _streamId, ForwardId = _forwardId,
                    Offset = madeEnd, Ack = _rcvNext, Fin = true }));
                _lastFinUtc = now; // once per rto
                _ackPending = false;
            }
            if (_ackPending)
            {
                outgoing.Add(Advertise(new TunnelMessage { Op = TunnelKind.TunnelAck, StreamId = _streamId, ForwardId = _forwardId,
                    Ack = _rcvNext }));
                _ackPending = false;
            }
        }
        return outgoing;
    }

    /// <summary>When the drain next needs to look here. Null while nothing is waiting.</summary>
    public DateTime? NextDue(DateTime now)
    {
        lock (_gate)
        {
            if (_closed) return _lastCloseUtc + _rto;
            if (_ackPending) return now;
            var madeEnd = _sndUna + (ulong)_count;
            if (_open && _sndNext < madeEnd && _sndNext < WindowEnd()) return now;
            DateTime? due = null;
            if (_sndNext > _sndUna) due = _rtoStart + _rto;                       // the oldest is still unanswered
            else if (_peerNew && _open && HasUnsent()) due = _lastProbeUtc + _rto; // window is zero · unsent data, nothing unacked
            if (_open && _appEof && _sndNext >= madeEnd) // nothing left to send, the fin goes out again on its timer
            {
                var fin = _lastFinUtc + _rto;
                if (due is not { } d || fin < d) due = fin;
            }
            return due;
        }
    }

    // Incoming

    public void OnMessage(TunnelMessage m)
    {
        lock (_gate)
        {
            if (_closed) return;
            var now = DateTime.UtcNow;

            if (m.HasWindow)
            {
                _peerNew = true;
                var end = m.Ack + m.Window;
                // A window carried by an ack older than _sndUna would move the edge backwards, so
                // it is ignored.
                if (m.Ack >= _sndUna) _peerWindowEnd = end; // an old segment's window is just history
                if (m.Ack >= _sndUna) SetPeerSack(m);
            }

            // Acks beyond _sndMax name bytes never sent and are ignored. So are acks at or below
            // _sndUna.
            if (m.Ack > _sndUna && m.Ack <= _sndMax)
            {
                // The ack is capped to the buffered count so Consume can never take more than the
                // ring holds.
                var acked = (int)Math.Min(m.Ack - _sndUna, (ulong)_count);
                Consume(acked);
                _sndUna = m.Ack;
                if (_sndNext < _sndUna) _sndNext = _sndUna;
                // A cumulative ack past the recovery point ends recovery here too. Without this,
                // Collect would later resume from an older position.
                if (_recoverEnd > 0 && _recoverEnd <= _sndUna) { _sndNext = Math.Max(_sndNext, _resumeAt); _recoverEnd = 0; }
                PrunePeerSack();
                _dupAcks = 0;
                _lastAckProgressUtc = now;
                var rtt = SampleRtt(now);
                Grow(acked, rtt, now);
                _rtoStart = now; // the rest of what's out could still be answered
                if (_count < SendLimit) _sendSpace.TrySetResult();
            }
            // Three duplicate pure acks while data is outstanding are enough to say a hole.
            else if (m.Ack == _sndUna && _sndNext > _sndUna && IsPureAck(m))
            {
                if (++_dupAcks >= 3) GoBack(timeout: false, now);
            }

            if (m.Op == TunnelKind.TunnelData && (m.Data.Length > 0 || m.Fin))
                Receive(m);
        }
        Poke?.Invoke();
    }

    private void Receive(TunnelMessage m)
    {
        var dropped = false;
        if (m.Data.Length > 0)
        {
            var data = m.Data.Memory;
            var off = m.Offset;
            if (off < _rcvNext) // a resend, part of it already taken
            {
                var skip = _rcvNext - off;
                data = skip >= (ulong)data.Length ? ReadOnlyMemory<byte>.Empty : data.Slice((int)skip);
                off = _rcvNext;
            }
            if (data.Length > 0 && off == _rcvNext)
            {
                if (Accept(data)) { _queueFull = false; DrainHeld(); }
                else dropped = _queueFull = true;      // queue's full: drop it and withhold the ack
            }
            else if (data.Length > 0 && off > _rcvNext)
            {
                // The out-of-order segment is dropped without an ack while the in-order queue is
                // refusing data.
                if (_queueFull) dropped = true;        // still full, holding it would spend the window we just asked senders to give up
                else Hold(off, data);
            }
        }
        if (m.Fin) { _peerFinSeen = true; _peerFinOffset = m.Offset; }
        if (!dropped) _ackPending = true; // a dropped segment gets no ack
        CompleteIfPeerDone();
    }

    /// <summary>Hands data to the socket side unless 4 MB is already undelivered.</summary>
    private bool Accept(ReadOnlyMemory<byte> data)
    {
        // An empty queue always accepts one segment, even an oversized one, so delivery can never
        // deadlock at zero.
        if (_queuedBytes > 0 && _queuedBytes + data.Length > ReceiveBufferBytes) return false;
        if (!_toSocket.Writer.TryWrite(data)) return false; // the channel's own bound is reached
        _queuedBytes += data.Length;
        _rcvNext += (ulong)data.Length;
        return true;
    }

    /// <summary>Keeps an out-of-order segment while undelivered and held bytes stay within 4 MB.</summary>
    private void Hold(ulong off, ReadOnlyMemory<byte> data)
    {
        // Anything past the 4 MB this end advertised beyond _rcvNext is dropped.
        if (off + (ulong)data.Length > _rcvNext + ReceiveBufferBytes) return; // beyond what this end advertised
        if (_queuedBytes + _heldBytes + data.Length > ReceiveBufferBytes) return; // four MB window of its own
        if (_held.TryGetValue(off, out var had))
        {
            // For a duplicate offset, only a longer copy replaces the held one.
            if (had.Length >= data.Length) return;
            _heldBytes -= had.Length;
        }
        _held[off] = data;
        _heldBytes += data.Length;
    }

    /// <summary>Passes on held segments whose gap has come in now.</summary>
    private bool DrainHeld()
    {
        var any = false;
        while (_held.Count > 0)
        {
            var off = _held.Keys[0];
            if (off > _rcvNext) break;
            var data = _held.Values[0];
            _held.RemoveAt(0);
            _heldBytes -= data.Length;
            var skip = _rcvNext - off; // may overlap what a resend already delivered
            if (skip >= (ulong)data.Length) continue; // all of it already delivered
            data = data.Slice((int)skip);
            // When the socket queue is full, the trimmed remainder is put back at _rcvNext so the
            // next Delivered call retries it.
            if (!Accept(data)) { _held[_rcvNext] = data; _heldBytes += data.Length; break; } // tried again on the next delivery
            any = true;
        }
        return any;
    }

    private void CompleteIfPeerDone()
    {
        if (_peerFinSeen && _rcvNext >= _peerFinOffset) _toSocket.Writer.TryComplete();
    }

    private uint AdvertisedWindow() => (uint)Math.Max(0, ReceiveBufferBytes - _queuedBytes);

    /// <summary>Every outgoing message repeats the window and sack so a dropped ack blocks nothing.</summary>
    private TunnelMessage Advertise(TunnelMessage m)
    {
        _lastWindow = AdvertisedWindow();
        m.Window = _lastWindow;
        if (_held.Count == 0) return m;
        ulong start = 0, end = 0; var ranges = 0;
        foreach (var (off, data) in _held)
        {
            var e = off + (ulong)data.Length;
            // Overlapping or touching held segments merge into one SACK range.
            if (ranges > 0 && off <= end) { if (e > end) end = e; continue; }
            if (ranges > 0) { m.Sack.Add(start); m.Sack.Add(end); }
            // At most four ranges are sent. A fifth range returns at once, so its start is never
            // written.
            if (++ranges > MaxSackRanges) return m;
            start = off; end = e;
        }
        m.Sack.Add(start); m.Sack.Add(end);
        return m;
    }

    private ulong WindowEnd()
    {
        var limit = _sndUna + (ulong)SendWindow();
        return !_peerNew ? limit : Math.Min(limit, _peerWindowEnd);
    }

    private bool HasUnsent() => _sndNext < _sndUna + (ulong)_count;

    /// <summary>One segment's airtime at the current window.</summary>
    private int SegmentSize() => !_peerNew || !_rttKnown || _srtt <= TimeSpan.Zero
        ? SegmentBytes
        : (int)Math.Clamp(_cwnd / _srtt.TotalSeconds * SegmentTime.TotalSeconds, MinSegmentBytes, SegmentBytes);

    private void SetPeerSack(TunnelMessage m)
    {
        _peerSack.Clear();
        for (var i = 0; i + 1 < m.Sack.Count && _peerSack.Count < MaxSackRanges; i += 2)
            if (m.Sack[i + 1] > m.Sack[i] && m.Sack[i + 1] <= _sndMax)
                _peerSack.Add((m.Sack[i], m.Sack[i + 1]));
        _peerSack.Sort();
        PrunePeerSack();
    }

    private void PrunePeerSack() => _peerSack.RemoveAll(r => r.End <= _sndUna);

    private ulong? SackedAt(ulong at)
    {
        foreach (var r in _peerSack)
            if (at >= r.Start && at < r.End) return r.End;
        return null;
    }

    /// <summary>Go-back-n stops at this run, the peer has it</summary>
    private ulong NextSackStart(ulong at)
    {
        foreach (var r in _peerSack)
            if (r.Start > at) return r.Start;
        return ulong.MaxValue;
    }

    private static bool IsPureAck(TunnelMessage m) =>
        m.Op == TunnelKind.TunnelAck || (m.Op == TunnelKind.TunnelData && m.Data.Length == 0 && !m.Fin);

    private void GoBack(bool timeout, DateTime now)
    {
        // A duplicate-ack recovery resends only up to the peer's highest sack, then resumes where sending stood.
        if (!timeout && _peerNew && _peerSack.Count > 0)
            { _recoverEnd = _peerSack[^1].End; _resumeAt = _sndNext; }
        else _recoverEnd = 0;
        _sndNext = _sndUna;
        _dupAcks = 0;
        _timed.Clear();
        if (timeout)
        {
            _rto = TimeSpan.FromTicks(Math.Min(_rto.Ticks * 2, MaxRto.Ticks));
            // A timeout halves the window, but never below 256 KB if the window was already above
            // it. A window already at or below 256 KB is left as it is.
            _cwnd = Math.Max(Math.Min(_cwnd, WindowBytes), _cwnd / 2);
            _slowStart = false;
            _lastCutUtc = now;
        }
        else if (now - _lastCutUtc > (_rttKnown ? _srtt : Rto))
        {
            // At most one cut per round trip, so one burst of losses counts once.
            _cwnd = Math.Max(Math.Min(_cwnd, WindowBytes), (int)(_cwnd * 0.7));
            _slowStart = false;
            _lastCutUtc = now;
        }
    }

    /// <summary>Queueing delay is rtt above what this path's base rtt is. Under the target, grow; over it, shrink. Only against peers that advertise a window: without that the sender keeps to 256 kilobytes.</summary>
    private void Grow(int ackedBytes, TimeSpan? sample, DateTime now)
    {
        if (!_peerNew || ackedBytes <= 0 || sample is not { } rtt) return;
        // Queue is this sample minus the smallest RTT seen over the last three 10-second buckets.
        // It is zero or more, because the sample itself is folded into the current bucket first.
        var queue = rtt - BaseRtt(rtt, now);
        if (_slowStart)
        {
            // Slow start adds every acked byte, which roughly doubles the window each round trip.
            // It ends the first time queueing reaches half the target.
            if (queue < TargetDelay / 2) { _cwnd = Math.Min(MaxWindowBytes, _cwnd + ackedBytes); return; }
            _slowStart = false;
        }
        // Fractional: truncating here makes a small decrease integer-stuck.
        var gain = (TargetDelay - queue).TotalMilliseconds / TargetDelay.TotalMilliseconds;
        // The floor of -2 caps the shrink to twice the growth rate, whatever the delay spike.
        gain = Math.Max(-2.0, gain); // a spike can't undo an hour of growth in one ack
        // Worked example: at the 10ms target with queue 0, the gain is 1.0. With a 256 KB window
        // and 32 KB acked, the window grows by 1 × 32K × 32K / 256K = 4 KB. A whole window acked
        // over one round trip adds about one segment.
        var change = gain * ackedBytes * SegmentBytes / _cwnd; // ~1 segment per rtt at target
        _cwnd = (int)Math.Clamp(_cwnd + change, MinWindowBytes, (double)MaxWindowBytes);
    }

    private TimeSpan BaseRtt(TimeSpan rtt, DateTime now)
    {
        if (_baseRttBucketStart == DateTime.MinValue || now - _baseRttBucketStart >= BaseRttBucket)
        {
            // Rotate the buckets: the oldest falls off and the newest starts empty. MaxValue marks
            // the newest as unset until this sample lowers it.
            Array.Copy(_baseRtt, 0, _baseRtt, 1, BaseRttBuckets - 1);
            _baseRtt[0] = TimeSpan.MaxValue;
            _baseRttBucketStart = now;
        }
        if (rtt < _baseRtt[0]) _baseRtt[0] = rtt;
        var min = TimeSpan.MaxValue;
        // Buckets still at default (zero) have never been filled and are skipped, so they cannot
        // pull the base down to zero.
        foreach (var b in _baseRtt) if (b != default && b < min) min = b;
        return min;
    }

    /// <summary>RTT over acked segments (first transmission only), RFC 6298.</summary>
    private TimeSpan? SampleRtt(DateTime now)
    {
        TimeSpan? sample = null;
        // Only first transmissions are queued in _timed, and GoBack clears the queue. A segment
        // that was resent therefore never yields a sample.
        while (_timed.Count > 0 && _timed.Peek().EndOffset <= _sndUna)
            sample = now - _timed.Dequeue().Sent; // newest one this ack confirms wins

        if (sample is not { } rtt || rtt < TimeSpan.Zero) // resent segments don't count
        {
            // With no usable sample, the RTO is rebuilt from the smoothed estimate. This undoes
            // the timeout doubling once an ack makes progress again.
            if (_rttKnown) _rto = Clamp(_srtt + Max(Granularity, 4 * _rttvar));
            return null;
        }
        if (!_rttKnown)
        {
            _srtt = rtt;
            // RFC 6298 first sample: SRTT = R and RTTVAR = R/2. Later samples use the 1/4 and 1/8
            // gains.
            _rttvar = rtt / 2;
            _rttKnown = true;
        }
        else
        {
            _rttvar = 0.75 * _rttvar + 0.25 * (_srtt - rtt).Duration();
            _srtt = 0.875 * _srtt + 0.125 * rtt;
        }
        // Example: with SRTT 50ms and RTTVAR 5ms, 4×RTTVAR = 20ms beats the 15ms floor, giving
        // 70ms. That is below 250ms, so it clamps to MinRto.
        _rto = Clamp(_srtt + Max(Granularity, 4 * _rttvar));
        return rtt;
    }

    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
    private static TimeSpan Clamp(TimeSpan t) => t < MinRto ? MinRto : t > MaxRto ? MaxRto : t;

    // Send ring plumbing

    private void Append(ReadOnlySpan<byte> src)
    {
        if (_count + src.Length > _ring.Length)
        {
            // The ring doubles from at least 64 KB until the data fits, capped at 6 MB. Unwrapping
            // into the new array resets the head to 0.
            var size = Math.Max(_ring.Length, InitialRing);
            while (size < _count + src.Length) size *= 2;
            var grown = new byte[Math.Min(size, MaxSendBufferBytes)];
            CopyOut(0, grown.AsSpan(0, _count));
            _ring = grown;
            _head = 0;
        }
        var at = (_head + _count) % _ring.Length;
        var first = Math.Min(src.Length, _ring.Length - at);
        src[..first].CopyTo(_ring.AsSpan(at));
        // Any part that does not fit before the end of the array wraps to the front.
        src[first..].CopyTo(_ring);
        _count += src.Length;
    }

    private void CopyOut(int from, Span<byte> dst)
    {
        if (dst.Length == 0) return;
        var at = (_head + from) % _ring.Length;
        var first = Math.Min(dst.Length, _ring.Length - at);
        _ring.AsSpan(at, first).CopyTo(dst);
        _ring.AsSpan(0, dst.Length - first).CopyTo(dst[first..]);
    }

    private void Consume(int n)
    {
        if (n <= 0) return;
        _count -= n;
        _head = _count == 0 ? 0 : (_head + n) % _ring.Length;
        // Once the ring is empty, a ring grown past 256 KB is released so its memory is freed.
        if (_count == 0 && _ring.Length > WindowBytes) _ring = []; // a spike's backlog is done
    }

    // Drained: both halves of the stream are done with each other and every byte has left.
    public bool FullyDrained
    {
        get
        {
            // Drained needs a FIN sent, every byte acked, and the peer's FIN reached in order.
            lock (_gate) return _appEof && _lastFinUtc != DateTime.MinValue && _sndUna >= _sndNext && _count == 0 && _peerFinSeen && _rcvNext >= _peerFinOffset;
        }
    }
    /// <summary>Nothing of yours has come back for 30s since the oldest unacked data went out.</summary>
    public bool IsDead(DateTime now)
    {
        lock (_gate) return _sndNext > _sndUna && now - _lastAckProgressUtc > DeadAfter;
    }

    public TunnelStreamStats Snapshot()
    {
        lock (_gate) return new TunnelStreamStats((long)_sndUna + _count, (long)_rcvNext, (long)(_sndNext - _sndUna), SendWindow(), _rttKnown ? _srtt.TotalMilliseconds : 0, _peerNew);
    }
}
