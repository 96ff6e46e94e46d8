using System.Diagnostics;
using System.Reflection;
using System.Threading.Channels;

namespace AldaRia.Contracts.Mux;

/// <summary>A connection over one or more paths, with any number of streams, each with a class, a weight, a group and its own
/// window, and datagrams beside them.
///
/// Every packet is encrypted on its own under the connection's crypto, so it may go over any path: the active path carries the
/// data and chooses the rate, the others carry challenges and answers. <see cref="IsDesk"/> fixes which stream ids this end opens.
/// <see cref="PumpLoop"/> runs all the timers and does all the sending on one thread; received packets are decrypted on the
/// caller's thread and acted on under <c>Gate</c>.</summary>
[Obfuscation(Feature = "controlflow", Exclude = true, ApplyToMembers = true)]
public sealed class MuxConnection : IDisposable
{
    internal readonly object Gate = new();
    private readonly MuxCrypto _crypto;
    private readonly bool _ownsCrypto;
    private readonly MuxOptions _o;
    private readonly ulong _localBit, _peerBit;
    private readonly Dictionary<ulong, MuxStream> _streams = [];
    private readonly MuxScheduler _scheduler;
    private readonly MuxWaiter _waiter = new();
    private readonly Thread _pump;
    private readonly Channel<MuxStream> _accept = Channel.CreateUnbounded<MuxStream>(new UnboundedChannelOptions { SingleWriter = true });
    private readonly HashSet<MuxStream> _control = new(ReferenceEqualityComparer.Instance);
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static readonly double Frequency = Stopwatch.Frequency;
    private readonly long _maxAckDelayTicks;
    private readonly long _epoch = Stopwatch.GetTimestamp();
    /// <summary>Every ACK-eliciting packet sent and not yet dropped from the record, sorted by packet number, which is the order
    /// they were sent in. Acknowledged and lost packets are removed a prefix at a time (<see cref="_sentHead"/>), so only the
    /// outstanding ones are walked.</summary>
    private readonly List<SentPacket> _sent = [];
    private readonly MuxRangeSet _received = new();
    /// <summary>Every path known. Which path each packet went on is part of its record: it reaches the path's own rate controller
    /// when it is acknowledged or lost.</summary>
    private readonly List<PathState> _paths;
    private PathState _active;
    private int _sentHead;

    private long _inFlight;
    private bool _anySent;
    private ulong _largestSent;

    private long _lastElicitingSentAt;
    private int _ptoCount;
    private readonly MuxPath _initial;
    private int _probes;
    private long _lossTime;
    private bool _pingPending;
    private long _spuriousLosses;

    #region Receiving (PumpLoop only)
    private bool _anyReceived;
    private bool _anyNonProbing;
    private ulong _largestReceived, _largestNonProbing;
    private long _largestReceivedAt, _lastReceivedAt;
    private int _elicitingSinceAck;
    private bool _ackNow;
    private long _ackDeadline;
    #endregion

    #region Credit (under Gate)
    private ulong _peerMaxData;
    private ulong _sentData;
    private ulong _maxData;
    private ulong _receivedData;
    private ulong _consumedData;
    private bool _sendMaxData;
    #endregion

    #region The whole connection's send memory (under Gate)
    /// <summary>Every byte the application has written, all streams together, counted from once it is written until it has been
    /// acknowledged or reset. Each stream's own send buffer is the most it will hold for that stream, but the number of streams is not
    /// bounded, so without this a writer that supplies faster than the network accepts grows without limit, stream by stream.</summary>
    private long _queued;
    private TaskCompletionSource? _queueRoom;
    #endregion

    #region The peer's stream limit (under Gate)
    private ulong _nextLocalIndex;
    private ulong _peerMaxStreams;
    private ulong _peerOpened;
    private ulong _peerClosed;
    private ulong _grantedToPeer;
    private bool _sendMaxStreams;
    private TaskCompletionSource? _streamsRoom;
    #endregion

    #region Closure (under Gate)
    private bool _closing, _closeSent, _terminated;
    private MuxError _closeCode;
    private string _closeReason = "";
    #endregion

    #region Statistics (under Gate)
    private long _packetsSent, _packetsReceived, _packetsLost;
    private long _bytesSent, _bytesReceived;
    private long _ptos;
    private long _switches;
    #endregion

    /// <summary>Starts a connection over <paramref name="path"/>, with the role given by <paramref name="isDesk"/> and the streams,
    /// windows and timeouts of <paramref name="options"/>. <paramref name="ownsCrypto"/> is whether disposing the connection also
    /// disposes its crypto.</summary>
    public MuxConnection(MuxCrypto crypto, bool isDesk, MuxPath path, MuxOptions? options = null, bool ownsCrypto = true)
    {
        _crypto = crypto ?? throw new ArgumentNullException(nameof(crypto));
        _ownsCrypto = ownsCrypto;
        _o = options ?? new MuxOptions();
        _initial = path ?? throw new ArgumentNullException(nameof(path));
        _active = new PathState(path, _o.Rate) { Used = true };
        _paths = [_active];
        IsDesk = isDesk;
        _localBit = isDesk ? 1u : 0u; _peerBit = 1 - _localBit;
        // The maximum ACK delay is converted once to Stopwatch ticks, the unit of every timestamp
        // here.
        _maxAckDelayTicks = (long)(_o.MaxAckDelay.TotalSeconds * Frequency);
        // Packets are built with a payload of at most 1171 bytes, and a datagram leaves 200 of
        // them for framing (see MaxDatagramBytes).
        _scheduler = new MuxScheduler(UdpMuxPath.MaxPayloadBytes, _o.BulkFloorAfter, _o.BulkFloorEvery);
        _peerMaxData = _maxData = (ulong)_o.ConnectionWindow;
        _peerMaxStreams = _grantedToPeer = (ulong)_o.MaxStreams;
        foreach (var spec in _o.StaticStreams)
        {
            // Static ids must stay below 64, which is where dynamic ids begin.
            if (spec.Id >= 64) throw new ArgumentException($"static stream {spec.Id} is not below 64");
            _streams.Add(spec.Id, new MuxStream(this, spec.Id, spec.Kind, spec.Class, spec.Group, spec.Weight,
                spec.InitialWindow, spec.MaxWindow, (ulong)spec.InitialWindow, spec.MaxAge, isLocal: true, isStatic: true, spec.Name));
        }
        _lastReceivedAt = _lastElicitingSentAt = Stopwatch.GetTimestamp();
        _pump = new Thread(PumpLoop) { IsBackground = true, Name = "mux pump" };
        _pump.Start();
    }

    /// <summary>Which end of the agreement this is.</summary>
    public bool IsDesk { get; }

    /// <summary>The path the packets go out on now.</summary>
    public MuxPath ActivePath { get { lock (Gate) return _active.Path; } }
    /// <summary>Every path the connection knows about.</summary>
    public IReadOnlyList<MuxPath> Paths { get { lock (Gate) return _paths.Select(p => p.Path).ToList(); } }
    /// <summary>Raised with the old path, the new one and why, whenever the active path changes.</summary>
    public event Action<MuxPath, MuxPath, string>? ActivePathChanged;

    /// <summary>Completes when the exchange is over, after <see cref="Close"/> or when the peer closes it.</summary>
    public Task Closed => _closed.Task;
    /// <summary>Whether the exchange is over.</summary>
    public bool IsClosed { get { lock (Gate) return _closing || _terminated; } }
    /// <summary>Why it closed.</summary>
    public MuxError CloseCode { get { lock (Gate) return _closeCode; } }
    /// <summary>Why it closed, as the end that closed it said.</summary>
    public string CloseReason { get { lock (Gate) return _closeReason; } }
    /// <summary>Whether the peer was the first to close it.</summary>
    public bool ClosedByPeer { get; private set; }

    /// <summary>The static stream with this id; both ends have the same set.</summary>
    public MuxStream Stream(ulong id)
    {
        lock (Gate) if (_streams.TryGetValue(id, out var s) && s.IsStatic) return s;
        throw new ArgumentException($"no static stream {id}", nameof(id));
    }

