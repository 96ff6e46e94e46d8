using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace AldaRia.Contracts.Mux;

/// <summary>Picks the stream to send a packet for next. Class 0 always goes first, then the other classes in order;
/// inside a class, deficit round robin among groups by their weight, and inside a group among its streams by theirs.
/// A stream with a repair to send goes ahead of the rest of its class. While bulk waits behind the other classes it
/// still gets a packet once it has waited bulkFloorAfter and about every bulkFloorEvery packets.</summary>
public sealed class MuxScheduler
{
    private const int Classes = 4;
    private readonly int _quantum;
    private readonly long _bulkFloorAfterTicks;
    private readonly int _bulkFloorEvery;
    private long _bulkHeldSince;
    private int _packetsSinceBulk;
    private bool _packetHasBulk;

    /// <summary>Counts the keys given to streams without a group, so each gets a group of its own.</summary>
    private long _ungrouped;
    private readonly ClassState[] _classes = new ClassState[Classes];
    private readonly Dictionary<IMuxSchedulable, StreamEntry> _streams = new(ReferenceEqualityComparer.Instance);

    public MuxScheduler(int quantum = 1200, TimeSpan? bulkFloorAfter = null, int bulkFloorEvery = 10)
    {
        _quantum = Math.Max(1, quantum);
        _bulkFloorAfterTicks = (long)((bulkFloorAfter ?? TimeSpan.FromMilliseconds(100)).TotalSeconds * Stopwatch.Frequency);
        _bulkFloorEvery = bulkFloorEvery;
        for (int i = 0; i < Classes; i++) _classes[i] = new ClassState();
    }

    /// <summary>Set a group's weight inside its class. Default 1; a group missing from the map also weights 1.</summary>
    public void SetGroupWeight(MuxClass cls, long group, int weight)
    {
        var state = _classes[(int)cls];
        if (!state.Groups.TryGetValue(group, out var entry)) state.Groups[group] = entry = new GroupEntry(group);
        entry.Weight = Math.Max(1, weight);
    }

    /// <summary>Look at this stream again: it may have something to send or a repair. Safe to call more than once.</summary>
    public void Wake(IMuxSchedulable stream)
    {
        if (!stream.Sendable) return;
        if (!_streams.TryGetValue(stream, out var entry))
        {
            // A stream without a group gets a key counting up from long.MinValue+1. These keys
            // stay negative and never meet a nonnegative group id.
            _streams[stream] = entry = new StreamEntry(stream, stream.Group < 0 ? long.MinValue + (++_ungrouped) : stream.Group);
        }
        var cs = _classes[(int)stream.Class];
        if (stream.HasRepair && !entry.InRepairs)
        {
            entry.InRepairs = true;
            cs.Repairs.Enqueue(entry);
        }
        // A stream already in its group's ring is not added twice. The repair queue is kept
        // separate, so a repair still gets queued.
        if (entry.Node != null) return;
        if (!cs.Groups.TryGetValue(entry.GroupKey, out var group))
        {
            cs.Groups[entry.GroupKey] = group = new GroupEntry(entry.GroupKey);
        }
        entry.Node = group.Ring.AddLast(entry);
        if (group.Node == null) group.Node = cs.Ring.AddLast(group);
    }

    /// <summary>The stream goes away and is no longer scheduled.</summary>
    public void Remove(IMuxSchedulable stream)
    {
        // The stream's repair queue entry is left in place. PickInClass drops it later, because
        // the stream is no longer in _streams.
        if (!_streams.Remove(stream, out var entry)) return;
        var cs = _classes[(int)stream.Class];
        if (entry.Node != null && cs.Groups.TryGetValue(entry.GroupKey, out var group))
        {
            group.Ring.Remove(entry.Node);
            entry.Node = null;
            if (group.Ring.Count == 0) DropGroup(cs, group);
        }
        entry.InRepairs = false;
    }

    /// <summary>Hold bulk back: while set, bulk streams are not picked.</summary>
    public bool BulkHeld { get; set; }

    /// <summary>Whether a bulk stream has work waiting.</summary>
    public bool BulkWaiting => HasWork((int)MuxClass.Bulk);

    /// <summary>The next stream to send a packet for, else null if there is nothing to send.</summary>
    public IMuxSchedulable? Next(long now)
    {
        var pick = PickInClass((int)MuxClass.Control);
        if (pick != null) return pick;
        if (_bulkFloorEvery > 0 && !BulkHeld && HasWork((int)MuxClass.Bulk))
        {
            // With no class 1 or 2 work, bulk is not being held back, so the wait timer restarts.
            if (!HasWork((int)MuxClass.Interactive) && !HasWork((int)MuxClass.Messaging)) _bulkHeldSince = 0;
            else
            {
                if (_bulkHeldSince == 0) _bulkHeldSince = now;
                if (now - _bulkHeldSince >= _bulkFloorAfterTicks
                    && (_packetHasBulk || _packetsSinceBulk >= _bulkFloorEvery - 1))
                {
                    pick = PickInClass((int)MuxClass.Bulk);
                    if (pick != null) return pick;
                }
            }
        }
        else _bulkHeldSince = 0;
        for (int c = 1; c < Classes; c++)
        {
            if (c == (int)MuxClass.Bulk && BulkHeld) continue;
            pick = PickInClass(c);
            if (pick != null) return pick;
        }
        return null;
    }

