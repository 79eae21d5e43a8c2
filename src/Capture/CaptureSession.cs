using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OldSnap.Core;
using static OldSnap.Core.Native;
using OldSnap.Pin;
using OldSnap.UI;

namespace OldSnap.Capture;

/// <summary>
/// Freeze-and-annotate state shared by all overlay windows in one virtual desktop. <see cref="End"/> fades them out and releases.
/// Thread: UI.
/// </summary>
public sealed class CaptureSession
{
    public static CaptureSession? Current { get; private set; }

    readonly List<OverlayWindow> _overlays = new();
    bool _ended;

    /// <summary>Immutable full-desktop screenshot, cropped per overlay for freeze background and selection save.</summary>
    public Frozen? Frozen { get; private set; }
    /// <summary>Walks UI Automation on a background thread.</summary>
    public ElementFinder? Finder { get; private set; }
    /// <summary>Reserved; null for a plain screenshot.</summary>
    public string? Mode { get; private set; }

    /// <summary>Starts a session. Does nothing if one is already running.</summary>
    public static void Start(string? mode = null)
    {
        // Current is set before Begin runs, so a re-entrant hotkey during Begin also returns here.
        if (Current != null) return;
        if (App.Locked()) return;
        WpfRenderWake.Ensure("capture");
        MenuPopup.CloseCurrent();          // close any open popup menu first so the overlay does not capture it
        var s = new CaptureSession { Mode = mode };
        Current = s;
        // On failure End(quick) still runs, which clears Current and disposes any overlays that
        // were half built, so the next hotkey can start again.
        try { s.Begin(); }
        catch (Exception ex) { s.End(quick: true); ToastHost.Show(Lang.T("截图失败", "Capture failed"), ex.Message); }
    }

    void Begin()
    {
        var skip = new HashSet<nint> { App.Me.HostHwnd };
        if (ToastHost.Hwnd != 0) skip.Add(ToastHost.Hwnd);
        var pinned = new HashSet<nint>(Pins.Handles());
        var t0 = Stopwatch.GetTimestamp();
        // The UI Automation walk runs in the background and starts before the screen grab.
        Finder = new ElementFinder();
        Finder.Start(skip, pinned, Features.Effects);
        var tWin = Core.Gpu.Perf.Ms(t0);
        Frozen = Screens.CaptureAll();
        var tFreeze = Core.Gpu.Perf.Ms(t0);
        var cursor = Screens.Cursor();
        var monitors = Screens.All();
        var hasCursorScreen = monitors.Any(m => m.Contains(cursor.X, cursor.Y));
        var prebuilt = 0;
        for (var i = 0; i < monitors.Count; i++)
        {
            var m = monitors[i];
            // No screen under the cursor falls back to the first one.
            var cursorScreen = m.Contains(cursor.X, cursor.Y) || (!hasCursorScreen && i == 0);
            // Crops the one shared frozen image to the monitor's own bounds, so every overlay
            // shows the same instant in time.
            var snapshot = Frozen.Crop(m.Bounds)!;
            // Reuse a prebuilt window for this monitor when one is ready.
            OverlayWindow? ov;
            // A failure in the pool falls back to building a new window, so the pool can never
            // block a capture.
            try { ov = OverlayPool.Take(m); }
            catch { ov = null; }
            if (ov != null) { ov.Attach(this, m, snapshot, cursorScreen); prebuilt++; }
            else ov = new OverlayWindow(this, m, snapshot, cursorScreen);
            _overlays.Add(ov);
        }
        var tOver = Core.Gpu.Perf.Ms(t0);
        // Log hotkey-to-render time from the primary overlay's first ContentRendered.
        var primary = _overlays.FirstOrDefault(x => x.ShowActivated) ?? _overlays.FirstOrDefault();
        // The handler removes itself so it logs only the first render; freezeMs is captured by the
        // closure as the time spent in the grab alone.
        if (primary != null) { var freezeMs = tFreeze - tWin; EventHandler shown = null!; shown = (_, _) => { primary.ContentRendered -= shown; var ms = Core.Gpu.Perf.Ms(t0); PerfAsync.Log($"hotkey→overlay rendered {ms:0.0} ms"); RecentTimings.Add(ms, freezeMs); }; primary.ContentRendered += shown; }
        // Inactive overlays first so the cursor monitor's window is newest and naturally ends up on top.
        foreach (var ov in _overlays.OrderBy(x => x.ShowActivated)) ov.Show();
        PerfAsync.Log($"session begin: windows {tWin:0.0} ms, freeze {tFreeze - tWin:0.0} ms, overlays {tOver - tFreeze:0.0} ms ({prebuilt}/{_overlays.Count} prebuilt), show {Core.Gpu.Perf.Ms(t0) - tOver:0.0} ms");
        if (PerfAsync.On) { OverlayPerf.InstallStallHooks(); _frames = new OverlayPerf.FrameStats(PerfMode); }
    }