    /// <summary>Opens a dynamic stream once the peer's stream limit has room for it; the <paramref name="header"/> is the stream's
    /// first bytes, sent with its STREAM_OPEN.</summary>
    public async Task<MuxStream> OpenStreamAsync(MuxClass cls, long group = -1, int weight = 1,
        ReadOnlyMemory<byte> header = default, CancellationToken ct = default)
    {
        // The header goes in the STREAM_OPEN frame itself, so it is capped at 1024 bytes to fit in
        // one packet.
        if (header.Length > MuxFrameReader.MaxHeaderBytes)
            throw new ArgumentException($"a stream header is at most {MuxFrameReader.MaxHeaderBytes} bytes", nameof(header));
        while (true)
        {
            Task room;
            lock (Gate)
            {
                if (IsClosedLocked) throw new IOException("the mux connection is closed", CloseException);
                if (_nextLocalIndex < _peerMaxStreams)
                {
                    // Dynamic ids start at 64, above every static id, and alternate by role: the
                    // low bit is this end's bit. With index 0, 1 and 2, the desk (bit 1) opens 65,
                    // 67 and 69, and the other end opens 64, 66 and 68.
                    var id = 64 + (_nextLocalIndex << 1) + _localBit;
                    _nextLocalIndex++;
                    var s = new MuxStream(this, id, MuxStreamKind.Reliable, cls, group, weight,
                        _o.DynamicWindow, _o.DynamicMaxWindow, (ulong)_o.DynamicWindow, null, isLocal: true, isStatic: false, $"stream {id}");
                    s.MarkOpenPendingLocked(header.ToArray());
                    _streams[id] = s;
                    WakeLocked(s);
                    return s;
                }
                // This waits until the peer raises MAX_STREAMS or the connection closes, then
                // tries again. Both completions reach this signal.
                room = (_streamsRoom ??= NewSignal()).Task;
            }
            await room.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>The next dynamic stream the peer opens that this end has not yet seen: its first bytes are waiting to be read.</summary>
    public async ValueTask<MuxStream> AcceptStreamAsync(CancellationToken ct = default)
    {
        try { return await _accept.Reader.ReadAsync(ct).ConfigureAwait(false); }
        catch (ChannelClosedException) { throw new IOException("the mux connection is closed", CloseException); }
    }

    /// <summary>Registers a further path. Until something is switched to it, only challenges and answers go over it.</summary>
    public void AddPath(MuxPath path) { lock (Gate) StateOfLocked(path); }

    /// <summary>Sends everything from here on over the given path. Switching causes nothing to be retransmitted: the new path has
    /// its own congestion window to fill, and what the old one was still carrying is declared lost over there within a round trip,
    /// unless it is acknowledged first.</summary>
    public void SwitchTo(MuxPath path, string why = "")
    {
        MuxPath? was;
        lock (Gate) was = SwitchLocked(StateOfLocked(path), Stopwatch.GetTimestamp());
        Raise(was, path, why);
    }

    /// <summary>Recognises a path as no longer existing: everything still in flight on it counts as lost. The active one cannot be
    /// abandoned - switch first.</summary>
    public void Abandon(MuxPath path)
    {
        lock (Gate)
        {
            var ps = StateOfLocked(path);
            if (ReferenceEquals(ps, _active)) throw new InvalidOperationException("switch to another path before abandoning the active one");
            AbandonLocked(ps);
        }
        _waiter.Poke();
    }

    /// <summary>Sends a challenge over the path, so that its round trip is measured before anything is switched to it.</summary>
    public void Probe(MuxPath path)
    {
        lock (Gate) StateOfLocked(path).ChallengeDue = true;
        _waiter.Poke();
    }

    /// <summary>Milliseconds handed to every path's rate controller (see <see cref="MuxRateController.FillBackMs"/>).</summary>
    public double FillBackMs
    {
        get { lock (Gate) return _fillBackMs; }
        set { lock (Gate) { _fillBackMs = value; foreach (var p in _paths) p.Rate.FillBackMs = value; } }
    }

    private double _fillBackMs = 500;

    /// <summary>What the rate controllers answer to (<see cref="MuxRateController.Fill"/>), set on every path.</summary>
    public bool Fill
    {
        get { lock (Gate) return _fill; }
        set
        {
            lock (Gate)
            {
                if (_fill == value) return;
                _fill = value;
                foreach (var p in _paths) p.Rate.Fill = value;
                _scheduler.BulkHeld = false;
                // Every stream is looked at again, since what held it back may have changed.
                foreach (var s in _streams.Values) _scheduler.Wake(s);
            }
            _waiter.Poke();
        }
    }

    private bool _fill;

    /// <summary>What one path is worth, for deciding where the data goes; see <see cref="MuxPathInfo"/>.</summary>
    public MuxPathInfo PathInfo(MuxPath path)
    {
        lock (Gate)
        {
            var ps = StateOfLocked(path);
            var now = Stopwatch.GetTimestamp();
            static double Ago(long at, long now) => at == 0 ? double.PositiveInfinity : (now - at) * 1000.0 / Frequency;
            return new MuxPathInfo(ReferenceEquals(ps, _active), ps.Abandoned, Ago(ps.LastReceivedAt, now), Ago(ps.LastAckedAt, now),
                Ago(ps.LastAnsweredAt, now), ps.ProbeRttMs, ps.InFlight, ps.Rate.SmoothedRttMs, ps.Rate.Rate, ps.PacketsSent,
                ps.PacketsReceived, ps.PacketsLost);
        }
    }

    private PathState StateOfLocked(MuxPath path)
    {
        foreach (var p in _paths) if (ReferenceEquals(p.Path, path)) return p;
        var ps = new PathState(path, _o.Rate);
        ps.Rate.Fill = _fill;
        ps.Rate.FillBackMs = _fillBackMs;
        _paths.Add(ps);
        return ps;
    }

    private MuxPath? SwitchLocked(PathState ps, long now)
    {
        if (ReferenceEquals(ps, _active)) return null;
        var was = _active;
        // What it had in flight is still counted, so it has long enough to either be acknowledged or be declared lost.
        if (was.InFlight > 0)
        {
            // The drain window is twice the round trip plus four deviations, and never less than
            // 300 ms. For example, SRTT 100 and RTTVAR 20 give a window of 360 ms.
            var rtt = was.Rate.HasRtt ? was.Rate.SmoothedRttMs + 4 * was.Rate.RttVarMs : 300;
            was.DrainUntil = now + (long)(Math.Max(300, 2 * rtt) / 1000.0 * Frequency);
        }
        // A path that was abandoned or never used gets a fresh controller. One that was used
        // before keeps the estimates it had.
        if (ps.Abandoned || !ps.Used)
        {
            // Fresh or recycled: no estimate has been made of it, but what the probe measured is real.
            ps.Rate = ps.NewRate();
            ps.Rate.Fill = _fill;
            ps.Rate.FillBackMs = _fillBackMs;
            if (ps.ProbeRttMs > 0) ps.Rate.SeedRtt(ps.ProbeRttMs);
            // The reorder thresholds go back to the same defaults PathState starts with.
            ps.Abandoned = false; ps.AnyAcked = false; ps.ReorderPackets = 3; ps.ReorderTime = 9.0 / 8.0;
            // Packets sent before this say nothing about reordering on the path from here on.
            ps.Era = now;
        }
        ps.Used = true;
        ps.DrainUntil = 0;
        _active = ps;
        // The probe-timeout back-off belonged to the old path's silence, so it does not carry over
        // to the new one.
        _ptoCount = 0;
        _switches++;
        _waiter.Poke();
        return was.Path;
    }

    /// <summary>Everything still on an abandoned path counts as gone: nothing will be acknowledged on it, so nothing times out and
    /// sits counted forever. The frames simply go again over another path.</summary>
    private void AbandonLocked(PathState ps)
    {
        ps.Abandoned = true;
        ps.DrainUntil = 0;
        for (var i = _sentHead; i < _sent.Count; i++)
        {
            var p = _sent[i];
            if (p.Done || !ReferenceEquals(p.Path, ps)) continue;
            p.Done = true; p.Lost = true;
            ps.InFlight -= p.Bytes; _inFlight -= p.Bytes;
            // Frames go back to their streams for resending. The loss is not counted in the stats
            // or told to the rate controller, because the path is gone and its loss says nothing
            // about congestion.
            if (p.Frames is { } fs) foreach (var f in fs) OnFrameLostLocked(in f);
        }
    }

    private void Raise(MuxPath? from, MuxPath to, string why)
    {
        if (from is null) return;
        // Exceptions from handlers are swallowed, so that a subscriber cannot break the pump or a
        // receive path.
        try { ActivePathChanged?.Invoke(from, to, why); } catch { }
    }

    #region Receiving
    /// <summary>Decrypts one datagram that arrived on the path the connection was constructed with and acts on it. Packets from
    /// anyone else decrypt to nothing: the session key authenticates, nothing else is checked.</summary>
    public bool Receive(ReadOnlySpan<byte> wire) => Receive(_initial, wire);

    /// <summary>Decrypts one datagram that arrived on <paramref name="path"/>. The newest one carrying more than probing frames
    /// makes its path the active one when <see cref="MuxOptions.FollowPeer"/> is set; when it is not, nothing that arrives here
    /// changes which one is in use.</summary>
    public bool Receive(MuxPath path, ReadOnlySpan<byte> wire)
    {
        if (!path.TryOpen(_crypto, wire, out var pn, out var payload)) return false;
        Opened(path, pn, payload, wire.Length);
        return true;
    }

    /// <summary>As <see cref="Receive(MuxPath, ReadOnlySpan{byte})" />, from the frame object a transport received the packet in,
    /// so the bytes are not first copied out of it (see <see cref="MuxPath.TryOpen(MuxCrypto, AldaRia.Contracts.Grpc.EncryptedFrame, out ulong, out byte[])" />).</summary>
    public bool Receive(MuxPath path, Grpc.EncryptedFrame frame)
    {
        if (!path.TryOpen(_crypto, frame, out var pn, out var payload)) return false;
        Opened(path, pn, payload, frame.CalculateSize());
        return true;
    }

    private void Opened(MuxPath path, ulong pn, byte[] payload, int wireBytes)
    {
        MuxPath? switched = null;
        lock (Gate)
        {
            if (_terminated) return;
            var now = Stopwatch.GetTimestamp();
            var ps = StateOfLocked(path);
            _packetsReceived++; _bytesReceived += wireBytes;
            _lastReceivedAt = ps.LastReceivedAt = now;
            ps.PacketsReceived++; ps.BytesReceived += wireBytes;
            var reader = new MuxFrameReader(payload);
            var eliciting = false;
            var probing = true;
            MuxError? closed = null;
            string? why = null;
            // Parsing stops at the first frame that closes the connection, so nothing after a
            // fatal frame is acted on.
            while (closed is null && reader.TryRead(out var f))
            {
                eliciting |= f.AckEliciting;
                // The packet counts as probing only if every frame in it is padding, a challenge
                // or a response. Such a packet is what another path sends while it is being
                // checked, and it must not move the active path.
                probing &= f.Type is MuxFrameType.Padding or MuxFrameType.PathChallenge or MuxFrameType.PathResponse;
                closed = OnFrameLocked(ref f, ps, now, out why);
            }
            if (closed is null && reader.Error) { closed = MuxError.FrameEncoding; why = "a frame did not parse"; }
            RecordReceivedLocked(pn, eliciting, now);
            if (eliciting) ps.Rate.OnPeerData(wireBytes);
            // This is still recorded even when the packet closes the connection, so the packet
            // number stays acknowledged if anything more is sent.
            if (closed is { } c) CloseLocked(c, why ?? c.ToString(), byPeer: false);
            else if (!probing && (!_anyNonProbing || pn > _largestNonProbing))
            {
                _anyNonProbing = true; _largestNonProbing = pn;
                if (_o.FollowPeer && !ReferenceEquals(ps, _active) && !_closing) switched = SwitchLocked(ps, now);
            }
        }
        _waiter.Poke();
        Raise(switched, path, "the peer moved");
    }

    private MuxError? OnFrameLocked(ref MuxFrame f, PathState path, long now, out string? why)
    {
        why = null;
        MuxStream? s;
        MuxError? error;
        switch (f.Type)
        {
            case MuxFrameType.Ping:
                return null;
            case MuxFrameType.Ack:
                return OnAckLocked(in f, path, now, out why);
            case MuxFrameType.StreamOpen:
                // The peer may only open dynamic ids carrying its own low bit.
                if (f.Id < 64 || (f.Id & 1) != _peerBit)
                {
                    why = $"STREAM_OPEN for stream {f.Id}, which the peer cannot open";
                    return MuxError.Protocol;
                }
                if (f.Kind != 0 || f.Class > 3)
                {
                    why = $"STREAM_OPEN of kind {f.Kind} class {f.Class}";
                    return MuxError.Protocol;
                }
                s = PeerStreamLocked(f.Id, out error);
                if (error is not null) { why = $"stream {f.Id} is beyond MAX_STREAMS"; return error; }
                // A stream can already exist without being announced, because a STREAM frame may
                // have created it first. A repeated STREAM_OPEN is not queued a second time.
                if (s is not null && !s.Announced)
                {
                    s.SetOpenedLocked(MuxStreamKind.Reliable, (MuxClass)f.Class, (int)Math.Min(f.Weight, 1000),
                        f.Group == 0 ? -1 : (long)(f.Group - 1), f.Data.ToArray());
                    s.Announced = true;
                    _accept.Writer.TryWrite(s);
                }
                return null;
            case MuxFrameType.Stream:
                s = StreamForFrameLocked(f.Id, out error, out why);
                if (error is not null) return error;
                error = s?.OnStreamDataLocked(f.Offset, f.Data, f.Fin);
                if (error is not null) why = $"STREAM frame on stream {f.Id}: {error}";
                return error;
            case MuxFrameType.MaxData:
                if (f.Value > _peerMaxData)
                {
                    _peerMaxData = f.Value;
                    foreach (var w in _streams.Values) _scheduler.Wake(w);
                }
                return null;
            case MuxFrameType.MaxStreamData:
                s = StreamForFrameLocked(f.Id, out error, out why);
                if (error is not null) return error;
                s?.OnMaxStreamDataLocked(f.Value);
                return null;
            case MuxFrameType.MaxStreams:
                // The id field carries which side's bit the limit is for. A limit aimed at the
                // peer's own bit is a protocol error.
                if (f.Id != _localBit) { why = "MAX_STREAMS for the peer's own streams"; return MuxError.Protocol; }
                if (f.Value > _peerMaxStreams)
                {
                    _peerMaxStreams = f.Value;
                    Signal(ref _streamsRoom);
                }
                return null;
            case MuxFrameType.ResetStream:
                s = StreamForFrameLocked(f.Id, out error, out why);
                if (error is not null) return error;
                error = s?.OnResetLocked(f.Value, f.FinalSize);
                if (error is not null) why = $"RESET_STREAM on stream {f.Id}: {error}";
                return error;
            case MuxFrameType.StopSending:
                s = StreamForFrameLocked(f.Id, out error, out why);
                if (error is not null) return error;
                s?.OnStopSendingLocked(f.Value);
                return null;
            case MuxFrameType.Datagram:
                s = StreamForFrameLocked(f.Id, out error, out why);
                if (error is not null) return error;
                error = s?.OnDatagramLocked(f.Value, f.Data);
                if (error is not null) why = $"DATAGRAM on {s!.Kind} stream {f.Id}";
                return error;
            case MuxFrameType.PathChallenge:
                // At most 8 answers are queued per path. Challenges beyond that are dropped, so
                // that a flood of challenges cannot grow the queue.
                if (path.Responses.Count < 8) path.Responses.Enqueue(f.Data.ToArray());
                return null;
            case MuxFrameType.PathResponse:
                for (var i = 0; i < path.Challenges.Count; i++)
                {
                    if (!f.Data.SequenceEqual(path.Challenges[i].Data)) continue;
                    path.LastAnsweredAt = now;
                    path.ProbeRttMs = (now - path.Challenges[i].At) * 1000.0 / Frequency;
                    // Earlier outstanding challenges are dropped along with the one matched. An
                    // answer to a newer challenge means the older ones will not be needed.
                    path.Challenges.RemoveRange(0, i + 1);
                    break;
                }
                return null;
            case MuxFrameType.Close:
                // The close code is set here as well, but CloseLocked ignores the code and reason
                // if the connection is already closing.
                _closeCode = (MuxError)f.Value;
                CloseLocked((MuxError)f.Value, System.Text.Encoding.UTF8.GetString(f.Data), byPeer: true);
                return null;
            case MuxFrameType.Blocked:
                return null;
            default:
                why = $"frame type {f.Type}";
                return MuxError.FrameEncoding;
        }
    }

    /// <summary>The stream a frame is for; null when it is one of ours that is already gone, whose late frames are dropped.</summary>
    private MuxStream? StreamForFrameLocked(ulong id, out MuxError? error, out string? why)
    {
        error = null;
        why = null;
        if (_streams.TryGetValue(id, out var s)) return s;
        if (id < 64) { error = MuxError.Protocol; why = $"no static stream {id}"; return null; }
        if ((id & 1) == _localBit)
        {
            // One of this end's own ids below the next local index was opened and has since been
            // removed, so a late frame for it is dropped rather than treated as an error.
            if ((id - 64) >> 1 < _nextLocalIndex) return null;
            error = MuxError.Protocol; why = $"stream {id} was never opened";
            return null;
        }
        s = PeerStreamLocked(id, out error);
        if (error is not null) why = $"stream {id} is beyond MAX_STREAMS";
        return s;
    }

    /// <summary>A stream the peer opens; it and every one of the peer's below it come into being the first time any of them is
    /// mentioned, as long as the limit granted to the peer allows.</summary>
    private MuxStream? PeerStreamLocked(ulong id, out MuxError? error)
    {
        error = null;
        // This inverts the id formula: for example 68 gives (68 - 64) >> 1 = 2. The low bit has
        // already been checked by the callers, so it is shifted away here.
        var index = (id - 64) >> 1;
        // An index below _peerOpened was created before. If its id is gone from the dictionary,
        // the stream has finished, and null makes the caller drop the frame.
        if (index < _peerOpened) return _streams.TryGetValue(id, out var known) ? known : null;
        if (index >= _grantedToPeer) { error = MuxError.StreamLimit; return null; }
        // Every index of the peer's between the last one created and this one is created as well,
        // so the peer may mention its streams out of order. They start as Bulk with weight 1 until
        // their STREAM_OPEN says otherwise.
        for (var i = _peerOpened; i <= index; i++)
        {
            var sid = 64 + (i << 1) + _peerBit;
            _streams[sid] = new MuxStream(this, sid, MuxStreamKind.Reliable, MuxClass.Bulk, -1, 1,
                _o.DynamicWindow, _o.DynamicMaxWindow, (ulong)_o.DynamicWindow, null, isLocal: false, isStatic: false, $"stream {sid}");
        }
        // This only moves forward. An index below _peerOpened returns at the check above and never
        // reaches this line.
        _peerOpened = index + 1;
        return _streams[id];
    }

    private void RecordReceivedLocked(ulong pn, bool eliciting, long now)
    {
        // Anything but the next packet in order is a gap, which the peer hears of at once.
        var gap = _anyReceived && pn != _largestReceived + 1;
        _received.Add(pn, pn + 1);
        while (_received.Count > 32) _received.RemoveFirst();
        if (!_anyReceived || pn > _largestReceived)
        {
            _anyReceived = true;
            _largestReceived = pn;
            _largestReceivedAt = now;
        }
        if (!eliciting) return;
        _elicitingSinceAck++;
        // The deadline is set by the first eliciting packet after an ACK, not by the latest one.
        // Later packets therefore cannot push the ACK further out than MaxAckDelay.
        if (_ackDeadline == 0) _ackDeadline = now + _maxAckDelayTicks;
        if (gap) _ackNow = true;
    }
    #endregion

    /// <summary>Orders the close and returns: the pump sends it out on every path even if none of them has been answering.</summary>
    public void Close(MuxError code = MuxError.None, string reason = "")
    {
        lock (Gate) CloseLocked(code, reason, byPeer: false);
    }

    /// <summary>Waits, up to <paramref name="timeout"/>, until everything the application has written has been acknowledged, or
    /// the connection is gone.</summary>
    public async Task FlushAsync(TimeSpan timeout)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < timeout)
        {
            lock (Gate)
                if (IsClosedLocked || (_queued == 0 && _inFlight == 0 && !_streams.Values.Any(s => s.SendableLocked))) break;
            _waiter.Poke();
            await Task.Delay(10).ConfigureAwait(false);
        }
    }

