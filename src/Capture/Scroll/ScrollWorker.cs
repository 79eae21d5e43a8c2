using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OldSnap.Core;
using static OldSnap.Core.Native;

namespace OldSnap.Capture.Scroll;

// One finished piece of the minimap: rows [Y, Y+Rows) of the bitmap are replaced by Data.
internal sealed class ThumbUpdate
{
    public int Y;
    public int Rows;
    public byte[] Data;   // Rows x Width x 4 BGRA, alpha always 255
    public int Shown;     // thumbnail rows filled so far
}

// The minimap bitmap and the maths that turns source rows into thumbnail rows.
//
// The thumbnail is scaled down to the requested width, and its height is capped at
// 8192 rows however tall the capture grows.
internal sealed class ScrollThumb
{
    public readonly int Width, Capacity;
    private readonly int _srcW, _srcH;
    private readonly double _k;                 // thumbnail rows per source pixel
    private readonly int[] _x0, _x1;            // per-thumb-column source range

    private readonly List<int> _starts = new();
    private int _done;                          // thumbnail rows filled
    private int _srcRows;                       // source rows behind those thumbnail rows
    private int[] _acc;                         // Width*3, kept between rows so reuse doesn't churn the heap

    private sealed class RowRef { public byte[] Arr; public int Off; }
    private readonly RowRef _row = new();

    public ScrollThumb(int srcW, int srcH, int maxHeight, int thumbWidth)
    {
        _srcW = srcW; _srcH = srcH;
        // The scale is the smaller of the width fit and the 8192-row cap, and never above 1. A
        // 1000 x 700 region at width 200 with maxHeight 60000 gives k = min(0.2, 0.1365) = 0.1365.
        double k = Math.Min(1.0, Math.Min((double)thumbWidth / srcW, 8192d / Math.Max(srcH, maxHeight)));
        _k = k;
        Width = Math.Max(1, (int)Math.Round(srcW * k));
        // Two spare rows absorb the rounding in the row projection.
        Capacity = Math.Max(1, (int)Math.Ceiling(Math.Max(srcH, maxHeight) * k) + 2);
        _x0 = new int[Width]; _x1 = new int[Width];
        for (int x = 0; x < Width; x++)
        {
            // Each thumbnail column averages source columns [x/k, (x+1)/k), clamped to at least
            // one column so the divisor in RowFrom is never zero; at k = 0.5, column 3 covers
            // source columns 6 and 7.
            _x0[x] = Math.Min(srcW - 1, (int)(x / k));
            _x1[x] = Math.Max(_x0[x] + 1, Math.Min(srcW, (int)((x + 1) / k)));
        }
    }

    // First front frame: scaled down as a whole. Clamped to the bitmap's capacity so
    // the small rounding in the projection math can never ask for a row that is not
    // there.
    public ThumbUpdate FromFrame(Stitcher st)
    {
        var src = st.Reference; if (src == null) return null;
        // FromFrame truncates while Capacity rounds up, so the first frame alone never fills the
        // bitmap, and later rows from Update continue from _done, which starts at zero.
        int rows = Math.Min(Capacity, Math.Max(1, (int)(_srcH * _k)));
        var data = new byte[rows * Width * 4];
        for (int y = 0; y < rows; y++)
        {
            int ys0 = (int)(y / _k);
            int ys1 = Math.Max(ys0 + 1, Math.Min(_srcH, (int)((y + 1) / _k)));
            RowFrom(data, y, (int yy, RowRef row) => { row.Arr = src; row.Off = yy * _srcW * 4; }, ys0, ys1);
        }
        return new ThumbUpdate { Y = 0, Rows = rows, Data = data, Shown = rows };
    }

