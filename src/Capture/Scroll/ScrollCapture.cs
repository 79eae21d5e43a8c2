/*
 * Runs one scrolling-capture session on the UI thread: Start checks the region, creates the
 * worker, the frame and the HUD, and then starts the worker after a short delay. Worker callbacks
 * arrive on another thread and are posted to the dispatcher. Each one carries the session id it
 * was created with, so it is dropped once Cancel or Fail has bumped _session. Stop, Cancel, Ended
 * and Fail move the state machine back to Idle through CloseUi and Reset. Ended hands any finished
 * image to Deliver, which copies it, opens the preview and saves it on a separate STA thread.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OldSnap.Core;
using OldSnap.Record;
using OldSnap.UI;

namespace OldSnap.Capture.Scroll;

/// <summary>滚动截图（长截图）的总入口。
/// 做法：你圈一块区域，程序在那块区域里往下滚，把新出来的那一段拼上去。中途按 Enter 停下拿成品，按 Esc 就算了。
/// </summary>
public static class ScrollCapture
{
    /// <summary>图长到这么高就自动停。</summary>
    public static int MaxHeight = 30_000;

    /// <summary>
    /// Start moves Idle to Running, Stop moves Running to Finishing, and Reset returns to Idle from
    /// Ended, Cancel or Fail; IsRunning is true in both Running and Finishing.
    /// </summary>
    private enum State { Idle, Running, Finishing }
    private static State _state = State.Idle;

    // SessionId 守卫：Cancel/Fail 之后工作线程迟到的回调不再生效，
    // 每个回调先核 id。
    private static int _session;
    private static ScrollWorker? _worker;
    private static RecordFrame? _frame;
    private static ScrollHud? _hud;
    private static DispatcherTimer? _keyPoll;
    /// <summary>
    /// These are the previous-tick key states, so only a change from up to down counts as a press.
    /// </summary>
    private static bool _escDown, _enterDown;

    public static bool IsRunning => _state != State.Idle;

    public static void Start(Int32Rect regionPhysical)
    {
        if (_state != State.Idle) return;
        if (App.UpdateLock) return;   // 正在更新，不开始
        try
        {
            var r = regionPhysical;
            // Sizes are physical pixels; a 79 × 500 area is rejected here.
            if (r.Width < 80 || r.Height < 100)
            {
                ToastHost.Show(Lang.T("区域太小", "Area too small"),
                    Lang.T("长截图至少要 80 × 100 像素", "Needs at least 80 × 100 px"), null, null, 0, ToastKind.Warning);
                return;
            }
            // Null here means the two corners fall on different screens, or the area is not fully
            // on any screen.
            var m = MonitorFor(r);
            if (m == null)
            {
                ToastHost.Show(Lang.T("长截图只能在一块屏幕里", "Keep it on one screen"),
                    Lang.T("选区跨了两块屏幕，缩到一块屏上再试", "The area spans two screens. Keep it on one and try again"), null, null, 0, ToastKind.Warning);
                return;
            }
            // State is set before any window is built, so a re-entrant Start returns at the guard;
            // the id taken here is what every later callback compares.
            _state = State.Running;
            int id = ++_session;
            var c = (Color)Application.Current.FindResource("AccentColor");
            // The thumbnail width grows with scale but never shrinks below 156: scale 1.5 gives
            // 234, and scale 0.8 stays 156.
            int thumbWidth = (int)Math.Round(156 * Math.Max(1, m.Scale));
            var worker = new ScrollWorker(r, m.Scale, MaxHeight, c, thumbWidth);
            _worker = worker;
            _frame = new RecordFrame(r, m.Scale);
            _frame.Show();
            _hud = new ScrollHud(r, _frame.Thick, m, ToggleAuto, Stop, Cancel);
            _hud.InitThumb(worker.ThumbInfo.Width, worker.ThumbInfo.Capacity);
            _hud.Show();
            worker.SetHud(_hud.Hwnd);
            // HUD 的快捷键注册失败就靠轮询查按键。
            if (!_hud.HotkeysOk) StartKeyPoll(id);
            // 下面几个回调会在工作线程上调
            RecordFrame.ExcludeFromCapture(ToastHost.Hwnd, true);
            var ui = Application.Current.Dispatcher;
            // These lambdas run on the worker thread and only post to the dispatcher; Auto also
            // requires Running, so the HUD's auto indicator stops changing once Finishing starts.
            worker.Height = h => ui.BeginInvoke(() => { if (id == _session) _hud?.SetSize(r.Width, h); });
            worker.Thumb = u => ui.BeginInvoke(() => { if (id == _session) _hud?.PushThumb(u); });
            worker.Auto = a => ui.BeginInvoke(() => { if (id == _session && _state == State.Running) _hud?.SetAuto(a); });
            worker.Ended = (end, bmp, seams, err) => ui.BeginInvoke(() => Ended(id, end, bmp, seams, err));
            // 鼠标不在选区里就挪到选区中间。
            var cur = Screens.Cursor();
            // Right and bottom edges are exclusive: with X=100 and Width=200, a cursor at x=300 is
            // outside.
            if (cur.X < r.X || cur.Y < r.Y || cur.X >= r.X + r.Width || cur.Y >= r.Y + r.Height)
                Native.SetCursorPos(r.X + r.Width / 2, r.Y + r.Height / 2);
            // 稍等一下再开始，让框子先画上。
            var delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
            delay.Tick += (_, _) =>
            {
                delay.Stop();
                // If Cancel or Fail ran during the 160 ms wait, the session id has moved on and
                // the worker is never started.
                if (id != _session || _state == State.Idle) return;    // 等待期间被取消了，别起来
                try { worker.Start(); }
                catch (Exception ex) { Fail(id, ex); }
            };
            delay.Start();
        }
        catch (Exception ex) { Fail(_session, ex); }
    }

    /// <summary>结束并拼图。只能从 Running 进；Finishing 里再调无视。</summary>
    public static void Stop()
    {
        // A second Stop during Finishing is ignored, so Finish is requested only once.
        if (_state != State.Running) return;
        _state = State.Finishing;
        _hud?.SetStatus(Lang.T("正在拼图…", "Building the image…"));
        _worker?.Finish();
    }

    /// <summary>随时取消：不做拼图，清掉屏幕上的框和浮条。</summary>
    public static void Cancel()
    {
        if (_state == State.Idle) return;
        // The worker is read before Reset clears it, and the session is bumped first, so an Ended
        // posted by that worker is ignored and only this toast appears.
        var w = _worker;
        _session++;
        w?.Cancel();
        CloseUi(animated: true);
        Reset();
        ToastHost.Show(Lang.T("已取消长截图", "Scrolling capture cancelled"), null, null, null, 0, ToastKind.Info);
    }

    /// <summary>切换自动滚动。</summary>
    public static void ToggleAuto()
    {
        if (_state != State.Running || _worker == null) return;
        _worker.AutoWanted = !_worker.AutoWanted;
        // Turning auto off updates the HUD at once; turning it on leaves the indicator to the
        // worker's Auto callback.
        if (!_worker.AutoWanted) _hud?.SetAuto(AutoState.Off);
    }

    private static void Ended(int id, ScrollEnd end, BitmapSource? bmp, int seams, Exception? err)
    {
        if (id != _session) return;
        CloseUi(animated: true);
        Reset();
        // Cancelled and NoScroll end here, and so does Error without a bitmap; Error with a bitmap
        // and every other end fall through to Deliver, with a MaxHeight end flagged.
        switch (end)
        {
            case ScrollEnd.Cancelled:
                return;
            case ScrollEnd.NoScroll:
                ToastHost.Show(Lang.T("这里滚不动", "This area doesn't scroll"),
                    Lang.T("区域里的内容没有动，换个能滚的地方再试", "Nothing moved. Try an area that scrolls"), null, null, 0, ToastKind.Warning);
                return;
            case ScrollEnd.Error:
                Log(err);
                if (bmp == null)
                {
                    ToastHost.Show(Lang.T("长截图出错，已停止", "Scrolling capture failed"),
                        Short(err), null, null, 0, ToastKind.Auto);
                    return;
                }
                break;   // 出过一帧——带着能拼的部分出结果
        }
        if (bmp == null) return;
        Deliver(bmp, seams, end == ScrollEnd.MaxHeight);
    }

    private static void Deliver(BitmapSource bmp, int seams, bool hitMax)
    {
        int w = bmp.PixelWidth, h = bmp.PixelHeight;
        bool copied = false;
        // A failed copy is logged and leaves copied false, so the header drops the word "copied".
        try { copied = Output.Copy(bmp); } catch (Exception ex) { Log(ex); }
        string note = "";
        // With seams = 3, the English note becomes " · 3 parts didn't line up".
        if (seams == 1) note += Lang.T(" · 有一段没对齐", " · One part didn't line up");
        else if (seams > 1) note += Lang.T($" · 有 {seams} 段没对齐", $" · {seams} parts didn't line up");
        if (hitMax) note += Lang.T($" · 到 {MaxHeight} px 上限了", $" · Hit the {MaxHeight} px limit");
        try { ScrollResultWindow.Open(bmp, seams, hitMax); } catch (Exception ex) { Log(ex); }
        string header = copied
            ? Lang.T($"长截图 {w} × {h} 已复制", $"Scrolling capture {w} × {h} copied")
            : Lang.T($"长截图 {w} × {h}", $"Scrolling capture {w} × {h}");
        // When AskEachTime is set, nothing is saved automatically; the preview window's Save
        // button handles it.
        if (Output.AskEachTime)
        {
            ToastHost.Show(header, Lang.T("在预览窗口里点「保存」选位置", "Click Save in the preview to choose where") + note, null, null, 0, ToastKind.Success);
            return;
        }
        // The continuation runs on a pool thread and posts back to the dispatcher; a null path is
        // treated the same as a fault, and t.Result is read only after both are ruled out.
        _ = RunSta(() => Output.Save(bmp, null)).ContinueWith(t =>
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                if (t.IsFaulted || t.Result == null)
                {
                    Log(t.Exception?.GetBaseException());
                    ToastHost.Show(header, Lang.T("没能存进截图文件夹，可以在预览窗口里点「保存」换个地方", "Couldn't save to the folder. Use Save in the preview to pick another place") + note, null, null, 0, ToastKind.Warning);
                    return;
                }
                string path = t.Result;
                ScrollResultWindow.SavedTo(bmp, path);
                ToastHost.Show(header, Path.GetFileName(path) + note, () => Theme.OpenFolder(null, path), null, 0, ToastKind.Success);
            }));
    }

    // Output.Save() 放到单独的 STA 线程上跑。
    private static Task<string?> RunSta(Func<string?> f)
    {
        var tcs = new TaskCompletionSource<string?>();
        // Any exception from f is stored in the task instead of ending the thread.
        var th = new Thread(() => { try { tcs.SetResult(f()); } catch (Exception ex) { tcs.SetException(ex); } })
            { IsBackground = true, Name = "OldSnap.ScrollSave" };
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        return tcs.Task;
    }

    private static void Fail(int id, Exception ex)
    {
        // Fail repeats Cancel's teardown, but closes without animation and wraps each step, so a
        // failing step cannot stop Reset from running.
        if (id != _session) return;
        Log(ex);
        _session++;
        try { _worker?.Cancel(); } catch { }
        try { CloseUi(false); } catch { }
        Reset();
        try { ToastHost.Show(Lang.T("长截图出错，已停止", "Scrolling capture failed"), Short(ex), null, null, 0, ToastKind.Auto); } catch { }
    }

    // ---------- HUD 没把快捷键钉住时由这里顶上 ----------
    private static void StartKeyPoll(int id)
    {
        // Starting both flags as down means a key that is already held when polling begins is not
        // read as a new press.
        _escDown = _enterDown = true;
        _keyPoll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _keyPoll.Tick += (_, _) =>
        {
            // The timer stops itself once its session has ended.
            if (id != _session || _state == State.Idle) { _keyPoll?.Stop(); return; }
            bool esc = (Native.GetAsyncKeyState(0x1B) & 0x8000) != 0;     // Esc
            bool enter = (Native.GetAsyncKeyState(0x0D) & 0x8000) != 0;   // Enter
            // If Esc and Enter go down on the same tick, Esc wins and the capture is cancelled.
            if (esc && !_escDown) Cancel();
            else if (enter && !_enterDown) Stop();
            _escDown = esc; _enterDown = enter;
        };
        _keyPoll.Start();
    }

    // ---------- 收场 ----------
    private static void CloseUi(bool animated)
    {
        try { _keyPoll?.Stop(); } catch { }
        _keyPoll = null;
        var f = _frame; var h = _hud;
        // The fields are cleared before closing, so nothing reaches a window that is half closed;
        // if an animated Close throws, CloseNow is tried.
        _frame = null; _hud = null;
        try { if (animated) f?.Close(); else f?.CloseNow(); } catch { try { f?.CloseNow(); } catch { } }
        try { if (animated) h?.Close(); else h?.CloseNow(); } catch { try { h?.CloseNow(); } catch { } }
    }

    private static void Reset()
    {
        _worker = null;
        _state = State.Idle;
        // This undoes the capture exclusion that Start set on the toast window.
        RecordFrame.ExcludeFromCapture(ToastHost.Hwnd, false);
    }

    /// <summary>整块选区必须落在同一块屏上，否则返回 null。</summary>
    private static MonitorInfo? MonitorFor(Int32Rect r)
    {
        foreach (var m in Screens.All())
            if (m.Contains(r.X, r.Y) && m.Contains(r.X + r.Width - 1, r.Y + r.Height - 1)) return m;
        return null;
    }

    // ---------- 小工具 ----------
    private static string Short(Exception? ex)
    {
        string s = (ex?.Message ?? Lang.T("未知错误", "Unknown error")).Replace("\r", " ").Replace("\n", " ").Trim();
        // Line breaks become spaces, and text longer than 90 characters is cut to 90 plus an
        // ellipsis.
        return s.Length > 90 ? s[..90] + "…" : s;
    }

    internal static void Log(Exception? ex)
    {
        if (ex == null) return;
        try
        {
            // Any failure to write the log is swallowed, so logging never throws into the capture
            // path.
            Directory.CreateDirectory(AppSettings.Dir);
            File.AppendAllText(Path.Combine(AppSettings.Dir, "crash.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 长截图: {ex}\n\n");
        }
        catch { }
    }
}
