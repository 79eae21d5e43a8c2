using System.Windows;
using System.Windows.Media;

namespace OldSnap.UI;

/// <summary>Easing functions on [0,1].</summary>
internal static class ObEase
{
    /// <summary>
    /// Clamps to [0,1]; every easing passes its input through this first.
    /// </summary>
    public static double C(double t) => t < 0 ? 0 : t > 1 ? 1 : t;

    /// <summary>Local progress of <c>t</c> over [start, start+dur], clamped.</summary>
    public static double Seg(double t, double start, double dur)
        => dur <= 0 ? (t >= start ? 1 : 0) : C((t - start) / dur);

    public static double Lerp(double a, double b, double k) => a + (b - a) * k;

    public static Point Lerp(Point a, Point b, double k)
        => new(Lerp(a.X, b.X, k), Lerp(a.Y, b.Y, k));

    public static Rect Lerp(Rect a, Rect b, double k)
        => new(Lerp(a.X, b.X, k), Lerp(a.Y, b.Y, k),
               Math.Max(0, Lerp(a.Width, b.Width, k)), Math.Max(0, Lerp(a.Height, b.Height, k)));

    public static double Linear(double t) => C(t);

    /// <summary>Fast out, slow in.</summary>
    public static double Out(double t) { t = C(t); return 1 - Math.Pow(1 - t, 5); }
    public static double Out3(double t) { t = C(t); return 1 - Math.Pow(1 - t, 3); }
    public static double In(double t) { t = C(t); return t * t * t; }
    public static double InOut(double t) { t = C(t); return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2; }

    /// <summary>Back out: overshoots past 1 before settling.</summary>
    public static double Spring(double t) { t = C(t); return 1 + 2.55 * Math.Pow(t - 1, 3) + 1.55 * Math.Pow(t - 1, 2); }

    /// <summary>sin bump: 0 at 0 and at 1, 1 at 0.5.</summary>
    public static double Bump(double t) => Math.Sin(C(t) * Math.PI);

    /// <summary>Cosine pulse between 0 and 1, repeating every <paramref name="period"/>.</summary>
    public static double Breathe(double t, double period) => 0.5 - 0.5 * Math.Cos(t / period * 2 * Math.PI);

    /// <summary>Press impulse: 70ms to full, hold, 160ms release.</summary>
    public static double Press(double t, double at, double hold = 0.12)
    {
        if (t < at) return 0;
        // Times are in seconds. With at = 1 and hold = 0.12 the value rises until 1.07, holds
        // until 1.19 and is back to 0 at 1.35.
        if (t < at + 0.07) return Out3((t - at) / 0.07);
        if (t < at + 0.07 + hold) return 1;
        return 1 - Out3((t - at - 0.07 - hold) / 0.16);
    }
}

/// <summary>Linear track over monotonic keys, per-segment easing. Empty key set falls back to v0.</summary>
internal sealed class ObTrack
{
    private readonly List<double> _t = new(), _v = new();
    private readonly List<Func<double, double>> _e = new();

    /// <summary>
    /// The first key is always (0, v0), so At never sees an empty list.
    /// </summary>
    public ObTrack(double v0) { _t.Add(0); _v.Add(v0); _e.Add(ObEase.Linear); }

    /// <summary>
    /// Keys must be added in increasing time order. A duplicate time is skipped by At, while an
    /// earlier time makes k negative.
    /// </summary>
    public ObTrack K(double t, double v, Func<double, double>? ease = null)
    { _t.Add(t); _v.Add(v); _e.Add(ease ?? ObEase.InOut); return this; }

    public double At(double t)
    {
        if (t <= _t[0]) return _v[0];
        for (int i = 1; i < _t.Count; i++)
            if (t < _t[i])
            {
                double k = (t - _t[i - 1]) / (_t[i] - _t[i - 1]);
                return ObEase.Lerp(_v[i - 1], _v[i], _e[i](k));
            }
        // Times past the last key hold the final value.
        return _v[^1];
    }
}

/// <summary>A point track whose segments bow sideways along an arc.</summary>
internal sealed class ObPTrack
{
    private readonly List<double> _t = new();
    private readonly List<Point> _p = new();
    private readonly List<Func<double, double>> _e = new();
    private readonly List<double> _bow = new(); // fraction of the segment length the arc peaks at

