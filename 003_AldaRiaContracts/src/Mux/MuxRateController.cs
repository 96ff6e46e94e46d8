using System;
using System.Diagnostics;
using System.Linq;

namespace AldaRia.Contracts.Mux;

/// <summary>How fast a mux connection may send: a token bucket at <see cref="Rate"/> for all traffic, a second one at
/// <see cref="BulkRate"/> for bulk, and a flight <see cref="Window"/>. The rates are revised once a round (about one
/// SRTT). In slow start the rate grows 50% a round until the queue passes half the target; after that it grows while
/// the queue stays under the target and backs off toward the delivery rate above it or on heavy loss. Bulk also yields
/// when the queue the other way passes <see cref="BackTargetMs"/>.</summary>
public sealed class MuxRateController
{
    private const double UpGain = 0.2;       // how fast the rate grows when it is being limited
    private const double MaxOverDelivery = 1.15; // never set the rate more than this much over what came back (headroom to grow)
    private const double SlowStartGrowth = 1.5;  // and the growth per round in slow start
    private const double HeavyLoss = 0.1;        // EWMA weight on each round's loss rate
    private const int DeliveryRounds = 4;
    private const int BaseBuckets = 6;

    // How much to send, and how long to line it up over
    private readonly MuxRateOptions _o;
    private readonly double _targetMs; // the queue we ask for - QueueTarget, never changed
    private double _rate;              // bytes/sec
    private double _tokens;
    private long _lastRefill;

    // Estimates. The base is the lowest delay over the last minute, in buckets retired one at a time.
    private bool _hasRtt;
    private double _latestMs, _srttMs, _rttVarMs, _minMs = double.MaxValue;
    private readonly double[] _baseBuckets = new double[BaseBuckets]; // the round trip base
    private int _baseIndex;
    private long _baseBucketStart;
    private readonly double[] _owdBuckets = new double[BaseBuckets]; // the same for the one-way delay
    private int _owdIndex;
    private long _owdBucketStart;
    private double _roundMinOwd = double.MaxValue;
    private int _owdSamplesInRound;
    private readonly double[] _recentOwd = new double[MinSamples];
    private long _recentOwdCount;
    private long _roundStart;
    private long _ackedInRound;
    private long _ackedPacketsInRound;
    private long _lostInRound;
    private double _roundMinMs = double.MaxValue;
    private int _samplesInRound;
    private const int MinSamples = 4;              // need at least this many delay samples in a round to judge its queue
    private readonly double[] _recent = new double[MinSamples]; // the last few delay samples - the slow start test reads their min
    private long _recentCount;                                 // one bad sample should not end slow start on its own
    private bool _limitedInRound;
    private readonly (long Bytes, long Ticks)[] _deliveries = new (long, long)[DeliveryRounds];
    private int _deliveryIndex;
    private double _lossEwma;
    private long _rounds;
    private long _congestionEvents;

    /// <summary>Whether the connection is still in slow start.</summary>
    private bool _slowStart = true;

    /// <summary>Bytes in a full packet; sets the floors of the window and the burst.</summary>
    public int PacketBytes { get; set; } = 1500;

    public MuxRateController(MuxRateOptions? options = null)
    {
        _o = options ?? new MuxRateOptions();
        _targetMs = _o.QueueTarget.TotalMilliseconds;
        _rate = _bulkRate = _o.InitialRate;
        // All clocks start at the same timestamp, so the first round and the first buckets are
        // timed from construction.
        _lastRefill = _roundStart = _baseBucketStart = _owdBucketStart = _bulkRefill = Stopwatch.GetTimestamp();
        Array.Fill(_baseBuckets, double.MaxValue);
        Array.Fill(_owdBuckets, double.MaxValue);
    }

