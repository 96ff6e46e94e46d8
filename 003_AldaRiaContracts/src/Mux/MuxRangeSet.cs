using System.Runtime.InteropServices;
using System.Linq;

namespace AldaRia.Contracts.Mux;

/// <summary>
/// A set of byte ranges over one direction's stream offsets, kept ordered and disjoint.
/// Overlapping and adjacent ranges merge.
/// </summary>
public sealed class MuxRangeSet
{
    /// <summary>
    /// Each range is half-open [Start, End), sorted by Start. No two ranges overlap or touch.
    /// </summary>
    readonly List<(ulong Start, ulong End)> _ranges = new();

    /// <summary>The number of disjoint ranges (post-merge).</summary>
    public int Count => _ranges.Count;
    /// <summary>True when no range is held.</summary>
    public bool IsEmpty => _ranges.Count == 0;
    /// <summary>Indexed access: <see cref="Count"/>, ordered, disjoint.</summary>
    public (ulong Start, ulong End) this[int index] => _ranges[index];
    /// <summary>The first (lowest) disjoint range. Throws when empty.</summary>
    public (ulong Start, ulong End) First => _ranges[0];
    /// <summary>The last (highest) disjoint range. Throws when empty.</summary>
    public (ulong Start, ulong End) Last => _ranges[^1];
    /// <summary>Gets the disjoint ranges in ascending start order. Read-only.</summary>
    public ReadOnlySpan<(ulong Start, ulong End)> AsSpan() => CollectionsMarshal.AsSpan(_ranges);

    /// <summary>Sum of <c>End - Start</c> across every range.</summary>
    public ulong Total
    {
        get
        {
            ulong s = 0;
            foreach (var r in _ranges) s += r.End - r.Start;
            return s;
        }
    }
    /// <summary>Removes every range, letting the collection be reused.</summary>
    public void Clear() => _ranges.Clear();

    /// <summary>
    /// Adds <c>[start, end)</c>. Ranges that overlap or abut it merge into one.
    /// Returns the number of newly covered bytes (new minus already covered).
    /// </summary>
    public ulong Add(ulong start, ulong end)
    {
        if (end <= start) return 0;
        // The search uses End < start rather than <=, so a range ending exactly at start is merged
        // rather than left adjacent.
        int i = FirstEndingAtOrAfter(start);    // intersect or absorb (abutting merges it in)
        ulong fresh = end - start;
        ulong s = start, e = end;
        int j = i;
        // The loop uses Start <= end, so a range starting exactly at end is absorbed as well.
        while (j < _ranges.Count && _ranges[j].Start <= end)   // intersect or absorb
        {
            var (rs, re) = _ranges[j];
            var os = Math.Max(rs, start);
            var oe = Math.Min(re, end);
            // Only the overlap is subtracted. Abutting ranges share no bytes, so they leave the
            // fresh count unchanged.
            if (oe > os) fresh -= oe - os;     // already covered bytes are not fresh
            if (rs < s) s = rs;
            if (re > e) e = re;
            j++;
        }
        if (j > i) _ranges.RemoveRange(i, j - i);
        // Inserting at i keeps the order sorted, because every range before i ends before start.
        _ranges.Insert(i, (s, e));
        return fresh;
    }

    /// <summary>Removes <c>[start, end)</c> from the set, splitting entries that straddle the range.</summary>
    public void Remove(ulong start, ulong end)
    {
        if (end <= start) return;
        // Remove uses End <= value, so a range ending exactly at start is untouched. Removal is
        // half-open and does not merge.
        int i = FirstEndingAfter(start);
        while (i < _ranges.Count && _ranges[i].Start < end)
        {
            var (rs, re) = _ranges[i];
            if (rs < start && re > end)     // splits: keep the tail piece as well
            {
                _ranges[i] = (rs, start);
                _ranges.Insert(i + 1, (end, re));
                return;
            }
            if (rs < start)                 // trims this end
            {
                _ranges[i] = (rs, start);
                // i only advances after a trim, because RemoveAt shifts the next range into slot
                // i.
                i++;
            }
            else if (re > end)              // trims the front: nothing further can overlap
            {
                _ranges[i] = (end, re);
                return;
            }
            else                             // entirely inside the range: removed.
                _ranges.RemoveAt(i);
        }
    }

    /// <summary>Removes everything strictly below <paramref name="value"/>.</summary>
    public void RemoveBelow(ulong value)
    {
        // A value of 0 would make Remove(0, 0) an empty range, which is already a no-op. The guard
        // just states it.
        if (value != 0) Remove(0, value);
    }

    /// <summary>Drops the first (lowest) disjoint range and shifts everything down by one.</summary>
    public void RemoveFirst() => _ranges.RemoveAt(0);

    /// <summary>Membership test for <paramref name="value"/> inside any entry.</summary>
    public bool Contains(ulong value)
    {
        int i = FirstEndingAfter(value);
        // The first range ending after value is the only one that can contain it, since ranges are
        // disjoint and sorted.
        return i < _ranges.Count && _ranges[i].Start <= value;
    }

    /// <summary>True when <c>[start, end)</c> is entirely inside one entry (empty arguments are contained trivially).</summary>
    public bool Covers(ulong start, ulong end)   // the whole [start,end) inside one entry
    {
        if (end <= start) return true;
        int i = FirstEndingAfter(start);
        // This is true only when a single range covers the whole span. A span split across ranges
        // cannot happen, because touching ranges merge.
        return i < _ranges.Count && _ranges[i].Start <= start && _ranges[i].End >= end;
    }

    /// <summary>Returns the first entry at or after <paramref name="value"/>, clamped to start at <paramref name="value"/>.</summary>
    public bool TryFirstFrom(ulong value, out (ulong Start, ulong End) range)
    {
        int i = FirstEndingAfter(value);
        if (i >= _ranges.Count) { range = default; return false; }
        range = (Math.Max(value, _ranges[i].Start), _ranges[i].End);
        return true;
    }

    int FirstEndingAfter(ulong value)
    {
        int lo = 0, hi = _ranges.Count;
        while (lo < hi)
        {
            // The midpoint cannot overflow, because a List count fits well below int.MaxValue / 2.
            int mid = (lo + hi) >> 1;
            if (_ranges[mid].End <= value) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    int FirstEndingAtOrAfter(ulong value)   // ranges that intersect OR abut [start,...) both merge
    {
        int lo = 0, hi = _ranges.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (_ranges[mid].End < value) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    public override string ToString() => string.Join(" ", _ranges.Select(r => $"[{r.Start},{r.End})"));
}