    string PerfMode()
    {
        // Frame timings are attributed to the editing overlay, even if the pointer has moved to
        // another monitor.
        foreach (var o in _overlays) if (o.IsEditing) return o.PerfMode;  // the editing monitor, whatever its cursor did
        foreach (var o in _overlays) { var m = o.PerfMode; if (m != null) return m; }
        return "idle";
    }
    OverlayPerf.FrameStats? _frames;

    // --- inter-window signals ------------------------------------------------

    public void EnteredEdit(OverlayWindow who)
    {
        foreach (var o in _overlays) if (o != who) o.SetInactive();
    }

    public void BackToHover(OverlayWindow who)
    {
        foreach (var o in _overlays) if (o != who) o.SetHover();
    }

    /// <summary>Keys go to the monitor that is being edited; otherwise to whichever one has the pointer.</summary>
    public void RouteKey(KeyEventArgs e, OverlayWindow from)
    {
        var editing = _overlays.FirstOrDefault(o => o.IsEditing);
        (editing ?? _overlays.FirstOrDefault(o => o.CursorInside) ?? from).HandleKey(e);
    }

    /// <summary>Closes the session's overlays.</summary>
    public void End(bool quick = false)
    {
        // End can be reached from both the failure path and user dismissal; the flag makes the
        // second call do nothing.
        if (_ended) return;
        _ended = true;
        Finder?.Cancel();
        _frames?.Finish();
        _frames = null;
        foreach (var o in _overlays) o.FadeOutAndClose(quick);
        Current = null;
        SettingsWriter.SaveInBackground();
        // The buffer is recycled only after the 1 s timer, so overlays still fading out keep a
        // valid background.
        var f = Frozen; Frozen = null;        // the windows are closing; the buffer is recycled after a grace period
        var recycle = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(1000) };
        recycle.Tick += (_, _) => { recycle.Stop(); Screens.Recycle(f); };
        recycle.Start();
        // Refill is delayed by 1.2 s so prebuilding does not compete with the fade-out and the
        // settings save.
        OverlayPool.Refill(1200);
    }
}

// --- helpers ---

/// <summary>One prebuilt overlay per monitor, keyed on bounds, scale, the toolbar theme, the edit-button color, the language,
/// the accent color and the dark mode.</summary>
internal static class OverlayPool
{
    // Main-thread only.
    static readonly List<KeyValuePair<string, OverlayWindow>> _ready = new();

    // Bumped whenever the pool is discarded or refilled. A builder holds the generation it was started under and stops as soon
    // as it is stale.
    static int _gen;
    static bool _hooked;

    static string Key(MonitorInfo m)
    {
        var accent = "";
        try { accent = Application.Current.Resources["AccentColor"]?.ToString() ?? ""; } catch { }
        var s = App.Settings;
        // Any change to bounds, DPI scale, theme, color, language or accent gives a new key, so a
        // stale prebuilt window is never matched.
        return $"{m.Bounds.X},{m.Bounds.Y},{m.Bounds.Width},{m.Bounds.Height}@{m.Scale:0.###}|{s.LightToolbar}|{s.ColorIndex}|{Lang.Zh}|{accent}|{UiTheme.IsDark}";
    }

    public static OverlayWindow? Take(MonitorInfo m)
    {
        var key = Key(m);
        for (var i = 0; i < _ready.Count; i++)
            if (_ready[i].Key == key)
            {
                var w = _ready[i].Value;
                // Removed from the pool, so each prebuilt window is handed to at most one session.
                _ready.RemoveAt(i);
                return w; // caller rehosts this prebuilt window
            }
        return null;
    }