    public long Rate => (long)_rate;
    public long Window
    {
        get
        {
            // Size the flight for the queue we want (base + the target), or SRTT if that is more
            var target = TargetMs;
            double rt = _hasRtt ? Math.Max(_srttMs, BaseRttMs + target) : FillTargetMs;
            // For example, with rate 1,000,000 B/s, rt 60 ms and target 20 ms, the window is
            // 1e6*(60+40+20)/1000 = 120,000 bytes. It is never under 24,000 bytes or four packets.
            return (long)Math.Max(Math.Max(24 * 1000, 4 * PacketBytes), _rate * (rt + 2 * target + 20) / 1000.0);
        }
    }

    /// <summary>Seed the round trip estimate, once, before any sample has come in.</summary>
    public void SeedRtt(double ms)
    {
        // A seed after a real sample, or a nonpositive one, is ignored.
        if (_hasRtt || ms <= 0) return;
        _hasRtt = true;
        _srttMs = _latestMs = ms;
        _rttVarMs = ms / 2;
    }

    public bool HasRtt => _hasRtt;

    /// <summary>The smoothed round trip, or 0 before any sample.</summary>
    public double SmoothedRttMs => _hasRtt ? _srttMs : 0;
    public double RttVarMs => _rttVarMs;
    public double LatestRttMs => _latestMs;
    public double MinRttMs => _hasRtt ? _minMs : 0;

    /// <summary>The propagation delay: the lowest round trip seen over the last minute, or 0 with none.</summary>
    public double BaseRttMs
    {
        get
        {
            double min = double.MaxValue;
            foreach (double bucket in _baseBuckets) min = Math.Min(min, bucket);
            return min != double.MaxValue ? min : 0;
        }
    }

    /// <summary>The lowest one-way delay seen over the last minute, or null with none.</summary>
    private double? BaseOwdMs
    {
        get
        {
            double min = double.MaxValue;
            foreach (double bucket in _owdBuckets) min = Math.Min(min, bucket);
            return min != double.MaxValue ? min : null;
        }
    }

    /// <summary>A one-way delay sample from the peer's send times.</summary>
    public void OnOneWayDelay(double ms, long now)
    {
        // With six 10-second buckets, the base covers 50-60 s. Moving to the next bucket clears
        // the oldest one's minimum.
        if (now - _owdBucketStart >= BaseBucketTicks)
        {
            _owdIndex = (_owdIndex + 1) % BaseBuckets;
            _owdBuckets[_owdIndex] = double.MaxValue;
            _owdBucketStart = now;
        }
        _owdBuckets[_owdIndex] = Math.Min(_owdBuckets[_owdIndex], ms);
        _roundMinOwd = Math.Min(_roundMinOwd, ms);
        _owdSamplesInRound++;
        _recentOwd[_recentOwdCount++ % _recentOwd.Length] = ms;
    }

    /// <summary>Whether the whole recent group of samples sits more than the target over the base: one-way when
    /// there are enough one-way samples, else round trip.</summary>
    private bool RecentlyQueued()
    {
        // The one-way test is used only once the recent ring is full. Otherwise it falls back to
        // round trip samples.
        double? b = _recentOwdCount >= _recentOwd.Length ? BaseOwdMs : null;
        if (b is { } baseOwd)
            return _recentOwd.Min() - baseOwd > TargetMs;
        return _recentCount >= MinSamples && _recent.Min() - BaseRttMs > TargetMs;
    }

    /// <summary>The queue the last judged round put over the base (one-way when available).</summary>
    public double QueueMs { get; private set; }
    /// <summary>Full speed: the controller aims at <see cref="FillTargetMs"/> of queue instead of the configured
    /// target, and bulk yields only above <see cref="FillBackMs"/>.</summary>
    public bool Fill
    {
        get => _fill;
        set
        {
            // Turning Fill on lifts bulk to at least the main rate, so bulk does not start out far
            // below it.
            if (value && !_fill)
                _bulkRate = Math.Max(_bulkRate, _rate);
            _fill = value;
        }
    }

    /// <summary>The queue this controller aims at - FillTargetMs at full speed, else QueueTarget.</summary>
    private double TargetMs => Fill ? FillTargetMs : _targetMs;
    private bool _fill;
    public const double FillTargetMs = 100;
    /// <summary>The default of <see cref="FillBackMs"/>.</summary>
    public const double DefaultFillBackMs = 500;
    /// <summary>At full speed, the queue the other way above which bulk yields while the peer is not sending.</summary>
    public double FillBackMs { get; set; } = DefaultFillBackMs;