    /// <summary>A snapshot of the counters the diagnostics report: what the active path is doing and what has been lost altogether.</summary>
    public MuxConnectionStats Stats
    {
        get
        {
            lock (Gate)
            {
                var r = _active.Rate;
                return new MuxConnectionStats(_packetsSent, _packetsReceived, _packetsLost, _bytesSent, _bytesReceived, _ptos,
                    r.Rate, r.Window, _inFlight, r.SmoothedRttMs, r.BaseRttMs, r.QueueMs, _streams.Count);
            }
        }
    }

    /// <summary>The counters, and every path, with the active one marked.</summary>
    public string Describe()
    {
        lock (Gate)
        {
            var paths = string.Join(", ", _paths.Select(p => $"{p.Path.Name}{(ReferenceEquals(p, _active) ? "*" : "")}" +
                $"{(p.Abandoned ? " abandoned" : "")} {p.PacketsSent}/{p.PacketsReceived} pkts, {p.PacketsLost} lost" +
                $"{(p.InFlight > 0 ? $", {p.InFlight / 1024} KB in flight" : "")}"));
            return $"{_active.Rate}; sent {_packetsSent} packets ({_bytesSent / 1024} KB), {_packetsLost} lost, {_spuriousLosses} not really, " +
                $"{_ptos} probe timeouts (the peer holds ACKs up to {PeerAckDelayMs:0} ms); received {_packetsReceived}; " +
                $"in flight {_inFlight / 1024} KB, queued {_queued / 1024} KB, {_streams.Count} streams; paths: {paths} ({_switches} switches); " +
                $"replays {_crypto.Replays}, forgeries {_crypto.Forgeries}";
        }
    }