    // Everything that has become certain since the last call. Normally that is a few
    // rows off the end - the stitcher only adds near the seam - so this is cheap.
    public ThumbUpdate Update(Stitcher st)
    {
        var chunks = st.Chunks;
        // New chunks get their start row from the rows counted before them.
        while (_starts.Count < chunks.Count)
        {
            _starts.Add(_srcRows);
            _srcRows += chunks[_starts.Count - 1].Rows;
        }

        int y0 = _done;
        var rows = new List<byte[]>();

        for (int y = _done; y < Capacity; y++)
        {
            int ys0 = (int)(y / _k), ys1 = Math.Max(ys0 + 1, (int)((y + 1) / _k));
            // Thumbnail row y averages source rows [y/k, (y+1)/k); with k = 0.25, row 10 needs
            // rows 40..43, so it waits until all four are in chunks and is never redrawn
            // afterwards.
            if (ys1 > _srcRows) break;                    // touches a source row not decided yet
            var row = new byte[Width * 4];
            RowFrom(row, 0, (int yy, RowRef r) => Locate(chunks, yy, r), ys0, ys1);
            rows.Add(row);
        }
        if (rows.Count == 0) return null;

        // _done only moves forward, so rows already sent are never sent again; FromFrame does not
        // advance it.
        _done = y0 + rows.Count;

        var data = new byte[rows.Count * Width * 4];
        for (int i = 0; i < rows.Count; i++)
            Buffer.BlockCopy(rows[i], 0, data, i * Width * 4, Width * 4);

        return new ThumbUpdate { Y = y0, Rows = rows.Count, Data = data, Shown = _done };
    }

    private void Locate(IReadOnlyList<Stitcher.Chunk> chunks, int y, RowRef row)
    {
        // Binary search over _starts: a linear scan would make this quadratic once
        // the list holds the few thousand chunks a tall capture produces.
        int lo = 0, hi = _starts.Count - 1;
        // This finds the last chunk whose start is at or below y. Rounding up the midpoint keeps
        // lo moving when hi = lo + 1, so the loop always ends.
        while (lo < hi)
        {
            int m = (lo + hi + 1) / 2;
            if (_starts[m] <= y) lo = m; else hi = m - 1;
        }
        row.Arr = chunks[lo].Data;
        row.Off = (y - _starts[lo]) * _srcW * 4;
    }

    private void RowFrom(byte[] dst, int r, Action<int, RowRef> fetch, int y0, int y1)
    {
        if (_acc == null) _acc = new int[Width * 3];
        // _acc is shared, so RowFrom must not run on two threads at once; only the worker thread
        // calls it.
        Array.Clear(_acc, 0, _acc.Length);
        int n = 0;
        for (int y = y0; y < y1; y++)
        {
            fetch(y, _row);
            var p = _row.Arr;
            int off = _row.Off;
            for (int x = 0; x < Width; x++)
            {
                int b = 0, g = 0, rr = 0;
                for (int i = _x0[x], e = _x1[x]; i < e; i++)
                {
                    int j = off + i * 4;
                    b += p[j]; g += p[j + 1]; rr += p[j + 2];
                }
                int span = _x1[x] - _x0[x];
                // Each column is averaged before it is added, which keeps the sums small; integer
                // division drops up to span - 1 from each channel.
                _acc[x * 3] += b / span; _acc[x * 3 + 1] += g / span; _acc[x * 3 + 2] += rr / span;
            }
            n++;
        }
        // An empty row range leaves _acc cleared, so the output row is black with alpha 255
        // instead of a division by zero.
        if (n == 0) n = 1;
        int o = r * Width * 4;
        for (int x = 0; x < Width; x++)
        {
            dst[o + x * 4] = (byte)(_acc[x * 3] / n);
            dst[o + x * 4 + 1] = (byte)(_acc[x * 3 + 1] / n);
            dst[o + x * 4 + 2] = (byte)(_acc[x * 3 + 2] / n);
            dst[o + x * 4 + 3] = 255;
        }
    }
}