    public ObPTrack(double x, double y) { _t.Add(0); _p.Add(new(x, y)); _e.Add(ObEase.Linear); _bow.Add(0); }

    public ObPTrack K(double t, double x, double y, Func<double, double>? ease = null, double bow = 0.10)
    { _t.Add(t); _p.Add(new(x, y)); _e.Add(ease ?? ObEase.InOut); _bow.Add(bow); return this; }

    public Point At(double t)
    {
        if (t <= _t[0]) return _p[0];
        for (int i = 1; i < _t.Count; i++)
            if (t < _t[i])
            {
                double k = _e[i]((t - _t[i - 1]) / (_t[i] - _t[i - 1]));
                var a = _p[i - 1]; var b = _p[i];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                // The sine is zero at both ends of the segment, so the bow moves the path sideways
                // without shifting the keyframes. The bow is then scaled by the segment vector.
                double arc = Math.Sin(ObEase.C(k) * Math.PI) * _bow[i];
                // The offset is perpendicular to the segment, (-dy, dx) times arc. A positive bow
                // bends the path toward the left of the direction of travel, given y pointing
                // down.
                return new(a.X + dx * k - dy * arc, a.Y + dy * k + dx * arc);
            }
        return _p[^1];
    }
}

/// <summary>Rect track: four ObTracks, one ease set.</summary>
internal sealed class ObRTrack
{
    private readonly ObTrack _x, _y, _w, _h;
    public ObRTrack(Rect r) { _x = new(r.X); _y = new(r.Y); _w = new(r.Width); _h = new(r.Height); }

    public ObRTrack K(double t, Rect r, Func<double, double>? ease = null)
    { _x.K(t, r.X, ease); _y.K(t, r.Y, ease); _w.K(t, r.Width, ease); _h.K(t, r.Height, ease); return this; }

    public Rect At(double t) => new(_x.At(t), _y.At(t), Math.Max(0, _w.At(t)), Math.Max(0, _h.At(t)));
}

/// <summary>Per-frame clock driven by rendering. Given an <paramref name="owner"/>
/// it stops ticking while that window is not showing and resumes from where
/// <see cref="Time"/> was frozen.</summary>
internal sealed class ObClock : IDisposable
{
    public double Time { get; set; }
    private readonly Action<double> _tick;
    private readonly System.Windows.Window? _owner;
    private bool _on, _hooked;

    public ObClock(Action<double> tick, System.Windows.Window? owner = null)
    {
        _tick = tick;
        _owner = owner;
        if (owner != null) OldSnap.Core.Anim.WhenActive(owner, _ => Sync());
    }

    public bool Running => _on;

    public void Start() { if (_on) return; _on = true; Sync(); }
    public void Stop() { if (!_on) return; _on = false; Sync(); }

    /// <summary>Running AND the owning window is showing.</summary>
    private void Sync()
    {
        bool want = _on && (_owner == null || OldSnap.Core.Anim.IsShowing(_owner));
        if (want == _hooked) return;
        _hooked = want;
        if (want)
        {
            // The first frame after hooking adds zero time, which avoids a jump across the paused
            // gap.
            _last = TimeSpan.MinValue;
            System.Windows.Media.CompositionTarget.Rendering += OnFrame;
        }
        else System.Windows.Media.CompositionTarget.Rendering -= OnFrame;
    }

    private TimeSpan _last = TimeSpan.MinValue;
    private void OnFrame(object? s, EventArgs e)
    {
        TimeSpan now;
        if (e is System.Windows.Media.RenderingEventArgs r) now = r.RenderingTime;
        else now = TimeSpan.FromTicks(DateTime.Now.Ticks);
        // Rendering can fire more than once per frame; skip repeats.
        if (now == _last) return;
        double d = _last == TimeSpan.MinValue ? 0 : (now - _last).TotalSeconds;
        _last = now;
        // Each step is capped at 0.1 s so a stall cannot jump the animation; a backward clock adds
        // nothing.
        if (d < 0) d = 0; if (d > 0.1) d = 0.1; // dormant gap reads as one frame
        // Dividing by the global Anim.Scale slows or speeds every clock together.
        Time += d / OldSnap.Core.Anim.Scale;
        try { _tick(Time); } catch { Stop(); } // a throwing tick stops only this clock
    }

    public void Dispose() => Stop();
}