    /// <summary>Every stream, as it describes itself.</summary>
    public IReadOnlyList<string> DescribeStreams() { lock (Gate) return _streams.Values.Select(s => s.DescribeLocked()).ToList(); }

    /// <summary>Closes, lets the pump send the close, and releases what it holds.</summary>
    public void Dispose()
    {
        Close(MuxError.Disposed, "disposed");
        _waiter.Poke();
        // The join is skipped when Dispose runs on the pump thread, which would otherwise wait on
        // itself. The 2 s limit bounds the wait for the close to go out.
        if (!ReferenceEquals(Thread.CurrentThread, _pump)) _pump.Join(TimeSpan.FromSeconds(2));
        lock (Gate) TerminateLocked();
        _waiter.Dispose();
        if (_ownsCrypto) _crypto.Dispose();
    }

    #region Helpers
    internal bool IsClosedLocked => _closing || _terminated;
    internal Exception? CloseException => _closeCode != MuxError.None ? new MuxException(_closeCode, _closeReason) : null;
    internal int MaxDatagramBytes => UdpMuxPath.MaxPayloadBytes - DatagramReserve;
    /// <summary>
    /// Math.Min keeps the unsigned subtraction from wrapping when more has been sent than the
    /// current limit allows.
    /// </summary>
    internal long SendCreditLeftLocked => (long)(_peerMaxData - Math.Min(_peerMaxData, _sentData));
    internal void ConsumeSendCreditLocked(int bytes) => _sentData += (ulong)bytes;
    /// <summary>
    /// This is twice the smoothed RTT, never less than 10 ms each way, so at least 20 ms, converted
    /// to Stopwatch ticks.
    /// </summary>
    internal long TwoRoundTripsTicksLocked => (long)(2 * Math.Max(_active.Rate.SmoothedRttMs, 10) / 1000.0 * Frequency);
    /// <summary>A stream's state changed (room, credit or something to send) and the pump has to know before its next collection, or
    /// a writer waiting on the room waits while the pump sleeps.</summary>
    internal void WakeLocked(MuxStream s) { _scheduler.Wake(s); _waiter.Poke(); }
    internal void ControlLocked(MuxStream s) { _control.Add(s); _waiter.Poke(); }
    /// <summary>Whether another write may add this much to what the connection is holding; a write into an empty connection is
    /// always allowed, because there must be a way to send something larger than the whole allowance.</summary>
    internal bool MayQueueLocked(int bytes) => _queued == 0 || _queued + bytes <= _o.SendQueueLimit;
    /// <summary>Completes when the connection may hold more.</summary>
    internal Task QueueRoomLocked() => (_queueRoom ??= NewSignal()).Task;
    internal void QueuedLocked(long delta)
    {
        _queued += delta;
        // Waiters are released once the total drops below the limit, not only when it reaches
        // zero.
        if (delta < 0 && _queued < _o.SendQueueLimit) Signal(ref _queueRoom);
    }
    internal bool OnReceivedDataLocked(ulong bytes)
    {
        _receivedData += bytes;
        return _receivedData <= _maxData;
    }
    internal void OnConsumedLocked(ulong bytes, long now)
    {
        _consumedData += bytes;
        // The window is refreshed once less than half of it is left unconsumed. For example, with
        // a 1 MB window and 600 KB consumed, the limit goes from 1 MB to 1.6 MB.
        if (_maxData - Math.Min(_maxData, _consumedData) < (ulong)_o.ConnectionWindow / 2)
        {
            _maxData = _consumedData + (ulong)_o.ConnectionWindow;
            _sendMaxData = true;
            _waiter.Poke();
        }
    }
    internal void CheckFinishedLocked(MuxStream s)
    {
        // The id is removed only once: if Remove returns false, the stream was already accounted
        // for, so _peerClosed cannot be incremented twice.
        if (!s.FinishedLocked || !_streams.Remove(s.Id)) return;
        s.RemovedLocked();
        _scheduler.Remove(s);
        _control.Remove(s);
        // Only streams the peer opened count against its limit: closing one lets it open another.
        if (!s.IsLocal)
        {
            _peerClosed++;
            // The peer may always have MaxStreams streams open at once beyond the ones it has
            // closed. For example, with a limit of 100 and 5 closed, the new grant is 105.
            _grantedToPeer = _peerClosed + (ulong)_o.MaxStreams;
            _sendMaxStreams = true;
            _waiter.Poke();
        }
    }