// Owns the frame loop on a background thread: grab, stitch, report progress.
// The dialog and the annotator are notified through callbacks that are invoked
// on this worker thread.
internal sealed class ScrollWorker
{
    private const int PollMs = 45;     // cursor-still watch
    private const int SettleStepMs = 35;
    private const int SettleMaxMs = 750;
    private const int IdleResumeMs = 600;  // cursor must rest this long before auto-scrolling again
    private const int RetryMs = 220;
    private const int StallSteps = 3;

    private readonly Int32Rect _r;
    private readonly int _maxHeight;
    private readonly System.Windows.Media.Color _accent;
    private readonly Stitcher _st;
    private readonly ScrollThumb _thumb;
    private Thread _thread;

    private volatile bool _finish;
    private volatile bool _cancel;
    private volatile IntPtr _hud;          // dialog window: its own moves must not count as the user's
    private POINT _lastCursor;

    public System.Action<int> Height;
    public System.Action<ThumbUpdate> Thumb;
    public System.Action<AutoState> Auto;
    public System.Action<ScrollEnd, BitmapSource, int, Exception> Ended;

    public int Width => _r.Width;
    public ScrollThumb ThumbInfo => _thumb;
    private volatile bool _autoWanted = true;
    private long _lastMoveMs = -100000;
    private readonly Stopwatch _clock = Stopwatch.StartNew();   // real time, not sleeps scaled by step size
    private long Now => _clock.ElapsedMilliseconds;
    private int _lastTriedHash;

    public ScrollWorker(Int32Rect region, double scale, int maxHeight, System.Windows.Media.Color accent, int thumbWidth)
    {
        _r = region;
        _maxHeight = maxHeight;
        _accent = accent;
        _st = new Stitcher(region.Width, region.Height, scale, maxHeight);
        _thumb = new ScrollThumb(region.Width, region.Height, maxHeight, thumbWidth);
    }

    public bool AutoWanted { get => _autoWanted; set => _autoWanted = value; }
    private AutoState _autoState = (AutoState)(-1);

    public void Finish() => _finish = true;
    public void Cancel() => _cancel = true;
    public void SetHud(IntPtr hwnd) => _hud = hwnd;