    /// <summary>Discards everything. The next hotkey builds on demand and <see cref="Refill"/> follows once the capture is dismissed.</summary>
    public static void Clear()
    {
        // Bumping the generation invalidates any BuildNext already queued, so a cleared pool is
        // not refilled from an old topology.
        _gen++;
        foreach (var kv in _ready)
            try { kv.Value.Close(); } catch { }
        _ready.Clear();
    }

    public static void Refill(int delayMs)
    {
        Hook();
        // Every refill supersedes the earlier ones, so only the latest timer chain keeps building.
        var gen = ++_gen;
        var t = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.ApplicationIdle)
            { Interval = TimeSpan.FromMilliseconds(Math.Max(1, delayMs)) };
        t.Tick += (_, _) => { t.Stop(); BuildNext(gen); };
        t.Start();
    }

    static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        // A topology change discards all windows, because their bounds may now be wrong; a theme
        // change only refills, and BuildNext drops the mismatched keys.
        Screens.TopologyChanged += () => { Clear(); Refill(1500); };
        UiTheme.Changed += () => Refill(1500);
    }

    static void BuildNext(int gen)
    {
        if (gen != _gen) return;
        // While a capture is running nothing is built; the chain stops here and resumes from End's
        // Refill.
        if (CaptureSession.Current != null) return; // activated capture must not race a prebuilt monitor
        try
        {
            var monitors = Screens.All();
            var keys = monitors.Select(Key).ToList();
            // Discard prebuilt windows for monitors that no longer exist or whose settings have since changed.
            for (var i = _ready.Count - 1; i >= 0; i--)
                if (!keys.Contains(_ready[i].Key))
                {
                    try { _ready[i].Value.Close(); } catch { }
                    _ready.RemoveAt(i);
                }
            // One monitor per dispatcher visit, so the UI thread stays responsive.
            for (var i = 0; i < monitors.Count; i++)
                if (!_ready.Any(r => r.Key == keys[i]))
                {
                    var sw = Stopwatch.StartNew();
                    var w = new OverlayWindow(monitors[i]);
                    // Measuring at an arbitrary size forces template and layout work ahead of
                    // time, so Show costs less when the hotkey is pressed.
                    w.Measure(new Size(400, 300));
                    _ready.Add(new KeyValuePair<string, OverlayWindow>(keys[i], w));
                    PerfAsync.Log($"overlay prebuilt for {keys[i]} in {sw.Elapsed.TotalMilliseconds:0.0} ms");
                    Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                        (Action)(() => BuildNext(gen)));
                    return;
                }
        }
        catch (Exception ex) { Core.Gpu.Perf.Log("overlay prebuild failed: " + ex.Message); }
    }
}

/// <summary>Saves the settings off the UI thread.</summary>
internal static class SettingsWriter
{
    static readonly System.Text.Json.JsonSerializerOptions Opts = new() { WriteIndented = true };

    /// <summary>Serializes the settings once on a worker thread so the first real save is warm.</summary>
    public static void Warmup()
    {
        var s = App.Settings;
        if (s == null) return;
        System.Threading.Tasks.Task.Run(() => { try { System.Text.Json.JsonSerializer.Serialize(s, Opts); } catch { } });
    }

    public static void SaveInBackground()
    {
        var s = App.Settings;
        if (s == null) return;
        try { s.SaveInBackground(); }
        catch { s.Save(); }
    }
}

/// <summary>Opt-in dispatcher and frame-timing instrumentation.</summary>
internal static class OverlayPerf
{
    static readonly Stack<(DispatcherOperation Op, long T)> Ops = new();

    // Reflection runs once, not on every dispatched operation.
    static bool _hooked, _reflected;
    static System.Reflection.PropertyInfo? _nameProp;
    static System.Reflection.FieldInfo? _methodField;

    /// <summary>Brackets every top-level dispatcher operation with a timestamp and logs the ones that took longer than 16 ms,
    /// with their priority and target.</summary>
    public static void InstallStallHooks()
    {
        // Hooks stay installed for the life of the process, since nothing removes them.
        if (_hooked) return; _hooked = true; // one dispatcher per process — a second capture must not double-fire
        var hooks = Dispatcher.CurrentDispatcher.Hooks;
        hooks.OperationStarted += (_, e) => Ops.Push((e.Operation, Stopwatch.GetTimestamp()));
        hooks.OperationCompleted += (_, e) => Done(e.Operation);
    }