    public bool SlowStart => _slowStart;
    public long Rounds => _rounds;
    public long CongestionEvents => _congestionEvents;
    public double LossRate => _lossEwma;

    /// <summary>The probe timeout: SRTT plus four times its variance (at least 1 ms) plus the peer's ack delay,
    /// or 300 ms with nothing measured.</summary>
    public double PtoMs(double maxAckDelayMs)
    {
        if (!_hasRtt) return 300;
        return _srttMs + Math.Max(4 * _rttVarMs, 1.0) + maxAckDelayMs;
    }

    public bool CanSend(long inFlight, int bytes, long now)
    {
        Refill(now);
        // Any positive balance lets a whole packet go, so one send may overdraw the bucket. The
        // debt is paid back out of later refills.
        return _tokens > 0 && inFlight + bytes <= Window;
    }

    public long TicksUntil(int bytes, long now)
    {
        Refill(now);
        // Tokens can go below zero, because CanSend only needs a positive balance. The wait lasts
        // until the balance is back to one byte. For example, -1500 tokens at 1,000,000 B/s gives
        // 1501/1e6 s, about 1.5 ms, plus one tick.
        return _tokens > 0 ? 0 : (long)((1 - _tokens) / _rate * Frequency) + 1;
    }

    public void Limited() => _limitedInRound = true;

    public void OnSent(int bytes, long now)
    {
        Refill(now);
        _tokens -= bytes;
    }

    public void OnPeerData(int bytes) => _peerDataInRound += bytes;

    public void OnAcked(long bytes, int packets, double? rttMs, double ackDelayMs, long now)
    {
        _ackedInRound += bytes;
        _ackedPacketsInRound += packets;
        if (rttMs is { } rtt && rtt > 0)
        {
            _latestMs = rtt;
            _minMs = Math.Min(_minMs, rtt);
            // Deduct the ack delay the peer reported, not past the minimum round trip
            double adjusted = rtt - ackDelayMs >= _minMs ? rtt - ackDelayMs : rtt;
            if (!_hasRtt) { _hasRtt = true; _srttMs = adjusted; _rttVarMs = adjusted / 2; }
            else
            {
                // RFC 9002's EWMAs
                _rttVarMs = 0.75 * _rttVarMs + 0.25 * Math.Abs(_srttMs - adjusted);
                _srttMs = 0.875 * _srttMs + 0.125 * adjusted;
            }

            _roundMinMs = Math.Min(_roundMinMs, adjusted);
            _samplesInRound++;
            if (now - _baseBucketStart >= BaseBucketTicks)
            {
                _baseIndex = (_baseIndex + 1) % BaseBuckets;
                _baseBuckets[_baseIndex] = double.MaxValue;
                _baseBucketStart = now;
            }
            _baseBuckets[_baseIndex] = Math.Min(_baseBuckets[_baseIndex], adjusted);
            _recent[_recentCount++ % _recent.Length] = adjusted;
        }

        if (_slowStart && RecentlyQueued())
        {
            // End slow start at the first queuing sign; while sending, step the rate back toward what came back
            _slowStart = false;
            if (_limitedInRound || _bulkLimitedInRound)
            {
                double del = RecentDelivery();
                // No count (a hole, not an empty round): no step
                if (del > 0)
                    _rate = Math.Max(_o.MinRate, Math.Max(_rate / 2, Math.Min(_rate, del) * 0.9));
                _congestionEvents++;
            }
        }

        MaybeEndRound(now);
    }

    /// <summary>The delivery rate: the best of the last two rounds' acked bytes over their length.</summary>
    private double RecentDelivery()
    {
        double best = 0;
        for (int age = 1; age <= 2; age++)
        {
            var (bytes, ticks) = _deliveries[(_deliveryIndex - age + DeliveryRounds) % DeliveryRounds];
            if (ticks > 0) best = Math.Max(best, bytes * Frequency / ticks);
        }
        return best;
    }