    public void Start()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "OldSnap.ScrollCapture" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    private void Run()
    {
        ScrollNative.Grabber grab = null;
        byte[] img = null;
        byte[] scratch;
        var end = ScrollEnd.User;
        Exception error = null;
        try
        {
            grab = new ScrollNative.Grabber(_r.X, _r.Y, _r.Width, _r.Height);
            int bytes = grab.Bytes;
            img = new byte[bytes];
            scratch = new byte[bytes];

            bool cached = false;
            GetCursorPos(out _lastCursor);

            // First frame, and also the scene-change reference: two grabs a moment apart.
            if (!grab.Grab(scratch)) throw new InvalidOperationException("BitBlt failed");
            Thread.Sleep(SettleStepMs);
            if (!grab.Grab(img)) throw new InvalidOperationException("BitBlt failed");
            int firstDy;
            byte[] firstAccepted;
            // scratch, the earlier of the two grabs, is passed as the still reference. If the page
            // was still moving, the two will differ.
            _st.Add(img, null, scratch, false, out firstDy, out firstAccepted);
            // The stitcher keeps the buffer it accepts, so the worker must not write into it
            // again.
            img = null;
            int lastHash = 0;
            PostThumb(first: true);

            int typicalDy = 0;
            bool cursorWasAtEdge = false;
            int multiplier = 1;
            int scrolled = 0, lowRun = 0, cappedSteps = 0;
            bool lowTopRow = false;
            int failRun = 0;

            while (true)
            {
                if (_cancel) { end = ScrollEnd.Cancelled; break; }
                if (_finish) { end = ScrollEnd.User; break; }
                if (_st.Full) { end = ScrollEnd.MaxHeight; break; }

                // Fresh per step: the stitcher keeps each frame it accepts, so this buffer is done with.
                if (img == null) img = new byte[grab.Bytes];

                var want = CurrentAutoState();
                SetAuto(want);

                if (want == AutoState.Running)
                {
                    // If the wheel cannot be sent, auto mode turns off for good and the loop falls
                    // back to watching.
                    if (!ScrollNative.Wheel(multiplier)) { _autoWanted = false; continue; }
                    long t0 = Now;
                    // Settle and the retry below reuse scratch, so it no longer holds the frame
                    // that lastHash describes.
                    cached = false;
                    bool hasStill;
                    if (!Settle(grab, ref img, ref scratch, out hasStill, ref lastHash, t0))
                    {
                        // BitBlt failing is either a mode switch, UAC over the screen,
                        // or a window that closed mid-capture. Retry a few times, then
                        // give up rather than spin on every step forever.
                        if (++failRun >= 10) throw new InvalidOperationException("BitBlt failed");
                        Thread.Sleep(100); continue;
                    }
                    failRun = 0;
                    if (_cancel || _finish) continue;

                    // The expected shift is the learned per-notch distance times the current notch
                    // count; nothing is expected until one step has been appended.
                    int? expected = typicalDy > 0 ? typicalDy * multiplier : null;
                    int alignedDy;
                    byte[] accepted;
                    var r = _st.Add(img, expected, hasStill ? scratch : null, cursorWasAtEdge, out alignedDy, out accepted);

                    if (r == Stitcher.Result.Failed)
                    {
                        // Often the capture read was caught mid-scroll. One more grab, a
                        // beat later, before treating the step as a stall.
                        Thread.Sleep(RetryMs);
                        // After the swap, scratch holds the frame that failed and img takes the
                        // new grab, so the retry compares a frame taken a beat later against it.
                        Swap(ref img, ref scratch);
                        if (!grab.Grab(img)) continue;
                        lastHash = QuickHash(img);
                        r = _st.Add(img, expected, scratch, cursorWasAtEdge, out alignedDy, out accepted);
                        // A frame the stitcher has already seen is a scroll back, not new content,
                        // so it counts toward the stall and is not added as a seam.
                        if (r == Stitcher.Result.Failed && _st.SeenBefore()) r = Stitcher.Result.Behind;
                        if (r == Stitcher.Result.Failed)
                        {
                            _st.AddSeam(img, scratch, _accent, out accepted);
                            img = accepted; cappedSteps = 0; PostThumb(first: false); continue;
                        }
                    }

                    if (r == Stitcher.Result.Appended)
                    {
                        img = accepted; scrolled++; cappedSteps = 0;
                        // An exact match with the predicted shift is passed to the next Add as the
                        // fourth argument.
                        cursorWasAtEdge = expected.HasValue && alignedDy == expected.Value;

                        // Track the real distance per wheel notch. Applications differ by
                        // several lines at the same Settings value, so a fixed Settings
                        // value over-scrolls or stalls depending on the program. Scaling
                        // it by what a step actually moved keeps every step at roughly the
                        // same real distance - comfortably inside the overlap even in apps
                        // that jump a long way per notch.
                        int perNotch = Math.Max(1, (int)Math.Round(alignedDy / (double)multiplier));
                        // This is a weighted running average: the old value counts 2/3 and the new
                        // one 1/3. For example, 90 and 120 give 100.
                        typicalDy = typicalDy == 0 ? perNotch : (typicalDy * 2 + perNotch) / 3;
                        // Leave room: a frame can be small, and the multiplier must never outrun the overlap it needs.
                        int room = (int)Math.Round(_st.Body * 0.35 / typicalDy);
                        multiplier = Math.Max(1, Math.Min(Math.Min(8, multiplier * 2), room));
                        PostThumb(first: false);
                        continue;
                    }
                    if (r == Stitcher.Result.NoChange || r == Stitcher.Result.Behind) cappedSteps++;
                    // Three steps in a row without new content end the capture. It counts as
                    // NoScroll only if nothing was appended and no seam was added.
                    if (cappedSteps >= StallSteps)
                    {
                        end = scrolled == 0 && _st.Seams == 0 ? ScrollEnd.NoScroll : ScrollEnd.Ended;
                        break;
                    }
                    continue;
                }

                // Not scrolling. Watch, so a hand on the wheel or the mouse is taken as control.
                Thread.Sleep(PollMs);
                if (!grab.Grab(img))
                {
                    if (++failRun < 40) continue;    // see the note on the auto path above
                    throw new InvalidOperationException("BitBlt failed");
                }
                failRun = 0;
                int hash = QuickHash(img);
                // This is only true when the previous grab was kept in scratch as the reference,
                // so the two frames being compared are the same ones whose hash was compared.
                bool sameAsBefore = hash == lastHash && cached;
                lastHash = hash;

                // A frame whose hash was just tried, or that Settle left behind, is skipped. The
                // exception is after a failure where the picture is still unchanged, which is how
                // lowRun can climb toward a seam.
                if (hash == _lastTriedHash && !(lowTopRow && sameAsBefore))
                {
                    // Swapping makes this frame the reference for the next poll, and cached
                    // records that scratch now holds it.
                    Swap(ref img, ref scratch);    // it is the reference
                    cached = true;
                    continue;
                }
                _lastTriedHash = hash;

                int askDy;
                byte[] askImg;
                var r2 = _st.Add(img, null, sameAsBefore ? scratch : null, false, out askDy, out askImg);
                if (r2 == Stitcher.Result.Appended)
                {
                    img = askImg; cached = false;
                    scrolled++;   // a manual scroll counts as scrolling too
                    lowRun = 0; lowTopRow = false; cappedSteps = 0;
                    PostThumb(first: false);
                    continue;
                }
                if (r2 == Stitcher.Result.Failed)
                {
                    lowTopRow = true;
                    // The cached reference is already behind, so this is not a frame to keep.
                    if (sameAsBefore && _st.SeenBefore()) { lowRun = 0; lowTopRow = false; }
                    else if (sameAsBefore)
                    {
                        // Twice, before taking a seam: any page that redraws without
                        // moving can look like this once.
                        if (++lowRun >= 2)
                        {
                            _st.AddSeam(img, scratch, _accent, out askImg);
                            img = askImg; cached = false; lowRun = 0; lowTopRow = false;
                            PostThumb(first: false); continue;
                        }
                        Thread.Sleep(RetryMs);
                    }
                }
                else { lowRun = 0; lowTopRow = false; }
                // A frame that was not appended becomes the reference; scratch is overwritten by
                // the next grab.
                Swap(ref img, ref scratch);
                cached = true;
            }
        }
        catch (Exception ex)
        {
            error = ex;
            end = ScrollEnd.Error;
        }
        finally
        {
            try { grab?.Dispose(); } catch (Exception) { /* the worst it leaks is a GDI handle */ }
        }

        BitmapSource image = null;
        try
        {
            // Cancelled and NoScroll captures produce no image, but MaxHeight, User, Ended and
            // Error still build whatever was stitched.
            if (end != ScrollEnd.Cancelled && end != ScrollEnd.NoScroll && _st.HasFrame)
                image = _st.Build();
        }
        catch (Exception ex)
        {
            error ??= ex;
            end = ScrollEnd.Error;
        }

        // Seams is read before Release, and Ended is invoked after it, so the handler gets only
        // the built image and counts, not stitcher state.
        int seams = _st.Seams;
        _st.Release();

        try { Ended?.Invoke(end, image, seams, error); } catch (Exception) { /* the window may already be closed */ }
    }