    /// <summary>Every acknowledgement range, lowest first: each packet is looked up once, and a packet already done is
    /// not counted again, so a range repeated across two ACKs counts once. The records are found by number because the sent list
    /// is sorted by it.</summary>
    private MuxError? OnAckLocked(in MuxFrame f, PathState via, long now, out string? why)
    {
        why = null;
        if (!_anySent || f.Largest > _largestSent) { why = $"ACK of packet {f.Largest}, never sent"; return MuxError.Protocol; }
        // This is room for 257 decoded ranges. DecodeAckRanges is given the span, so it cannot
        // write more ranges than the span holds.
        Span<(ulong Low, ulong High)> ranges = stackalloc (ulong, ulong)[MuxFrameReader.MaxAckRanges + 1];
        var count = MuxFrameReader.DecodeAckRanges(in f, ranges);
        // Indexed by path: handling an ACK walks the sent list once, and ordering the samples here keeps the rate controllers
        // out of the per-packet loop.
        Span<int> ackedCount = stackalloc int[_paths.Count];
        Span<long> ackedBytes = stackalloc long[_paths.Count];
        Span<long> ackedSentAt = stackalloc long[_paths.Count];
        Span<ulong> ackedPn = stackalloc ulong[_paths.Count];
        var nowAcked = false;
        for (var i = 0; i < count; i++)
        {
            var (low, high) = ranges[i];
            for (var idx = FirstSentAtOrAbove(low); idx < _sent.Count && _sent[idx].Pn < high; idx++)
            {
                var p = _sent[idx];
                // This is checked before Done, because a lost packet also has Done set. Without
                // this order, a late ACK could never undo a spurious loss.
                if (p.Lost)
                {
                    // An ACK arrived for a packet already declared lost: the loss was spurious. Its frames count as delivered
                    // from here, and the declaration is counted so that persistent spurious losses show up in the stats.
                    p.Lost = false;
                    _spuriousLosses++;
                    // Packets from before the path's current Era belong to an earlier use of the
                    // path and must not widen its reorder thresholds now.
                    if (!p.Path.Abandoned && p.SentAt >= p.Path.Era)
                    {
                        // The threshold grows to the distance by which this packet was overtaken,
                        // plus one, and is capped at 20. For example, LargestAcked 110 and Pn 100
                        // give 11. The Math.Min keeps the subtraction from wrapping when Pn is
                        // above LargestAcked.
                        p.Path.ReorderPackets = Math.Min(20, Math.Max(p.Path.ReorderPackets, p.Path.LargestAcked - Math.Min(p.Path.LargestAcked, p.Pn) + 1));
                        // Each spurious loss makes the time threshold a quarter larger, up to 2
                        // round trips: 1.125 becomes about 1.41, then about 1.76, then 2.0.
                        p.Path.ReorderTime = Math.Min(2.0, p.Path.ReorderTime * 1.25);
                        // The controller undoes the reduction, if the loss and everything after it are proven not to have been congestion.
                        p.Path.Rate.OnSpuriousLoss();
                    }
                    if (p.Frames is { } fs) foreach (var f2 in fs) OnFrameAckedLocked(in f2);
                    continue;
                }
                if (p.Done) continue;
                p.Done = true; nowAcked = true;
                var at = _paths.IndexOf(p.Path);
                p.Path.InFlight -= p.Bytes; _inFlight -= p.Bytes;
                ackedCount[at]++; ackedBytes[at] += p.Bytes;
                // This keeps the send time of the newest packet acknowledged on each path, which
                // is the only packet a round-trip sample may be taken from.
                if (ackedCount[at] == 1 || p.Pn > ackedPn[at]) { ackedPn[at] = p.Pn; ackedSentAt[at] = p.SentAt; }
                if (p.Frames is { } fs3) foreach (var f2 in fs3) OnFrameAckedLocked(in f2);
            }
        }
        // An ACK that only repeats packets already done, or only revives lost ones, yields no
        // round-trip sample and does not reset the probe-timeout back-off.
        if (!nowAcked) return null;
        _ptoCount = 0;
        // The reported delay is in microseconds and is capped at one second before it goes into
        // the mean, so a single large report cannot inflate the PTO for long.
        NoteAckDelayLocked(Math.Min(f.AckDelayMicros / 1000.0, 1000.0));
        // Each path hears of the packets it sent; only the path the ACK came by takes a round-trip sample, and only from a
        // packet newer than any it had acknowledged before.
        for (var i = 0; i < _paths.Count; i++)
        {
            if (ackedCount[i] == 0) continue;
            var path = _paths[i];
            path.LastAckedAt = now;
            // The sample is taken only when this ACK moves the path's largest acknowledged packet
            // forward. An older packet acknowledged late would otherwise give too large a round
            // trip.
            var freshRtt = ReferenceEquals(path, via) && !(path.AnyAcked && ackedPn[i] <= path.LargestAcked) ? (now - ackedSentAt[i]) * 1000.0 / Frequency : (double?)null;
            if (!path.AnyAcked || ackedPn[i] > path.LargestAcked) { path.LargestAcked = ackedPn[i]; path.AnyAcked = true; }
            // The ACK delay only applies to the packet the peer reported it for, the largest one,
            // and is capped at 25 ms for the rate controller.
            var ackDelay = ackedPn[i] == f.Largest ? Math.Min(f.AckDelayMicros / 1000.0, 25.0) : 0.0;
            if (ackedPn[i] == f.Largest)
                path.Rate.OnOneWayDelay(f.ReceivedAtMicros / 1000.0 - (ackedSentAt[i] - _epoch) * 1000.0 / Frequency, now);
            path.Rate.OnAcked(ackedBytes[i], ackedCount[i], freshRtt, ackDelay, now);
        }
        // Loss detection runs after LargestAcked is updated on every path, so packets overtaken by
        // this ACK are judged against the new thresholds.
        DetectLossesLocked(now);
        CompactSentLocked(now);
        return null;
    }