    public void OnLost(int bytes, long now)
    {
        _lostInRound++;
        MaybeEndRound(now);
    }

    /// <summary>A packet declared lost was acked after all: take it back out of this round's loss count.</summary>
    public void OnSpuriousLoss()
    {
        // The count never goes below zero.
        if (_lostInRound > 0) _lostInRound--;
    }

    /// <summary>Persistent congestion: halve the rate (not under the minimum) and end slow start.</summary>
    public void OnPersistentCongestion()
    {
        _rate = Math.Max(_o.MinRate, _rate / 2);
        _slowStart = false;
        _congestionEvents++;
    }

    private void Refill(long now)
    {
        double burst = Math.Max(2 * PacketBytes, _rate * _o.Burst.TotalSeconds);
        // Tokens are capped at the burst size, which is at least two packets, so idle time cannot
        // bank an unbounded send.
        _tokens = Math.Min(burst, _tokens + (now - _lastRefill) * _rate / Frequency);
        _lastRefill = now;
    }

    private void MaybeEndRound(long now)
    {
        double roundMs = Math.Max(_hasRtt ? _srttMs : FillTargetMs, 10);
        double elapsedMs = (now - _roundStart) * 1000.0 / Frequency;
        // A round lasts one SRTT, and up to four while it has too few delay samples to judge
        if (elapsedMs < roundMs || Math.Max(_samplesInRound, _owdSamplesInRound) < MinSamples && elapsedMs < 4 * roundMs) return;
        EndRound(now);
    }