    static void Done(DispatcherOperation op)
    {
        // Entries above the completed operation belong to operations that never reported
        // completion; they are discarded so the stack stays aligned.
        while (Ops.Count > 0)
        {
            var (o, t0) = Ops.Pop();
            if (o != op) continue;
            var dur = Core.Gpu.Perf.Ms(t0);
            if (dur > 16) PerfAsync.Log($"ui stall {dur:0.0} ms [{op.Priority}] {Describe(op)}{(Ops.Count > 0 ? " (nested)" : "")}");
            return;
        }
    }

    // Tries the operation's internal method delegate first, then its internal Name.

    static string Describe(DispatcherOperation op)
    {
        try
        {
            if (!_reflected)
            {
                _reflected = true;
                var t = typeof(DispatcherOperation);
                _nameProp = t.GetProperty("Name", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                _methodField = t.GetField("_method", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            }
            if (_methodField?.GetValue(op) is Delegate d) return (d.Method.DeclaringType?.FullName ?? "?") + "." + d.Method.Name;
            if (_nameProp?.GetValue(op) is string name) return name;
        }
        catch { }
        return "?";
    }

    /// <summary>Collects the intervals between rendered frames, grouped by the overlay's current mode, and logs percentiles
    /// when the session finishes.</summary>
    public sealed class FrameStats
    {
        static int _sessionId;
        readonly Func<string> _mode;
        readonly int _id;
        TimeSpan _last = TimeSpan.Zero;
        readonly Dictionary<string, List<double>> _by = new();
        readonly List<double> _all = new(4096);

        public FrameStats(Func<string> mode)
        {
            _mode = mode;
            _id = ++_sessionId;
            CompositionTarget.Rendering += OnRendering;
        }

        void OnRendering(object? sender, EventArgs e)
        {
            var t = ((RenderingEventArgs)e).RenderingTime;
            // WPF can raise Rendering more than once for the same frame; repeated timestamps are
            // skipped so no zero intervals are recorded.
            if (t == _last) return;
            if (_last != TimeSpan.Zero)
            {
                var dt = (t - _last).TotalMilliseconds;
                var m = "idle";
                try { m = _mode() ?? "idle"; } catch { }
                if (!_by.TryGetValue(m, out var xs)) _by[m] = xs = new(1024);
                xs.Add(dt); _all.Add(dt);
            }
            _last = t;
        }

        public void Finish()
        {
            CompositionTarget.Rendering -= OnRendering;
            // Fewer than five intervals give percentiles that mean nothing, so nothing is logged.
            if (_all.Count < 5) return;
            var all = _all.ToArray(); Array.Sort(all);
            // P10 of the intervals stands in for the refresh period; anything over 1.5 times that counts as slow.
            var nominal = Pct(all, 0.10);
            var slow = nominal * 1.5;
            var sb = new System.Text.StringBuilder();
            sb.Append($"frames session#{_id}: refresh≈{nominal:0.0} ms ({1000 / Math.Max(1.0, nominal):0} Hz), slow = >{slow:0.0} ms");
            foreach (var kv in _by.OrderByDescending(k => k.Value.Count))
            {
                var v = kv.Value.ToArray(); Array.Sort(v);
                var n = 0; foreach (var x in v) if (x > slow) n++;
                sb.Append($" | {kv.Key}: n={v.Length} p50={Pct(v, .5):0.0} p95={Pct(v, .95):0.0} max={v[^1]:0.0} slow={n}");
            }
            PerfAsync.Log(sb.ToString());
        }

        static double Pct(double[] sorted, double q)
        {
            if (sorted.Length == 0) return 0;
            // Nearest-rank on a 0-based index: with 20 values, q = 0.95 gives index round(18.05) =
            // 18.
            var i = (int)Math.Round(q * (sorted.Length - 1));
            return sorted[Math.Max(0, Math.Min(sorted.Length - 1, i))];
        }
    }
}