    /// <summary>What happens to a frame once the packet carrying it is confirmed received: data left the buffer (or the stream ended),
    /// a reset stream can be removed.</summary>
    private void OnFrameAckedLocked(in SentFrame f)
    {
        if (f.Stream is not { } s) return;
        switch (f.Kind)
        {
            case SentKind.Data or SentKind.Latest or SentKind.Reset:
                s.OnFrameAckedLocked(in f);
                break;
        }
    }

    /// <summary>The packet carrying a frame was declared lost: a limit that is still current is sent again, a datagram is gone, and
    /// everything else goes back to its stream, which offers it again.</summary>
    private void OnFrameLostLocked(in SentFrame f)
    {
        switch (f.Kind)
        {
            case SentKind.MaxData:
                // The frame's Offset holds the limit it carried. Only a limit that is still the
                // current _maxData is resent; a stale one has already been replaced by a newer
                // one.
                if (f.Offset == _maxData) _sendMaxData = true;   // a stale one is why the newer one is sent
                break;
            case SentKind.MaxStreams:
                if (f.Offset == _grantedToPeer) _sendMaxStreams = true;
                break;
            case SentKind.Datagram: break;
            default:
                if (f.Stream is { } s) s.OnFrameLostLocked(f);
                break;
        }
    }

    /// <summary>Declares lost every outstanding packet on a path where a packet at least the reorder threshold newer has been
    /// acknowledged, or that has been outstanding for longer than the reorder time of the round trip while a newer one on the same
    /// path was acknowledged. The loss timer is set for the rest.</summary>
    private void DetectLossesLocked(long now)
    {
        _lossTime = 0;
        for (var i = _sentHead; i < _sent.Count; i++)
        {
            var p = _sent[i];
            if (p.Done) continue;
            var path = p.Path;
            // A packet is judged only against acknowledgements on its own path. Different paths
            // have unrelated delays, so acknowledgements on one say nothing about loss on another.
            if (!path.AnyAcked || p.Pn > path.LargestAcked) continue;
            // Measured against the larger of the smoothed round trip and the most recent sample: when the path gets faster, the
            // stale smoothed value would declare acknowledged packets lost.
            var reorderTicks = (long)(Math.Max((path.Rate.HasRtt ? Math.Max(path.Rate.SmoothedRttMs, path.Rate.LatestRttMs) : 100) * path.ReorderTime, 2) / 1000.0 * Frequency);
            if (path.LargestAcked >= p.Pn + path.ReorderPackets || now - p.SentAt >= reorderTicks) LoseLocked(p, now);
            else if (_lossTime == 0 || p.SentAt + reorderTicks < _lossTime) _lossTime = p.SentAt + reorderTicks;
        }
    }

    private void LoseLocked(SentPacket p, long now)
    {
        p.Done = true; p.Lost = true;
        p.Path.InFlight -= p.Bytes;
        _inFlight -= p.Bytes;
        _packetsLost++; p.Path.PacketsLost++;
        p.Path.Rate.OnLost(p.Bytes, now);
        if (p.Frames is { } fs) foreach (var f2 in fs) OnFrameLostLocked(in f2);
    }

    /// <summary>The first sent packet numbered at least <paramref name="pn"/>: the sent list is sorted by number.</summary>
    private int FirstSentAtOrAbove(ulong pn)
    {
        var low = _sentHead; var high = _sent.Count;
        // The search starts at _sentHead, because entries before it are nulled out.
        while (low < high) { var mid = (low + high) >> 1; if (_sent[mid].Pn < pn) low = mid + 1; else high = mid; }
        return low;
    }

    /// <summary>Drops the record of what has been acknowledged (and declared lost), up front, so a search walks only what is still
    /// being judged; lost packets are kept a while, in case the acknowledgement for one is simply late. A consumed prefix is
    /// released: the live part is moved to the front once too much of the list is empty.</summary>
    private void CompactSentLocked(long now)
    {
        // Four round trips, and never less than 200 ms.
        var keptForTicks = (long)(Math.Max(4 * _active.Rate.SmoothedRttMs, 200) / 1000.0 * Frequency);
        while (_sentHead < _sent.Count && _sent[_sentHead] is { Done: true } q && (!q.Lost || now - q.SentAt > keptForTicks)) _sent[_sentHead++] = null!;
        // The list is shifted only once more than 256 entries are dead and they make up more than
        // half of it. This keeps the cost of RemoveRange amortised.
        if (_sentHead > 256 && _sentHead * 2 > _sent.Count) { _sent.RemoveRange(0, _sentHead); _sentHead = 0; }
    }
    #endregion

    #region The pump
    private void PumpLoop()
    {
        var outbox = new List<OutPacket>();
        while (true)
        {
            MuxPath? wasActive = null, nowActive = null;
            long wait;
            bool closeNow;
            lock (Gate)
            {
                if (_terminated) break;
                var now = Stopwatch.GetTimestamp();
                if (!_closing) (wasActive, nowActive) = RunTimersLocked(now);
                wait = CollectLocked(now, outbox);
                closeNow = _closing && _closeSent;
            }
            if (nowActive is not null) Raise(wasActive, nowActive, "nothing came by the path");
            foreach (var o in outbox)
            {
                try { o.Path.Path.Send(_crypto, o.Pn, o.Buffer.AsSpan(0, o.Length)); }
                catch (Exception) { /* a failed send is a lost packet */ }
            }
            outbox.Clear();
            if (closeNow) { lock (Gate) TerminateLocked(); return; }
            _waiter.Wait(wait);
        }
    }

    private (MuxPath? wasActive, MuxPath? nowActive) RunTimersLocked(long now)
    {
        // Idle is measured from the last packet that arrived on any path.
        if ((now - _lastReceivedAt) / Frequency > _o.IdleTimeout.TotalSeconds)
        {
            CloseLocked(MuxError.IdleTimeout, $"nothing from the peer for {_o.IdleTimeout.TotalSeconds:0} s", byPeer: false);
            return (null, null);
        }
        // This re-runs the time threshold for packets that were not yet overtaken when the last
        // ACK came.
        if (_lossTime != 0 && now >= _lossTime) DetectLossesLocked(now);
        foreach (var p in _paths)
            if (!ReferenceEquals(p, _active) && p.DrainUntil != 0 && now >= p.DrainUntil)
            {
                p.DrainUntil = 0;
                // The round trip passed over the old path with nothing to say about it, and it has not been used since: it is gone.
                if (p.InFlight > 0) AbandonLocked(p);
            }
        if (_inFlight > 0 && now >= PtoDeadlineLocked)
        {
            _ptoCount++; _ptos++;
            // Two probe packets may then go past the congestion window in CollectLocked.
            _probes = 2;
            _lastElicitingSentAt = now;
            // The oldest outstanding packet with frames in it offers them again.
            for (var i = _sentHead; i < _sent.Count; i++)
            {
                var p = _sent[i];
                // Only the oldest packet that still has frames is treated as lost. The packet
                // itself stays in flight, so the rate controller is not told of a loss.
                if (!p.Done && p.Frames is { Count: > 0 } fs) { foreach (var f in fs) OnFrameLostLocked(in f); break; }
            }
            _pingPending = true;
            // This fires only on exactly the third timeout in a row, so persistent congestion is
            // reported once per run of timeouts.
            if (_ptoCount == 3) _active.Rate.OnPersistentCongestion();
        }
        // The keep-alive ping goes only when nothing is in flight. Outstanding data already gets a
        // reply, or else triggers a probe timeout.
        if (_inFlight == 0 && (now - _lastElicitingSentAt) / Frequency >= _o.KeepAlive.TotalSeconds) _pingPending = true;
        // Nothing has come by the active path for the takeover time, and something has come more recently by another: the peer
        // has moved there, and the connection follows.
        if (_o.FollowPeer && now - _active.LastReceivedAt > (long)(_o.FollowerFailover.TotalSeconds * Frequency))
        {
            PathState? peer = null;
            foreach (var p in _paths)
                if (!ReferenceEquals(p, _active) && p.LastReceivedAt > _active.LastReceivedAt
                    && now - p.LastReceivedAt <= (long)(_o.FollowerFailover.TotalSeconds * Frequency) && !p.Path.IsBroken
                    && (peer is null || p.LastReceivedAt > peer.LastReceivedAt)) peer = p;
            // The old active path is abandoned at once rather than drained, since the peer has
            // evidently left it. Its frames are queued again for the new path.
            if (peer is not null) { var was = _active; var moved = SwitchLocked(peer, now); AbandonLocked(was); return (moved, peer.Path); }
        }

        return default;
    }

