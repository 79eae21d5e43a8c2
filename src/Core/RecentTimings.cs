namespace OldSnap.Core;

/// <summary>The last captures' hotkey-to-overlay times, for the self test.</summary>
public static class RecentTimings
{
    const int Keep = 20;
    static readonly Queue<Entry> _q = new();

    /// <summary>visibleMs: hotkey to the overlay on screen; freezeMs: the part spent grabbing the desktop.</summary>
    public static void Add(double visibleMs, double freezeMs)
    {
        lock (_q)
        {
            if (_q.Count == Keep) _q.Dequeue();
            _q.Enqueue(new Entry(visibleMs, freezeMs));
        }
    }

    /// <summary>Oldest first.</summary>
    public static Entry[] Snapshot()
    {
        lock (_q) return _q.ToArray();
    }

    public readonly record struct Entry(double Visible, double Freeze);
}