    private static void Swap(ref byte[] x, ref byte[] y) { var t = x; x = y; y = t; }

    // Wait for scrolling to stop, returning the last frame grabbed in 'a'.
    // 'still' holds the frame grabbed on the step before: when they match, the content
    // did not move between them. The two buffers are swapped on each grab, so either
    // array may end up in either reference.
    private bool Settle(ScrollNative.Grabber grab, ref byte[] a, ref byte[] still, out bool hasStill, ref int lastHash, long t0)
    {
        int hash = lastHash;
        int sameCount = 0, n = 0;
        hasStill = false;
        do
        {
            Thread.Sleep(SettleStepMs);
            TrackCursor();
            // The swap starts on the second grab, so 'still' keeps the caller's previous frame
            // until the first new grab lands in 'a'.
            if (n > 0) Swap(ref a, ref still);
            if (!grab.Grab(a)) return false;
            n++;
            hasStill = n >= 2;
            int h = QuickHash(a);
            // A match counts only after 60 ms and the loop stops only after 90 ms, so a slow
            // scroll that has not started yet is not taken as settled. It gives up at 750 ms
            // either way.
            if (h == hash && Now - t0 >= 60) sameCount++; else sameCount = 0;
            hash = h;
            if (sameCount >= 1 && Now - t0 >= 90) break;
        } while (Now - t0 < SettleMaxMs && !_cancel && !_finish);
        lastHash = hash;
        // This frame is marked as already tried, so the watch path does not stitch it a second
        // time.
        _lastTriedHash = hash;
        return true;
    }