    /// <summary>When the probe timeout fires: the active path's probe timeout, with the peer's ACK delay and the timer granularity,
    /// doubled per consecutive timeout up to six times but not beyond <see cref="MaxProbeGapMs"/> unless one timeout is already
    /// longer.</summary>
    private long PtoDeadlineLocked
    {
        get
        {
            var pto = _active.Rate.PtoMs(PeerAckDelayMs + _waiter.GranularityMs);
            // The back-off doubles up to 64 times the base PTO, but never beyond 500 ms unless the
            // base PTO is already longer. For example, a base of 120 ms gives 120, 240, 480 and
            // then stays at 500.
            var backed = Math.Min(pto * (1L << Math.Min(_ptoCount, 6)), Math.Max(pto, MaxProbeGapMs));
            return _lastElicitingSentAt + (long)(backed / 1000.0 * Frequency);
        }
    }

    /// <summary>The largest gap the back-off may grow the probe timeout to.</summary>
    internal const double MaxProbeGapMs = 500;

    /// <summary>The peer's delay in holding ACKs: the smoothed mean of what it reports plus four of its deviation, kept between the
    /// configured maximum ACK delay and 100 ms.</summary>
    private double PeerAckDelayMs => Math.Clamp(_ackDelayMeanMs < 0 ? 0 : _ackDelayMeanMs + 4 * _ackDelayDevMs, _o.MaxAckDelay.TotalMilliseconds, 100);
    private double _ackDelayMeanMs = -1, _ackDelayDevMs;
    private void NoteAckDelayLocked(double ms)
    {
        // The first sample sets the mean, with half of it as the deviation. After that the mean
        // moves by 1/8 and the deviation by 1/4, as in the usual RTT smoothing.
        if (_ackDelayMeanMs < 0) { _ackDelayMeanMs = ms; _ackDelayDevMs = ms / 2; return; }
        _ackDelayDevMs = 3.0 / 4 * _ackDelayDevMs + 1.0 / 4 * Math.Abs(ms - _ackDelayMeanMs);
        _ackDelayMeanMs = 7.0 / 8 * _ackDelayMeanMs + 1.0 / 8 * ms;
    }

    /// <summary>Whether an acknowledgement is due now: the second ACK-eliciting packet since the last one, a gap in what was
    /// received (so a loss is reported immediately), or the delay has elapsed.</summary>
    private bool AckDueLocked(long now) => _ackNow || _elicitingSinceAck >= 2 || (_elicitingSinceAck > 0 && now >= _ackDeadline);

    private long CollectLocked(long now, List<OutPacket> outbox)
    {
        if (_closing)
        {
            if (!_closeSent)
            {
                foreach (var p in _paths)
                    if (!p.Path.IsBroken)
                    {
                        // The close is sent on every path that is not broken, and none of these
                        // packets is tracked. It is sent only once, and CloseLocked ensures
                        // nothing else follows it.
                        var buf = new byte[Math.Min(p.Path.MaxPayload, 1024)];
                        var w = new MuxFrameWriter(buf);
                        w.Close((ulong)_closeCode, System.Text.Encoding.UTF8.GetBytes(_closeReason));
                        outbox.Add(new OutPacket(p, NextPnLocked(), buf, w.Length));
                    }
                _closeSent = true;
            }
            return 0;   // the pump re-runs when told, not on a timer, once the close has gone out
        }
        // Answers and probes first, on each path (they are its business, not the active one's).
        foreach (var p in _paths)
        {
            if (p.Responses.Count > 0)
            {
                // The buffer is sized to hold several 8-byte answers. Any that do not fit stay
                // queued for the next round.
                var buf = new byte[MaxAckRanges * 8 + 8];
                var w = new MuxFrameWriter(buf);
                while (p.Responses.Count > 0 && w.PathResponse(p.Responses.Peek())) p.Responses.Dequeue();
                outbox.Add(Untracked(p, buf, w.Length));
            }
            if (p.ChallengeDue)
            {
                p.ChallengeDue = false;
                var data = System.Security.Cryptography.RandomNumberGenerator.GetBytes(8);
                // At most MaxChallenges are kept, and the oldest is dropped first.
                if (p.Challenges.Count >= MaxChallenges) p.Challenges.RemoveAt(0);
                p.Challenges.Add((data, now));
                var buf = new byte[16];
                var w = new MuxFrameWriter(buf);
                w.PathChallenge(data);
                outbox.Add(Untracked(p, buf, w.Length));
            }
        }
        var ps = _active;
        // The rate controller counts whole packets on the wire, including the path's overhead.
        var maxPacket = ps.Path.MaxPayload + ps.Path.Overhead;   // a full packet on the wire
        // At most 64 packets go out per round, so the lock is released and the pump gets back to
        // timers and received packets regularly.
        while (outbox.Count < PacketsPerRound)
        {
            // The rate cap holds bulk streams back; the controller learns when it kept them waiting.
            _scheduler.BulkHeld = !ps.Rate.BulkMaySend(now);
            if (_scheduler.BulkHeld && _scheduler.BulkWaiting) ps.Rate.BulkLimited();
            var hasData = _scheduler.Next(now) is not null;
            var hasControl = _sendMaxData || _sendMaxStreams || _control.Count > 0 || _pingPending;
            var sendAck = AckDueLocked(now);
            // Probes after a timeout go out whatever the congestion window says.
            var probes = _probes > 0;
            var wantsData = hasData && (probes || ps.Rate.CanSend(ps.InFlight, maxPacket, now));
            if (hasData && !wantsData) ps.Rate.Limited();   // the controller can count what the window kept it from offering
            // No data allowed, nothing to say and no acknowledgement due: the round is over.
            if (!wantsData && !hasControl && !sendAck) break;
            var pkt = BuildPacketLocked(ps, now, sendData: wantsData);
            if (pkt is null) break;
            outbox.Add(pkt.Value.Packet);
            // Only an eliciting packet counts as a probe. A packet that is only an ACK does not
            // use one up.
            if (probes && pkt.Value.Eliciting) _probes--;
            // When data was allowed but none fitted, the loop would go round again without
            // progress, so the round ends here.
            if (wantsData && !pkt.Value.Sent) break;
        }
        // How long until the pump should look again: the earliest of every timer that is running.
        long wait = (long)Frequency;                      // a backstop, never the whole story
        // The +1 makes the pump wake just after the idle limit. Waking exactly on it would fail
        // the strict > test and spin.
        wait = Math.Min(wait, _lastReceivedAt + (long)(_o.IdleTimeout.TotalSeconds * Frequency) - now + 1);
        if (_inFlight == 0) wait = Math.Min(wait, _lastElicitingSentAt + (long)(_o.KeepAlive.TotalSeconds * Frequency) - now + 1);
        // Data the congestion window has room for, held back by the pacer only.
        if (_scheduler.Next(now) is not null && ps.InFlight + maxPacket <= ps.Rate.Window) wait = Math.Min(wait, ps.Rate.TicksUntil(maxPacket, now));
        // A bulk stream held back by the rate cap has nothing else to wait on: the cap clock is its own
        if (_scheduler.BulkHeld && _scheduler.BulkWaiting) wait = Math.Min(wait, ps.Rate.BulkTicksUntil(now));
        // The deadline for the acknowledgement owed to the peer.
        if (_elicitingSinceAck > 0) wait = Math.Min(wait, _ackDeadline - now);
        if (_lossTime != 0) wait = Math.Min(wait, _lossTime - now);
        if (_inFlight > 0) wait = Math.Min(wait, PtoDeadlineLocked - now);
        foreach (var p in _paths) if (p.DrainUntil != 0) wait = Math.Min(wait, p.DrainUntil - now);
        // While following the peer, the pump looks at least every 100 ms, so the takeover check
        // runs without any other timer.
        if (_o.FollowPeer) wait = Math.Min(wait, (long)(Frequency / 10));
        return Math.Max(0, wait);
    }