    private void EndRound(long now)
    {
        _rounds++;
        double target = TargetMs;
        // The slot records this round's acked bytes and length. The next line moves the index so
        // RecentDelivery's age 1 is this round.
        _deliveries[_deliveryIndex] = (_ackedInRound, now - _roundStart);
        _deliveryIndex = (_deliveryIndex + 1) % DeliveryRounds;
        long totalBytes = 0, totalTicks = 0;
        foreach (var (bytes, ticks) in _deliveries)
        {
            totalBytes += bytes;
            totalTicks += ticks;
        }
        // This is total bytes over total time across the last DeliveryRounds rounds, so long
        // rounds weigh more than short ones. Zero until a round has been timed.
        double delivery = totalTicks > 0 ? totalBytes * Frequency / totalTicks : 0;
        long packets = _ackedPacketsInRound + _lostInRound;
        if (packets > 0)
            _lossEwma = 0.9 * _lossEwma + HeavyLoss * ((double)_lostInRound / packets);

        double? queue;
        if (_owdSamplesInRound >= MinSamples && BaseOwdMs is { } baseOwd)
            queue = Math.Max(0, _roundMinOwd - baseOwd);
        else if (_roundMinMs < double.MaxValue && _samplesInRound >= MinSamples)
            queue = Math.Max(0, _roundMinMs - BaseRttMs);
        else
            queue = null;
        if (queue.HasValue) QueueMs = queue.Value;

        if (_limitedInRound || _bulkLimitedInRound)
        {
            // With no judged queue, only the loss EWMA can trigger this cut. The cut is at most
            // 40%.
            if (_lostInRound > 0 && (queue.GetValueOrDefault() >= 2 * _targetMs || _lossEwma > HeavyLoss))
            {
                // The result is never below 60% of the rate. MinRate stands in for a zero delivery
                // rate.
                _rate = Math.Max(_rate * 0.6, Math.Min(_rate, Math.Max(delivery, _o.MinRate)) * 0.85);
                _slowStart = false;
                _congestionEvents++;
            }
            else if (queue is { } queued)
            {
                if (_slowStart)
                {
                    if (queued > target / 2)
                    {
                        _slowStart = false;
                        double del = RecentDelivery();
                        if (del > 0) _rate = Math.Max(_rate / 2, Math.Min(_rate, del));
                    }
                    else if (_limitedInRound)
                    {
                        double del = RecentDelivery();
                        _rate = del > 0
                            ? Math.Min(_rate * SlowStartGrowth, Math.Max(_rate, 2 * del + 16384))
                            : _rate * SlowStartGrowth;
                    }
                }
                else if (queued >= target)
                {
                    double span = 4 * Math.Max(_srttMs, 20);
                    // The cut deepens the further the queue is past the target, down to 0.6. For
                    // example, with queued 30, target 20 and srtt 50, span is 200 and factor is
                    // 0.95.
                    double factor = Math.Max(0.6, 1 - (queued - target) / span);
                    if (delivery > 0) _rate = Math.Max(_rate * 0.6, delivery * factor);
                }
                else if (_limitedInRound)
                {
                    double headroom = (target - queued) / target;
                    double grown = _rate * (1 + UpGain * headroom) + 1024;
                    double del = RecentDelivery();
                    // Once SRTT sits more than two targets over the base, growth may not pass the
                    // delivery rate plus 16 KB.
                    double overDelivery = _srttMs > BaseRttMs + 2 * _targetMs ? 1 : MaxOverDelivery;
                    _rate = del > 0 ? Math.Min(grown, Math.Max(_rate, del * overDelivery + 16384)) : grown;
                }
            }
        }
        // All the branches above may leave the rate anywhere, and this clamp holds it within
        // MinRate..MaxRate.
        _rate = Math.Clamp(_rate, _o.MinRate, _o.MaxRate);

        if (_roundMinMs < double.MaxValue && _samplesInRound >= MinSamples)
        {
            // The queue the other way: what the round trip adds over the one-way queue
            double bothWays = Math.Max(0, _roundMinMs - BaseRttMs);
            BothWaysQueueMs = bothWays;
            // The reverse queue is the round trip's queue minus our one-way queue. It is read as 0
            // while the queue is marked as not ours.
            double back = now < _backNotOursUntil ? 0 : Math.Max(0, bothWays - queue.GetValueOrDefault());
            // Max(1, ...) keeps the division finite when no time has passed in the round.
            double peerRate = _peerDataInRound * Frequency / Math.Max(1, now - _roundStart);
            bool peerSending = peerRate > PeerSendingBytes;
            double backTarget = Fill
                ? (peerSending ? FillTargetMs : FillBackMs)
                : (peerSending ? _targetMs / 2 : 2 * _targetMs);
            PeerDataRate = peerRate;
            BackTargetMs = backTarget;
            bool backOver = back >= backTarget;
            // Outside Fill and with the peer quiet, bulk yields only on the second over-target
            // round in a row.
            bool yieldNow = backOver && (Fill || peerSending || _backOverLastRound);
            _backOverLastRound = backOver;
            if (yieldNow)
            {
                if (_backRounds++ == 0)
                {
                    _backAtFirst = back;
                    _bulkBeforeBack = _bulkRate;
                }
                double from = _bulkRate;
                if (delivery > 0) from = Math.Min(from, delivery);
                // The bulk rate drops to between 50% and 85% of the lower of bulk rate and
                // delivery. For example, with back 60, target 40 and srtt 50, the factor is
                // 1-20/100 = 0.8.
                _bulkRate = from * Math.Clamp(1 - (back - backTarget) / (2 * Math.Max(_srttMs, 20)), 0.5, 0.85);
                // Yielding for six rounds has not moved the queue: it is not ours, so stop yielding to it for a while
                if (_backRounds >= 6 && back > 0.7 * _backAtFirst && _bulkRate <= _bulkBeforeBack / 2)
                {
                    // For 30 seconds the reverse queue reads as 0, and the bulk rate is put back
                    // to what it was before the yielding.
                    _backNotOursUntil = now + 30 * (long)Frequency;
                    _bulkRate = _bulkBeforeBack;
                    _backRounds = 0;
                }
            }
            else if (!backOver)
            {
                _backRounds = 0;
                if (_bulkLimitedInRound)
                {
                    double headroom = double.IsPositiveInfinity(backTarget) ? 1 : (backTarget - back) / backTarget;
                    double grown = _bulkRate * (1 + UpGain * headroom) + 1024;
                    double del = RecentDelivery();
                    _bulkRate = del > 0 ? Math.Min(grown, Math.Max(_bulkRate, del * MaxOverDelivery + 16384)) : grown;
                }
            }
        }
        else if (_bulkLimitedInRound)
            _bulkRate = _bulkRate * 1.2 + 1024;
        // This guards the arithmetic above, so a NaN never reaches the clamp or the bulk bucket.
        if (double.IsNaN(_bulkRate)) _bulkRate = _rate;
        // Bulk never goes below twice MinRate. BulkRate still reports it capped at Rate.
        _bulkRate = Math.Clamp(_bulkRate, BulkFloor, _o.MaxRate);

        _roundStart = now;
        _roundMinMs = _roundMinOwd = double.MaxValue;
        // Every per-round counter restarts here. The delivery ring and the base buckets carry
        // over.
        _ackedInRound = _ackedPacketsInRound = _lostInRound = _peerDataInRound = 0;
        _samplesInRound = _owdSamplesInRound = 0;
        _limitedInRound = _bulkLimitedInRound = false;
    }