    public void Charge(IMuxSchedulable stream, int bytes)
    {
        if (stream.Class == MuxClass.Bulk) _packetHasBulk = true;
        if (!_streams.TryGetValue(stream, out var entry)) return;
        entry.Deficit -= bytes;
        if (_classes[(int)stream.Class].Groups.TryGetValue(entry.GroupKey, out var group)) group.Deficit -= bytes;
    }

    /// <summary>A packet is finished; counts the packets sent since the last one that carried bulk.</summary>
    public void EndPacket(bool any)
    {
        if (!any) return;
        // Only packets that carried something are counted. A packet carrying bulk resets the
        // count.
        _packetsSinceBulk = _packetHasBulk ? 0 : _packetsSinceBulk + 1;
        _packetHasBulk = false;
    }

    private bool HasWork(int c)
    {
        var cs = _classes[c];
        return cs.Ring.Count > 0 || cs.Repairs.Count > 0;
    }

    private IMuxSchedulable? PickInClass(int c)
    {
        var cs = _classes[c];
        while (cs.Repairs.Count > 0)
        {
            var front = cs.Repairs.Peek();
            // Stale entries are removed only here: the repair is gone, the stream is not sendable,
            // or the stream has been removed.
            if (front.InRepairs && front.Stream.HasRepair && front.Stream.Sendable && _streams.ContainsKey(front.Stream))
                return front.Stream;
            cs.Repairs.Dequeue();
            front.InRepairs = false;
        }
        int guard = 0;
        GroupEntry? group;
        IMuxSchedulable? pick;
        while (true)
        {
            var node = cs.Ring.First;
            if (node == null) return null;
            group = node.Value;
            pick = PickInGroup(group);
            // A group with no sendable stream leaves the ring, and the search goes on with the
            // next group.
            if (pick == null)
            {
                DropGroup(cs, group);
                continue;
            }
            // This is deficit round robin. A group in credit is picked. Otherwise it gets
            // quantum*weight and goes to the back of the ring.
            if (group.Deficit > 0) break;
            group.Deficit += (long)_quantum * group.Weight;
            // A lone group is picked right after topping up, with no rotation.
            if (cs.Ring.Count <= 1) break;
            cs.Ring.Remove(node);
            cs.Ring.AddLast(node);
            // The guard bounds the loop, so after enough passes the current group is picked even
            // without credit.
            if (++guard >= Classes * cs.Ring.Count + 8) break;
        }
        return pick;
    }

    private IMuxSchedulable? PickInGroup(GroupEntry group)
    {
        int guard = 0;
        StreamEntry entry;
        while (true)
        {
            var node = group.Ring.First;
            if (node == null) return null;
            entry = node.Value;
            // A stream that is not sendable leaves the ring and loses its credit. Wake puts it
            // back.
            if (!entry.Stream.Sendable)
            {
                group.Ring.Remove(node);
                entry.Node = null;
                entry.Deficit = 0;
                continue;
            }
            if (entry.Deficit > 0) break;
            entry.Deficit += (long)_quantum * Math.Max(1, entry.Stream.Weight);
            if (group.Ring.Count <= 1) break;
            group.Ring.Remove(node);
            group.Ring.AddLast(node);
            if (++guard >= Classes * group.Ring.Count + 8) break;
        }
        return entry.Stream;
    }

    private static void DropGroup(ClassState cs, GroupEntry group)
    {
        if (group.Node != null) cs.Ring.Remove(group.Node);
        group.Node = null;
        group.Deficit = 0;
        // A group with a weight of its own keeps its entry so the weight survives; a default one is dropped
        if (group.Weight == 1) cs.Groups.Remove(group.Key);
    }

    private sealed class ClassState
    {
        public readonly LinkedList<GroupEntry> Ring = new();
        public readonly Dictionary<long, GroupEntry> Groups = new();
        public readonly Queue<StreamEntry> Repairs = new();
    }

    private sealed class GroupEntry
    {
        public readonly long Key;
        public readonly LinkedList<StreamEntry> Ring;
        /// <summary>The group's place in its class's ring, or null when it is not in it.</summary>
        public LinkedListNode<GroupEntry>? Node;
        public long Deficit;
        public int Weight;

        public GroupEntry(long key)
        {
            Key = key;
            Ring = new LinkedList<StreamEntry>();
            Weight = 1;
        }
    }

    private sealed class StreamEntry
    {
        public readonly IMuxSchedulable Stream;
        public readonly long GroupKey;
        public LinkedListNode<StreamEntry>? Node;
        public long Deficit;
        public bool InRepairs;

        public StreamEntry(IMuxSchedulable stream, long groupKey)
        {
            Stream = stream;
            GroupKey = groupKey;
        }
    }
}