    /// <summary>A packet that carries nothing but frames nothing acknowledges: nothing here is recorded about it, so nothing times
    /// out and nothing resends it.</summary>
    private OutPacket Untracked(PathState ps, byte[] buffer, int length)
    {
        ps.PacketsSent++; ps.BytesSent += length + ps.Path.Overhead;
        _packetsSent++; _bytesSent += length + ps.Path.Overhead;
        return new OutPacket(ps, NextPnLocked(), buffer, length);
    }

    private (OutPacket Packet, bool Eliciting, bool Sent)? BuildPacketLocked(PathState path, long now, bool sendData)
    {
        var buf = new byte[path.Path.MaxPayload];
        var w = new MuxFrameWriter(buf);
        var sent = new List<SentFrame>();
        var eliciting = false;
        var sentData = false;
        // Acknowledgement and control frames first; once a stream's control frames do not fit, the rest wait for the next packet.
        if (_elicitingSinceAck > 0 || _ackNow)
        {
            // The delay is in microseconds since the largest packet arrived. The second value is
            // that packet's arrival as microseconds since this end's _epoch, which the peer uses
            // for one-way delay.
            var delaySinceLargest = (ulong)Math.Max(0, (now - _largestReceivedAt) * 1000000 / Frequency);
            var receivedAtMicros = (ulong)Math.Max(0, (_largestReceivedAt - _epoch) * 1000000 / Frequency);
            // The ACK state is cleared only if the frame fitted, so an ACK that did not fit stays
            // due.
            if (w.Ack(_received.AsSpan(), delaySinceLargest, MaxAckRanges, receivedAtMicros)) { _elicitingSinceAck = 0; _ackNow = false; _ackDeadline = 0; }
        }
        if (_sendMaxData && w.MaxData(_maxData)) { _sendMaxData = false; sent.Add(new SentFrame(SentKind.MaxData, null, _maxData, 0, false)); }
        if (_sendMaxStreams && w.MaxStreams(_peerBit, _grantedToPeer)) { _sendMaxStreams = false; sent.Add(new SentFrame(SentKind.MaxStreams, null, _grantedToPeer, 0, false)); }
        if (_control.Count > 0)
            foreach (var s in _control.ToArray())
            {
                // Streams keep their place in the queue. Once one does not fit, the rest wait,
                // which keeps their order.
                if (!s.WriteControlLocked(ref w, sent)) break;
                _control.Remove(s);
            }
        if (_pingPending && w.Ping()) { _pingPending = false; eliciting = true; }
        // Stream data with what is left, in the scheduler's order; a stream that fits only part of its frame goes back next time.
        if (sendData)
        {
            // Below 24 bytes left, a data frame cannot usefully fit, so the packet is finished.
            while (w.Remaining > 24)
            {
                if (_scheduler.Next(now) is not MuxStream s) break;
                var took = s.WriteFrameLocked(ref w, sent, now);
                if (took == 0) break;
                _scheduler.Charge(s, took);
                if (s.Class == MuxClass.Bulk)     // the rate cap counts the bulk bytes only
                {
                    path.Rate.OnBulkSent(took);
                    // This is rechecked after each bulk frame, so a single packet cannot run far
                    // over the rate cap.
                    _scheduler.BulkHeld = !path.Rate.BulkMaySend(now);
                }
                sentData = true;
            }
            // The scheduler learns whether this packet carried data.
            _scheduler.EndPacket(sentData);
        }
        if (w.Length == 0) return null;   // nothing was left to say
        // A packet carrying tracked frames, or a ping, expects an ACK. One that is only an ACK
        // does not and is not recorded.
        eliciting |= sent.Count > 0;
        var pn = NextPnLocked();
        var length = w.Length + path.Path.Overhead;
        if (eliciting)
        {
            // Kept even when it carries no frame the application depends on: if nothing acknowledges it the round trip
            // finds out, and the pings it carried are what a probe timeout is made of.
            _sent.Add(new SentPacket { Pn = pn, SentAt = now, Bytes = length, Path = path, Frames = sent.Count > 0 ? sent : null });
            path.InFlight += length; _inFlight += length;
            _lastElicitingSentAt = now;
            path.Rate.OnSent(length, now);
        }
        _packetsSent++; _bytesSent += length;
        path.PacketsSent++; path.BytesSent += length;
        return (new OutPacket(path, pn, buf, w.Length), eliciting, sentData);
    }

    /// <summary>
    /// Packet numbers come from the crypto, so every packet on any path has its own number, and
    /// tracked and untracked packets share one sequence.
    /// </summary>
    private ulong NextPnLocked() { var pn = _crypto.NextPacketNumber(); _anySent = true; _largestSent = pn; return pn; }

    private void CloseLocked(MuxError code, string reason, bool byPeer)
    {
        if (_closing || _terminated) return;
        _closing = true; _closeCode = code; _closeReason = reason; ClosedByPeer = byPeer;
        // When the peer closed first, no close is sent back, and the next pump round terminates at
        // once.
        if (byPeer) _closeSent = true;   // there is no answer to send to somebody that has gone
        foreach (var s in _streams.Values) s.ClosedLocked();
        _accept.Writer.TryComplete();
        Signal(ref _streamsRoom);
        Signal(ref _queueRoom);
        _waiter.Poke();
    }

    private void TerminateLocked()
    {
        if (_terminated) return;
        _terminated = true; _closing = true;
        foreach (var s in _streams.Values) s.ClosedLocked();
        _accept.Writer.TryComplete();
        Signal(ref _streamsRoom);
        Signal(ref _queueRoom);
        _closed.TrySetResult();
    }

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The signal is completed and then dropped, so the next waiter creates a fresh one rather than
    /// finding one already completed.
    /// </summary>
    private static void Signal(ref TaskCompletionSource? signal) { signal?.TrySetResult(); signal = null; }
    #endregion

    #region Types
    /// <summary>An acknowledgement range can be large (one per packet after sustained loss), so the list length is capped to keep the frame small.</summary>
    private const int MaxAckRanges = 16;

    private const int DatagramReserve = 200;
    private const int PacketsPerRound = 64;
    private const int MaxChallenges = 8;

    private sealed class PathState
    {
        public readonly MuxPath Path;
        public readonly MuxRateOptions Options;
        public MuxRateController Rate;
        public long InFlight;
        public ulong LargestAcked, ReorderPackets = 3;
        public double ReorderTime = 1.125;
        public bool AnyAcked, Abandoned, Used;
        public long LastReceivedAt, LastAckedAt, LastAnsweredAt, DrainUntil, Era;
        public double ProbeRttMs;
        public bool ChallengeDue;
        public long PacketsSent, PacketsReceived, PacketsLost, BytesSent, BytesReceived;
        public readonly List<(byte[] Data, long At)> Challenges = [];
        public readonly Queue<byte[]> Responses = new();
        public PathState(MuxPath path, MuxRateOptions options)
        {
            Path = path;
            Options = options;
            Rate = NewRate();
        }
        public MuxRateController NewRate() => new(Options) { PacketBytes = Path.MaxPayload + Path.Overhead };
    }
    internal enum SentKind : byte { Data, Open, Latest, Datagram, MaxData, MaxStreamData, MaxStreams, Reset, Stop }
    /// <summary>One frame an ACK-eliciting packet carried, and what has to happen to it when the packet is acknowledged or lost.</summary>
    internal readonly record struct SentFrame(SentKind Kind, MuxStream? Stream, ulong Offset, int Length, bool Fin);
    private sealed class SentPacket
    {
        public ulong Pn;
        public long SentAt;
        public int Bytes;
        public PathState Path = null!;
        public bool Done, Lost;
        /// <summary>Null when the packet carried no frame that needs tracking.</summary>
        public List<SentFrame>? Frames;
    }
    private readonly record struct OutPacket(PathState Path, ulong Pn, byte[] Buffer, int Length);
    #endregion
}