    // Hashes a sample grid of roughly 160 x 120 pixels; good enough to detect any change.
    private int QuickHash(byte[] px)
    {
        int w = _r.Width, h = _r.Height, stride = w * 4;
        int hash = unchecked((int)2166136261);
        // Sampling uses integer steps, so a region smaller than 160 x 120 is hashed at every
        // pixel; alpha is ignored.
        int step = Math.Max(1, w / 160);
        int rows = Math.Max(1, h / 120);
        for (int y = 0; y < h; y += rows)
        {
            int row = y * stride;
            for (int x = 0; x < w; x += step)
            {
                int i = row + x * 4;
                hash = (hash ^ (px[i] | (px[i + 1] << 8) | (px[i + 2] << 16))) * 16777619;
            }
        }
        return hash;
    }

    private void TrackCursor()
    {
        if (!GetCursorPos(out POINT p)) return;
        if (p.X != _lastCursor.X || p.Y != _lastCursor.Y) { _lastCursor = p; _lastMoveMs = Now; }
    }

    private AutoState CurrentAutoState()
    {
        TrackCursor();
        if (!_autoWanted) return AutoState.Off;
        var p = _lastCursor;
        // The cursor over the dialog counts as outside, so moving the dialog or clicking it never
        // starts auto-scroll.
        if (p.X < _r.X || p.Y < _r.Y || p.X >= _r.X + _r.Width || p.Y >= _r.Y + _r.Height || OverHud(p))
            return AutoState.MouseOutside;
        // Any cursor motion within the last 600 ms holds auto-scroll off, and TrackCursor inside
        // Settle keeps that time current.
        if (Now - _lastMoveMs < IdleResumeMs) return AutoState.UserMoving;
        return AutoState.Running;
    }

    private bool OverHud(POINT p)
    {
        nint h = _hud;
        if (h == IntPtr.Zero) return false;
        if (!GetWindowRect(h, out RECT rc)) return false;
        return p.X >= rc.Left && p.X < rc.Right && p.Y >= rc.Top && p.Y < rc.Bottom;
    }

    private void SetAuto(AutoState s)
    {
        // The callback fires only when the state changes. The -1 start value guarantees the first
        // call always fires.
        if (s == _autoState) return;
        _autoState = s;
        try { Auto?.Invoke(s); } catch (Exception) { /* the dialog may already be closed */ }
    }

    private void PostThumb(bool first)
    {
        try
        {
            var t = first ? _thumb.FromFrame(_st) : _thumb.Update(_st);
            if (t != null) Thumb?.Invoke(t);
            Height?.Invoke(_st.TotalHeight);
        }
        catch (Exception) { /* the dialog may already be closed */ }
    }
}
