using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace OldSnap.Record;

/// <summary>A captured frame handed to the encoder, already in final pixel size.</summary>
internal sealed class RecFrame
{
    public byte[]? Pixels;
    public long Ticks;
}

/// <summary>
/// Bounded queue between the capture thread and the encoder thread, with a buffer pool so
/// steady-state recording does not allocate a new buffer for every frame.
/// When the encoder falls behind, new frames are dropped rather than buffered without bound.
/// </summary>
internal sealed class FrameQueue
{
    readonly Queue<RecFrame> _q = new();
    readonly ConcurrentBag<byte[]> _pool = new();
    readonly object _lock = new();
    readonly int _cap;
    bool _done;
    int _dropped;
    readonly HashSet<byte[]> _leased = new(ReferenceEqualityComparer.Instance);
    long _saturatedSince;
    public readonly int FrameBytes;
    public int Outstanding { get { lock (_lock) return _leased.Count; } }
    public Exception? Error { get; private set; }

    public FrameQueue(int capacity, int frameBytes)
    {
        _cap = Math.Max(2, capacity);
        FrameBytes = frameBytes;
    }

    // A buffer leaves the pool when a frame is accepted and comes back either as the encoder's last
    // use or, if the queue was saturated and the frame never left the capture thread, from
    // TryPost's reject path. Bound that lifetime count, not the idle pool size, so saturation
    // cannot allocate past roughly four queue capacities.
    public byte[] Rent()
    {
        lock (_lock)
        {
            // The check counts every leased buffer, queued or held by the encoder or capture
            // thread; with capacity 4, Rent throws once 12 are out.
            if (_leased.Count >= _cap * 3)
                throw new InvalidOperationException("Recording encoder buffer limit reached");
            // Pooled buffers of a different length are dropped and a new one is allocated instead.
            var rented = _pool.TryTake(out var b) && b.Length == FrameBytes
                ? b
                : GC.AllocateUninitializedArray<byte>(FrameBytes);
            _leased.Add(rented);
            return rented;
        }
    }

    public void Return(byte[]? buffer)
    {
        if (buffer == null) return;
        lock (_lock)
        {
            // Only buffers this queue leased are accepted, so returning a buffer twice or passing
            // a foreign one does nothing.
            if (!_leased.Remove(buffer)) return;
            // The idle pool keeps at most capacity buffers; any extra becomes garbage.
            if (buffer.Length == FrameBytes && _pool.Count < _cap) _pool.Add(buffer);
        }
    }

    /// <summary>Checked before the screen grab so a full queue skips the expensive work entirely.</summary>
    public bool IsFull
    {
        get
        {
            lock (_lock)
            {
                // While below the lease limit, full just means the queue holds capacity frames,
                // and the saturation clock resets.
                if (_leased.Count < _cap * 3)
                {
                    _saturatedSince = 0;
                    return _q.Count >= _cap;
                }

                long now = Environment.TickCount64;
                if (_saturatedSince == 0)
                    _saturatedSince = now;
                else if (now - _saturatedSince > 10_000 && Error == null)
                {
                    Error = new TimeoutException("Recording encoder did not return its buffers");
                }
                return true;
            }
        }
    }

    public void CountDrop() => Interlocked.Increment(ref _dropped);

    /// <summary>False when the queue is full; the caller keeps ownership of the frame and can return it to the pool.</summary>
    public bool TryPost(RecFrame f)
    {
        lock (_lock)
        {
            // After Complete, every post is rejected and counted as a drop.
            if (_done || _q.Count >= _cap) { _dropped++; return false; }
            _q.Enqueue(f);
            // Only the encoder waits on the lock, so waking one waiter is enough.
            Monitor.Pulse(_lock);
            return true;
        }
    }

    /// <summary>Blocks until a frame is available or <see cref="Complete"/> was called. Null means done.</summary>
    public RecFrame? Take()
    {
        lock (_lock)
        {
            // Remaining frames are still handed out after Complete; null comes only once the queue
            // is empty.
            while (_q.Count == 0)
            {
                if (_done) return null;
                Monitor.Wait(_lock);
            }
            return _q.Dequeue();
        }
    }

    public int Dropped => Volatile.Read(ref _dropped);

    public void Complete()
    {
        lock (_lock)
        {
            _done = true;
            Monitor.PulseAll(_lock);
        }
    }

    /// <summary>Hand the encoder's queued-but-unencoded buffers back to the pool on abort.</summary>
    public void Clear()
    {
        // Return takes the same lock again, which Monitor allows because it is reentrant.
        lock (_lock) while (_q.Count > 0) Return(_q.Dequeue().Pixels);
    }
}
