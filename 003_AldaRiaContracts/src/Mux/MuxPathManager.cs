using System.Diagnostics;

namespace AldaRia.Contracts.Mux;

public sealed class MuxPathManagerOptions
{
    /// <summary>
    /// The active link is declared dead if nothing has come by it, or nothing has been
    /// acknowledged while something is on its way, for this long.
    /// </summary>
    public TimeSpan FailoverAfter { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The first wait before a failed link is retried. Repeated setbacks double it,
    /// up to <see cref="RetryLongest"/>.
    /// </summary>
    public TimeSpan RetryFirst { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan RetryLongest { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The longest wait between probe rounds on a link whose probes went unanswered;
    /// the wait doubles after each unanswered round until it reaches this.
    /// </summary>
    public TimeSpan RetryCadenceCap { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>An alternative must keep answering for this long to be switched back to.</summary>
    public TimeSpan Probation { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// The retry wait and probation used for a link whose failure was not part of a
    /// run of setbacks.
    /// </summary>
    public TimeSpan QuickRetry { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan QuickProbation { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The least time the active link may go without acknowledgements while it is still
    /// hearing from the other side, before it is declared dead.
    /// </summary>
    public TimeSpan AckFailoverWhileHearing { get; init; } = TimeSpan.FromSeconds(6);

    /// <summary>What counts as hearing, for the above.</summary>
    public TimeSpan HearingWithin { get; init; } = TimeSpan.FromMilliseconds(1500);
    public TimeSpan ProbeEvery { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan ProbeGiveUp { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A link that fails within this long of being switched to, after having failed
    /// before, counts as one more setback and its retry wait widens.
    /// </summary>
    public TimeSpan ShortLink { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long a link has to stay up for past setbacks to be forgotten.
    /// </summary>
    public TimeSpan SteadyLink { get; init; } = TimeSpan.FromSeconds(120);
    public TimeSpan Tick { get; init; } = TimeSpan.FromMilliseconds(100);
}

/// <summary>
/// Keeps one <see cref="MuxConnection"/> on the best working link: when the active link
/// dies it fails over to another, and when a more preferred link <b>proves itself</b> by
/// answering probes for a probation period it is switched back to.
///
/// A link that failed is marked suspect and retried after a wait that widens with
/// repeated setbacks, so a session does not ping pong between a flaky link and a good one.
/// </summary>
public sealed class MuxPathManager : IDisposable
{
    // Upper bound for the round-trip based part of the acknowledgement timeout.
    const double MaxAckFailoverMs = 10000.0;

    /// <summary>
    /// Stopwatch ticks per second. Every time in this class is kept in raw timestamps and converted
    /// with this value.
    /// </summary>
    static readonly double Frequency = Stopwatch.Frequency;
    readonly MuxConnection _c;
    readonly MuxPathManagerOptions _o;
    readonly List<Entry> _entries = new();
    readonly object _gate = new();
    readonly System.Threading.Timer _timer;

    int _setbacks;                 // recorded setbacks, within ShortLink of each other
    long _activeSince;             // when the active link was last switched to

    public MuxPathManager(MuxConnection connection, MuxPathManagerOptions? options = null)
    {
        _c = connection;
        _o = options ?? new MuxPathManagerOptions();
        _activeSince = Stopwatch.GetTimestamp();
        // The starting link takes preference int.MaxValue, so every added link ranks above it and
        // becomes a switch-back candidate.
        _entries.Add(new Entry(connection.ActivePath, int.MaxValue, trusted: false));
        _timer = new System.Threading.Timer(_ => Tick(), null, _o.Tick, _o.Tick);
    }

    /// <summary>(from, to, why)</summary>
    public event Action<MuxPath, MuxPath, string>? Switched;

    public void Add(MuxPath path, int preference, bool trusted = false)
    {
        lock (_gate)
        {
            // Adding the same path again replaces its entry, which resets its failures, suspicion
            // and retry state.
            _entries.RemoveAll(e => ReferenceEquals(e.Path, path));
            _entries.Add(new Entry(path, preference, trusted));
            _entries.Sort((a, b) => a.Preference.CompareTo(b.Preference));   // lower is better
        }
        // This call is made outside the lock so the connection is never called while _gate is
        // held.
        _c.AddPath(path);
    }

    public void Remove(MuxPath path)
    {
        lock (_gate) _entries.RemoveAll(e => ReferenceEquals(e.Path, path));
        // Tick runs straight away here rather than waiting up to one timer period to notice the
        // path is gone.
        if (ReferenceEquals(_c.ActivePath, path)) Tick();   // fail over at once
    }

    /// <summary>Everything tried, in plain words, for the reason a session did not form.</summary>
    public string Describe()
    {
        lock (_gate)
        {
            var now = Stopwatch.GetTimestamp();
            return $"active {_c.ActivePath.Name}, setbacks {_setbacks}; " + string.Join(", ",
                _entries.Select(e => $"{e.Path.Name} (pref {e.Preference}"
                    + (e.Probing ? ", probing" : e.RetryAt > now ? $", retry in {(e.RetryAt - now) / Frequency:0} s" : "")
                    + (e.Failures > 0 ? $", failed {e.Failures}x" : "") + ")"));
        }
    }

    public void Tick()
    {
        (MuxPath From, MuxPath To, string Why)? changed = null;
        lock (_gate)
        {
            // A closed connection is left alone, so no switch or probe happens after close.
            if (_c.IsClosed) return;
            var now = Stopwatch.GetTimestamp();

            var fail = CheckActive(now);
            // A failover takes priority. Links are checked for a switch back only on ticks where
            // the active link stayed up.
            changed = fail ?? CheckBetter(now);
        }
        // The event is raised outside the lock, and a throwing handler is swallowed so the timer
        // thread keeps running.
        if (changed is { } ch) try { Switched?.Invoke(ch.From, ch.To, ch.Why); } catch { }
    }

    /// <summary>
    /// Checks whether the active link has died: its transport broke, it was removed,
    /// nothing came by it, or nothing on its way was acknowledged. If so, the session
    /// moves to another link and the failed one is scheduled for a later retry.
    /// </summary>
    (MuxPath From, MuxPath To, string Why)? CheckActive(long now)
    {
        var active = _c.ActivePath;
        var activeEntry = _entries.Find(e => ReferenceEquals(e.Path, active));   // null once the path was removed
        var info = _c.PathInfo(active);
        // Both measures are capped at the time since the switch, so a link is not judged on
        // silence from before it became active.
        var hearingMs = Math.Min(info.SinceReceivedMs, (now - _activeSince) * 1000.0 / Frequency);
        var ackedMs = Math.Min(info.SinceAckedMs, (now - _activeSince) * 1000.0 / Frequency);
        var failMs = _o.FailoverAfter.TotalMilliseconds;
        var ackFailMs = AckFailoverMs(failMs, info.SmoothedRttMs, info.SinceReceivedMs, _o.HearingWithin.TotalMilliseconds, _o.AckFailoverWhileHearing.TotalMilliseconds);

        string? why = null;
        if (active.IsBroken || activeEntry is null)
            why = active.IsBroken ? "its transport broke" : "it was removed";
        else if (hearingMs > failMs)
            why = $"nothing came by it for {failMs / 1000:0.#} s";
        else if (info.InFlight > 0 && ackedMs > ackFailMs)   // data outstanding and nothing acknowledged
            why = $"nothing on its way was acknowledged for {ackFailMs / 1000:0.#} s";
        if (why is null) return null;

        Entry? next = null;
        var gone = active.IsBroken || activeEntry is null;
        foreach (var e in _entries)
        {
            if (ReferenceEquals(e.Path, active) || e.Path.IsBroken) continue;
            if (e.Suspect && !gone) continue;   // a link that failed before is only taken when the active one is gone
            // The first link that has heard anything within the failover time wins. _entries is
            // sorted, so that is the most preferred live link.
            if (_c.PathInfo(e.Path).SinceReceivedMs <= failMs) { next = e; break; }
        }
        // Otherwise fall back to the least preferred link below the active one.
        var activePreference = activeEntry?.Preference ?? int.MinValue;
        // With no recently heard link, this picks the last, least preferred entry ranked below the
        // active one, even if it has never answered.
        next ??= _entries.LastOrDefault(e => !ReferenceEquals(e.Path, active) && !e.Path.IsBroken
                                          && e.Preference > activePreference && (!e.Suspect || gone));
        if (next is null) return null;                       // nothing better to offer: stay put

        // A failure soon after switching to a link that has failed before counts as one
        // more setback and widens the retry wait; a link that held for SteadyLink starts
        // over. Without setbacks the retry is a quick one.
        if (activeEntry is not null)
        {
            var heldFor = now - _activeSince;
            // Example: with ShortLink at 60 s and SteadyLink at 120 s, a link that held for 90 s
            // keeps the current setback count unchanged.
            _setbacks = heldFor < _o.ShortLink.TotalSeconds * Frequency
                ? (activeEntry.Failures > 0 ? _setbacks + 1 : _setbacks)
                : heldFor >= _o.SteadyLink.TotalSeconds * Frequency ? 0 : _setbacks;
            activeEntry.Failures++;
            activeEntry.Trusted = false;
            activeEntry.Suspect = true;
            activeEntry.Probing = false;
            activeEntry.Quick = _setbacks == 0;
            // Example: with 2 setbacks the wait is 10 s << 2 = 40 s. The shift is capped at 6 (640
            // s), then limited to RetryLongest.
            activeEntry.Wait = activeEntry.Quick
                ? FirstTry(activeEntry)
                : Math.Min((long)(_o.RetryFirst.TotalSeconds * Frequency) << Math.Min(_setbacks, 6),
                    (long)(_o.RetryLongest.TotalSeconds * Frequency));
            activeEntry.RetryAt = now + activeEntry.Wait;
        }
        _c.SwitchTo(next.Path, active.Name + " failed: " + why);
        // The switch happens before the old path is abandoned, so there is always an active path.
        _c.Abandon(active);
        _activeSince = now;
        next.Probing = false;
        return (active, next.Path, active.Name + " failed: " + why);
    }

    /// <summary>
    /// More preferred links are probed regularly until one proves itself, and is switched to.
    /// </summary>
    (MuxPath From, MuxPath To, string Why)? CheckBetter(long now)
    {
        var active = _c.ActivePath;
        // When the active path has no entry, int.MaxValue makes every other entry a candidate for
        // switching back.
        var activePreference = _entries.Find(e => ReferenceEquals(e.Path, active))?.Preference ?? int.MaxValue;
        var every = (long)(_o.ProbeEvery.TotalSeconds * Frequency);
        var giveUp = _o.ProbeGiveUp.TotalMilliseconds;
        foreach (var e in _entries)
        {
            if (e.Preference >= activePreference || e.Path.IsBroken) continue;
            if (!e.Probing)
            {
                if (now < e.RetryAt) continue;
                e.Probing = true;
                e.ProbeStart = now;
                e.FirstAnswer = 0;
                e.LastProbe = 0;
            }
            // LastProbe is set to 0 when a round starts, so the first probe of a round goes out on
            // the same tick.
            if (now - e.LastProbe >= every)
            {
                _c.Probe(e.Path);
                e.LastProbe = now;
            }
            var pathInfo = _c.PathInfo(e.Path);
            // Only an answer that came after this probe round began counts.
            var lastAnswer = double.IsInfinity(pathInfo.SinceAnsweredMs) ? 0
                : now - (long)(pathInfo.SinceAnsweredMs / 1000.0 * Frequency);
            // An answer older than ProbeStart belongs to an earlier round and must not count
            // toward probation.
            if (lastAnswer < e.ProbeStart) lastAnswer = 0;

            // The give-up time runs from the latest answer, or from the round start if there has
            // been none, so one answer every 2 s keeps the probe alive.
            if ((now - (lastAnswer != 0 ? lastAnswer : e.ProbeStart)) * 1000.0 / Frequency > giveUp)
            {
                e.Probing = false;
                var first = FirstTry(e);
                // Each unanswered round doubles the wait. It is floored at FirstTry and capped at
                // RetryCadenceCap, or at FirstTry if that is larger.
                e.Wait = Math.Min(Math.Max(e.Wait, first) * 2,
                    Math.Max(first, (long)(_o.RetryCadenceCap.TotalSeconds * Frequency)));
                e.RetryAt = now + e.Wait;
            }
            else if (lastAnswer != 0)
            {
                if (e.FirstAnswer == 0) e.FirstAnswer = lastAnswer;
                var probation = e.Quick && _o.QuickProbation < _o.Probation ? _o.QuickProbation : _o.Probation;
                var needed = e.Trusted ? 0 : probation.TotalSeconds * Frequency;   // a trusted path counts as probation served
                // Probation is measured between the first and latest answers, so a single answer
                // only passes for a trusted link.
                if (lastAnswer - e.FirstAnswer >= needed)
                {
                    var why = e.Trusted ? e.Path.Name + " answered"
                        : $"{e.Path.Name} answered every probe for {probation.TotalSeconds:0.#} s";
                    _c.SwitchTo(e.Path, why);
                    e.Probing = false;
                    e.Suspect = false;
                    _activeSince = now;
                    return (active, e.Path, why);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// How long the active link may go without acknowledgements before it is declared
    /// dead: the failover time, raised to twice the smoothed round trip but to no more
    /// than 10 seconds, and while the link is still hearing from the other side, at
    /// least <paramref name="whileHearingMs"/>.
    /// </summary>
    public static double AckFailoverMs(double failoverMs, double smoothedRttMs, double sinceReceivedMs,
        double hearingWithinMs, double whileHearingMs)
    {
        // Example: failover 3 s and RTT 8 s gives min(16 s, 10 s) = 10 s. If failover is above 10
        // s, it is the bound instead.
        var quiet = Math.Min(Math.Max(failoverMs, 2 * smoothedRttMs), Math.Max(failoverMs, MaxAckFailoverMs));
        return sinceReceivedMs < hearingWithinMs ? Math.Max(quiet, whileHearingMs) : quiet;
    }

    long FirstTry(Entry e) => (long)(((e.Quick && _o.QuickRetry < _o.RetryFirst ? _o.QuickRetry : _o.RetryFirst)
                                          .TotalSeconds * Frequency));

    public void Dispose() => _timer.Dispose();

    sealed class Entry
    {
        public readonly MuxPath Path;
        public readonly int Preference;
        public bool Trusted;
        public bool Suspect;
        public bool Quick;
        public long RetryAt;
        public long Wait;
        public long ProbeStart;
        public long LastProbe;
        public long FirstAnswer;
        public bool Probing;
        public int Failures;         // times this link was switched away from

        public Entry(MuxPath path, int preference, bool trusted)
        {
            Path = path;
            Preference = preference;
            Trusted = trusted;
        }
    }
}