    /// <summary>The bulk allowance, paced at its own rate (never over <see cref="Rate"/>).</summary>
    private double _bulkRate, _bulkTokens;
    private long _bulkRefill;
    private bool _bulkLimitedInRound;
    private int _backRounds;
    private bool _backOverLastRound;
    private long _peerDataInRound;
    private double _backAtFirst;
    private double _bulkBeforeBack;
    private long _backNotOursUntil;

    /// <summary>The peer's data rate (bytes/sec) above which its own traffic counts as sending.</summary>
    private const double PeerSendingBytes = 32 * 1024;

    private long BulkFloor => 2L * _o.MinRate;

    /// <summary>The round trip's queue over its base in the last judged round.</summary>
    public double BothWaysQueueMs { get; private set; }

    /// <summary>The queue the other way above which bulk yields, as last set.</summary>
    public double BackTargetMs { get; private set; }

    /// <summary>The peer's data rate in the last judged round, bytes/sec.</summary>
    public double PeerDataRate { get; private set; }

    public long BulkRate => (long)Math.Min(_bulkRate, _rate);

    public bool BulkMaySend(long now)
    {
        RefillBulk(now);
        return _bulkTokens > 0;
    }

    public void OnBulkSent(int bytes) => _bulkTokens -= bytes;
    public void BulkLimited() => _bulkLimitedInRound = true;

    /// <summary>As <see cref="TicksUntil"/> but for the bulk allowance.</summary>
    public long BulkTicksUntil(long now)
    {
        RefillBulk(now);
        // Max(1, ...) keeps the division off zero.
        return _bulkTokens > 0 ? 0 : (long)((1 - _bulkTokens) / Math.Max(1, _bulkRate) * Frequency) + 1;
    }

    private void RefillBulk(long now)
    {
        double burst = Math.Max(2 * PacketBytes, _bulkRate * _o.Burst.TotalSeconds);
        _bulkTokens = Math.Min(burst, _bulkTokens + (now - _bulkRefill) * _bulkRate / Frequency);
        _bulkRefill = now;
    }

    public override string ToString() =>
        $"rate {Rate / 1024} KB/s{(_slowStart ? " (slow start)" : "")}{(Fill ? $" (full speed: up to {FillTargetMs:0} ms of queue)" : "")}, bulk {BulkRate / 1024} KB/s (yields above {BackTargetMs:0} ms back, the peer sent {PeerDataRate / 1024.0:0} KB/s), window {Window / 1024} KB, srtt {SmoothedRttMs:0.0} ms, base {BaseRttMs:0.0} ms, queue {QueueMs:0.0} ms (both ways {BothWaysQueueMs:0.0}), loss {LossRate:P1}, {_congestionEvents} congestion events";

    private static readonly double Frequency = Stopwatch.Frequency;
    private static readonly long BaseBucketTicks = 10L * Stopwatch.Frequency;
}
