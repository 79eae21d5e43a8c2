/*
 * Runs screen recording as a static state machine. Start checks the request, and StartAsync sizes
 * the region, picks MP4 or GIF and prepares the encoder. It then builds a FrameGrabber whose queue
 * feeds either the MP4 writer or a dedicated GIF thread, and shows the frame and bar windows plus
 * a 200 ms timer. Stop, Cancel and Fail copy the live objects into locals, clear the shared fields
 * and finish or tear down on a pool task. _session invalidates stale callbacks, _saving keeps
 * IsBusy true while a save is pending, and Stage writes a state file that the next launch reads in
 * CheckLastRun.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using OldSnap.Core;
using OldSnap.Core.Gpu;
using OldSnap.UI;

namespace OldSnap.Record
{
    /// <summary>屏幕录制的状态机。大致流程：MP4 先准备编码器（不可用时回落到 GIF）→显示边框与工具条→启动采集→开录。GIF 直接录。
    ///
    /// 录制文件写在录制目录（每次询问时为临时文件夹），停止后再决定去向；
    /// 出错时尽量把已录的部分整理为一段可提供给用户的录制。</summary>
    public static class Recorder
    {
        /// <summary>
        /// Idle goes to Preparing in Start, then to Recording at the end of StartAsync, then to
        /// Finishing in Stop; Finished, Cancel and Fail return to Idle through Reset or EnterIdle.
        /// </summary>
        enum State { Idle, Preparing, Recording, Finishing }

        // 状态回到空闲时触发。
        internal static event Action RecordingEnded;

        static State _state = State.Idle;
        /// <summary>
        /// StartAsync, its tick handler and Stop capture this value as id. Cancel and Fail
        /// increment it, so any continuation or tick holding an older id returns without touching
        /// shared fields.
        /// </summary>
        static int _session;                          // 每次 Start 加一；忽然失败 / 取消时用它辨别额外的事件

        static FrameGrabber _grabber;
        static GifWriter _gif;
        static Mp4Writer _mp4;
        static Thread _gifThread;
        /// <summary>
        /// The GIF thread checks this for every frame. Once it is set, the remaining queued frames
        /// are still taken and returned, but they are not encoded.
        /// </summary>
        static volatile bool _gifCancel;
        /// <summary>
        /// Holds the first exception from the GIF thread. OnTick turns it into a Fail, and Stop
        /// rethrows it after joining the thread.
        /// </summary>
        static Exception _gifError;

        static RecordFrame _frame;
        static RecordBar _bar;
        static DispatcherTimer _tick;

        static string _path;
        static string _format;                        // 实际的格式（GIF 回落时可能和 Start 的参数不同）
        /// <summary>
        /// Stop sets this from the grabber's elapsed time. GifWriter.Finish and the Clock text in
        /// the result toasts use it afterwards.
        /// </summary>
        static TimeSpan _duration;
        /// <summary>
        /// Stop, Fail and SaveLeftover each increment this, and each path decrements it exactly
        /// once when its work ends.
        /// </summary>
        static int _saving;                           // > 0 表示有一次保存动作在进行
        /// <summary>
        /// Holds a TickCount64 value. OnTick compares it with the current count so that
        /// ResStats.Critical runs about once per second rather than on every 200 ms tick.
        /// </summary>
        static long _lastResCheck;
        static bool _autoStopped;                     // 这一段是不是被紧急止损收掉的

        /// <summary>
        /// True in Preparing, Recording and Finishing. Unlike IsBusy, it ignores a save that is
        /// still pending after the state has returned to Idle.
        /// </summary>
        public static bool IsRecording => _state != State.Idle;
        /// <summary>录制任一阶段 / 写文件 / 等用户选保存位置 时为真。</summary>
        public static bool IsBusy => _state != State.Idle || Volatile.Read(ref _saving) > 0;

        // ------------ 开始

        /// <summary>region 是物理屏幕坐标。非空闲或正在保存时忽略。</summary>
        public static void Start(Int32Rect regionPhysical, string format)
        {
            // A live session, a pending save or App.UpdateLock each reject the request silently,
            // with no toast.
            if (_state != State.Idle) return;
            if (Volatile.Read(ref _saving) > 0) return;
            if (App.UpdateLock)
            {
                return;
            }
            // The state moves to Preparing synchronously, before any await, so a repeated Start
            // arriving while StartAsync is still running is turned away by the first check.
            _state = State.Preparing;
            _path = null;
            _autoStopped = false;
            _lastResCheck = Environment.TickCount64;
            // The new session number ties this attempt's continuation and timer to it. The task is
            // discarded because StartAsync catches every exception and sends it to Fail.
            int id = ++_session;
            _ = StartAsync(id, regionPhysical, format);
        }

        static async Task StartAsync(int id, Int32Rect region, string format)
        {
            try
            {
                // Clipping can shrink the region. For example, x=-100 with width 300 on a desktop
                // that starts at 0 becomes x=0 with width 200.
                region = ClampToVirtual(region);
                if (region.Width < 16 || region.Height < 16)
                {
                    // No file or window exists yet, so going straight back to Idle is enough; this
                    // also raises RecordingEnded.
                    EnterIdle();
                    ToastHost.Show(Lang.T("录制区域太小", "Area too small"), Lang.T("至少要 16 × 16 像素", "At least 16 × 16 px"), null, null, 0, ToastKind.Warning);
                    return;
                }

                // Any value other than a case-insensitive "gif", including null, is treated as
                // MP4.
                format = string.Equals(format, "gif", StringComparison.OrdinalIgnoreCase) ? "gif" : "mp4";
                if (format == "mp4" && (region.Width < 64 || region.Height < 64))
                {
                    format = "gif";                   // MP4 不让小于 64，录个 GIF 不丢人且能用
                    ToastHost.Show(Lang.T("区域太小，改录 GIF", "Too small for MP4, recording GIF"), Lang.T("MP4 至少要 64 × 64 像素", "MP4 needs at least 64 × 64 px"), null, null, 0, ToastKind.Info);
                }

                // The DPI scale of the monitor holding the region's centre is passed on to the
                // grabber, the frame window and the bar.
                MonitorInfo mon = MonitorOf(region);
                // In ask-each-time mode the file is written to the temp folder and placed in
                // Finished; otherwise it goes straight into the save folder.
                string folder = Output.AskEachTime ? TempFolder : App.Settings.SaveFolder;
                Directory.CreateDirectory(folder);

                Mp4Writer mp4 = null;
                int outW = 0, outH = 0, fps = 0;
                string mp4Path = null;
                if (format == "mp4")
                {
                    // The rate is clamped to 5..60, so a setting of 90 records at 60 fps.
                    fps = Math.Max(5, Math.Min(60, App.Settings.RecordFps));
                    // The size is fitted inside 3840×2160 and forced even. For example, 5000×1000
                    // scales by min(0.768, 2.16) = 0.768 to 3840×768.
                    OutputSize(region, 3840, 2160, true, out outW, out outH);
                    mp4Path = NewPath(folder, "mp4");
                    _path = mp4Path;
                }

                try
                {
                    if (mp4Path != null)
                    {
                        // Both the constructor and PrepareAsync may throw; either failure lands in
                        // the catch below, which switches to GIF instead of failing the recording.
                        mp4 = new Mp4Writer(mp4Path, outW, outH, fps);
                        await mp4.PrepareAsync();
                    }
                }
                catch (Exception ex)
                {
                    // 这台机器的 Media Foundation 里没有可用的 H.264 编码器，或硬件编码器初始化失败。
                    // 不为"保存成 MP4"放弃录屏：回落到 GIF。
                    try { mp4?.Abort(); } catch { }
                    // The partly created MP4 file is removed. _path is cleared only if this
                    // attempt is still the current session.
                    mp4 = null;
                    TryDelete(mp4Path);
                    if (id == _session) _path = null;
                    Log(ex);
                    if (id == _session) ToastHost.Show(Lang.T("这台电脑录不了 MP4，改录 GIF", "MP4 isn't available here, recording GIF"), Short(ex), null, null, 0, ToastKind.Warning);
                    format = "gif";
                }

                // 编码器已经开着资源：若 await 期间被取消/超时，必须在这里自己关掉，别等
                // GC 的终结器（那时 Dispose 早已空转，编码器与临时文件要挂到进程退出）。
                if (id != _session || _state != State.Preparing)
                {
                    // Reached when Cancel bumped the session during the await. The file is deleted
                    // here only if a writer exists, because the fallback catch has already deleted
                    // it otherwise.
                    try { mp4?.Abort(); } catch { }
                    if (mp4 != null) TryDelete(mp4Path);
                    return;
                }

                // GIF 也写在录制目录里。每一帧的量化与转换在编码线程里做，停止后仍会完成；
                // 目标位置只在 Finished 里固定。
                if (format == "gif")
                {
                    // GIF is clamped to 2..15 fps and fitted inside 1920×1920 with no even-size
                    // rule. For example, 2560×1440 scales by 0.75 to 1920×1080.
                    fps = Math.Max(2, Math.Min(15, App.Settings.RecordFps));
                    OutputSize(region, 1920, 1920, false, out outW, out outH);
                    _path = NewPath(folder, "gif");
                }

                _format = format;
                _mp4 = mp4;
                // The accent colour's R, G and B values go to the grabber together with the cursor
                // and click settings.
                var c = Anim.Hex(App.Settings.Accent);
                _grabber = new FrameGrabber(region, outW, outH, fps, App.Settings.RecordCursor, App.Settings.RecordClicks,
                                            c.R, c.G, c.B, mon.Scale, true);

                if (format == "gif")
                {
                    _gif = new GifWriter(_path, outW, outH);
                    _gifCancel = false;
                    _gifError = null;
                    // The queue and writer are captured as locals so the thread keeps using them
                    // after Stop or Fail nulls the static fields.
                    var queue = _grabber.Queue;
                    var gif = _gif;
                    // A background thread does not keep the process alive on exit.
                    _gifThread = new Thread(() => GifLoop(queue, gif)) { IsBackground = true, Name = "OldSnap.GifEncoder" };
                    _gifThread.Start();
                }
                else
                {
                    // The MP4 writer consumes the same grabber queue on its own.
                    _mp4.Begin(_grabber.Queue);
                }

                // The windows are shown before capture starts. ToastHost's window is flagged here
                // and unflagged again in Reset and in Cancel's early return.
                _frame = new RecordFrame(region, mon.Scale);
                _frame.Show();
                _bar = new RecordBar(region, _frame.Thick, mon, format, TogglePause, Stop, Cancel);
                _bar.Show();
                RecordFrame.ExcludeFromCapture(ToastHost.Hwnd, true);

                // Capture starts only after the encoder and UI exist, and the state becomes
                // Recording right after, which is the state Stop and TogglePause require.
                _grabber.Start();
                _state = State.Recording;
                Stage("recording", _path, format);

                // The tick updates the elapsed time and polls for errors. Because it captures id,
                // ticks from an older session do nothing.
                _tick = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
                _tick.Tick += (_, _) => OnTick(id);
                _tick.Start();
            }
            catch (Exception ex) { Fail(id, ex); }
        }

        /// <summary>
        /// Runs on the encoder thread until Take returns null. Each frame's pixel buffer goes back
        /// through Return in the finally block, even when encoding is skipped or throws, so the
        /// grabber keeps getting buffers.
        /// </summary>
        static void GifLoop(FrameQueue q, GifWriter g)
        {
            try
            {
                RecFrame frame;
                while ((frame = q.Take()) != null)
                {
                    try
                    {
                        // After a cancel or the first error, frames are still drained but no
                        // longer passed to Add.
                        if (!_gifCancel && _gifError == null) g.Add(frame.Pixels, frame.Ticks);
                    }
                    catch (Exception ex)
                    {
                        if (_gifError == null) Trace("gif add", ex);
                        if (_gifError == null) _gifError = ex;    // 记在这里，由主线程统一收尾
                                                                  // 继续消费，别让 FrameGrabber 的输出队列被顶住
                    }
                    finally { try { q.Return(frame.Pixels); } catch { } }
                }
            }
            catch (Exception ex)
            {
                // An exception from Take itself ends the loop. It is stored only if no per-frame
                // error was recorded first.
                if (_gifError == null) _gifError = ex;
                Trace("gif thread", ex);
            }
        }

        static void OnTick(int id)
        {
            // Returns once the session has changed or the state has left Recording.
            if (id != _session || _state != State.Recording) return;
            try
            {
                _bar?.SetTime(_grabber.Elapsed);
                // 紧急止损：吃内存这类问题要抢在系统自己先动手之前收掉——
                // 进程一崩，编码进度和正在写的那一段就全丢了，连个兜底的文件都落不下。
                if (Environment.TickCount64 - _lastResCheck > 1000)
                {
                    // The timestamp is reset before checking, so the check runs about once per
                    // second even though ticks arrive every 200 ms.
                    _lastResCheck = Environment.TickCount64;
                    if (ResStats.Critical(out string why))
                    {
                        Perf.Log("record auto-stop: " + why);
                        CrashReporter.Breadcrumb("record auto-stop " + why);
                        // Stop reads this flag and passes it to Finished, which shows the
                        // low-memory toast before the normal save flow.
                        _autoStopped = true;
                        Stop();
                        return;
                    }
                }
                // Errors are checked in order: the grabber first, then the GIF thread, then a
                // faulted MP4 writer. A faulted writer with no stored error gets a generic
                // InvalidOperationException.
                var err = _grabber.Error;
                if (err == null) err = _gifError;
                if (err == null && _mp4 is { Faulted: true }) err = _mp4.Error ?? new InvalidOperationException("MP4 编码中断");
                // Any error ends the session through Fail, which keeps the file if it has content.
                if (err != null) Fail(id, err);
            }
            catch (Exception ex) { Fail(id, ex); }
        }

        // ------------ 暂停

        public static void TogglePause()
        {
            // Only works while Recording. The grabber, frame and bar are switched together so the
            // pause indicators match the capture.
            if (_state != State.Recording || _grabber == null) return;
            try
            {
                bool paused = !_grabber.Paused;
                _grabber.SetPaused(paused);
                _frame?.SetPaused(paused);
                _bar?.SetPaused(paused);
            }
            catch (Exception ex) { Fail(_session, ex); }
        }

        // ------------ 停止

        // MP4 收束最多等 30 秒。
        const int MP4_WAIT_MS = 30000;

        /// <summary>停止分两阶段：先停采集、关边框与工具条，
        /// 再起线程等编码收束，之后回到主线程走 Finished 的保存流程。</summary>
        public static void Stop()
        {
            if (_state == State.Preparing)   // 还在等用户选区：等于没录成，直接弃掉就行
            {
                Cancel();
                return;
            }
            // Only a Recording session goes on from here, so a Stop during Finishing or Idle is a
            // no-op.
            if (_state != State.Recording) return;
            // Finishing blocks Cancel and a repeated Stop. The _saving count keeps IsBusy true
            // after Reset puts the state back to Idle, until Finished has run.
            _state = State.Finishing;
            int id = _session;
            Interlocked.Increment(ref _saving);

            // 与上面的 Increment 配对：无论走哪条路，只释放一次。
            int released = 0;
            void Release()
            {
                // Exchange makes Release idempotent. Whichever of the timer callback or the
                // fallback finally runs first decrements the count; the other sees 1 and skips.
                if (Interlocked.Exchange(ref released, 1) == 0)
                    Interlocked.Decrement(ref _saving);
            }
            // The live objects are copied into locals and the fields cleared, so only the
            // background task below owns them from here on.
            var grabber = _grabber;
            var gif = _gif;
            var gifThread = _gifThread;
            var mp4 = _mp4;
            var path = _path;
            var format = _format;
            _grabber = null;
            _gif = null;
            _gifThread = null;
            _mp4 = null;
            bool auto = _autoStopped;             // 资源止损收的：用户要看到原因，不能当成"录得不够久"吞掉
            _autoStopped = false;
            // Elapsed is read before grabber.Stop and kept in _duration for GifWriter.Finish and
            // the Clock text.
            _duration = grabber.Elapsed;
            Stage("encoding", path, format);

            // Capture stops and the windows close on the calling thread before the slower encoder
            // wait starts on the thread pool.
            grabber.Stop();                        // 停止采集线程
            try { CloseUi(animated: true); } catch (Exception ex) { Trace("close ui", ex); }

            var dispatcher = Application.Current.Dispatcher;
            _ = Task.Run(async () =>
            {
                try
                {
                    int frames = 0;
                    Exception error = null;
                    try
                    {
                        CrashReporter.Breadcrumb("record finish " + format);
                        if (gif != null)
                        {
                            // The GIF thread has to drain the queue and exit before Finish adds
                            // the closing data. This Join has no timeout.
                            gifThread?.Join();
                            // A stored encoding error skips Finish and goes to the catch, which
                            // disposes the writer.
                            if (_gifError != null) throw _gifError;
                            gif.Finish(_duration.Ticks);          // 补最后一帧停顿并写结尾标记
                            frames = gif.Frames;
                            gif.Dispose();
                        }
                        else if (mp4 != null)
                        {
                            // Waits up to MP4_WAIT_MS for the MP4 writer to finish. The frame
                            // count is read only after that wait.
                            await mp4.FinishAsync(MP4_WAIT_MS);
                            frames = mp4.Frames;
                        }
                        if (grabber.Error != null)
                        {
                            if (frames > 0) Log(grabber.Error);   // 先写下来做线索；删了再追也没东西了
                            else throw grabber.Error;      // 写下来也不能用的，按原样失败处理
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error here does not stop the hand-off. Finished receives it and
                        // either keeps a non-empty file through Rescue or deletes it.
                        error = ex;
                        try { gif?.Dispose(); } catch { }
                        try { mp4?.Abort(); } catch { }
                    }
                    mp4 = null; gif = null; grabber = null;
                    // The references are dropped before ResStats.Reclaim.
                    ResStats.Reclaim();
                    Stage("finishing", path, format);      // 从这里起是 Finished 的事了（那里有保存窗口）
                    bool handed = false;
                    try
                    {
                        // On the UI thread, a one-shot 320 ms background timer runs Finished.
                        // handed becomes true only once that timer has started, so Release is
                        // never skipped or run twice.
                        await dispatcher.InvokeAsync(() =>
                        {
                            var t = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(320) };
                            t.Tick += (_, _) =>
                            {
                                t.Stop();
                                try
                                {
                                    Finished(id, path, format, frames, error, auto);
                                }
                                catch (Exception ex) { Rescue(path, ex); }
                                finally
                                {
                                    // 交接后由这里释放锁，Finished 出错也一样。
                                    Release();
                                }
                            };
                            t.Start();
                            handed = true;
                        });
                    }
                    catch (Exception ex) { Trace("finished dispatch", ex); }
                    finally
                    {
                        // 没交接出去时在这里释放锁。
                        if (!handed) Release();
                    }
                }
                catch (Exception ex) { Trace("finishing task", ex); }
            });
        }

        static void Finished(int id, string path, string format, int frames, Exception error, bool auto = false)
        {
            // Resets only when this is still the current session.
            if (id == _session) Reset();
            // 自动止损 = 系统可能随时回收这个进程，留着不写才叫丢数据
            if (auto)
                ToastHost.Show(Lang.T("电脑内存快不够了，录屏已自动停止", "Memory is running low, recording stopped"),
                               Lang.T("已录内容继续走正常保存流程。关掉一些程序再录", "The recording will follow the usual save flow. Close some apps and try again"), null, null, 0, ToastKind.Warning);

            if (error != null)
            {
                Log(error);
                // When there is an error but the file has content, Rescue keeps it; only a missing
                // or empty file is deleted.
                long keptSz = 0; try { keptSz = File.Exists(path) ? new FileInfo(path).Length : 0; } catch { }
                if (keptSz > 0) { Rescue(path, error); return; }
                TryDelete(path);
                StageDone();
                ToastHost.Show(Lang.T("录制失败", "Recording failed"), Short(error), null, null, 0, ToastKind.Error);
                return;
            }

            long size = 0;
            try { size = new FileInfo(path).Length; } catch { }
            // Zero frames or a zero-byte file counts as nothing recorded; the file is deleted.
            if (frames == 0 || size == 0)
            {
                TryDelete(path);
                StageDone();
                ToastHost.Show(Lang.T("没有录到画面", "Nothing recorded"), Lang.T("录得太短，或者一帧画面都没拿到", "Too short, or no frames were captured"), null, null, 0, ToastKind.Warning);
                return;
            }

            // Only temp-folder files go through the dialog. Files already written to the save
            // folder go straight to the completion toast.
            if (IsTemp(path))
            {
                bool saved = false;
                Stage("save-dialog", path, format);
                string target = null;
                // A picker that throws is logged and treated like a cancelled dialog, leaving
                // target null.
                try { target = Output.PickRecordingPath(Path.GetExtension(path), null); }
                catch (Exception ex) { Log(ex); }
                Stage("moving", path, format);
                if (target != null)
                {
                    try
                    {
                        Output.SaveRecording(path, target);
                        // path switches to the target, so the clipboard copy and the toast refer
                        // to the saved file.
                        path = target;
                        saved = true;
                    }
                    catch (Exception ex)
                    {
                        Log(ex);
                        ToastHost.Show(Lang.T("没能存到那里", "Couldn't save there"), Short(ex), null, null, 0, ToastKind.Auto);
                    }
                }
                if (!saved)
                {
                    // When unsaved, the temp file stays where it is (CleanupTemp removes it after
                    // a day). The toast text depends on whether Output.CopyFile succeeded.
                    bool onClip = Output.CopyFile(path);
                    ToastHost.Show(Lang.T("没保存", "Not saved"), onClip
                        ? Lang.T(Clock(_duration) + " · " + FormatSize(size) + " · 录屏在剪贴板里，可以直接粘贴发送", Clock(_duration) + " · " + FormatSize(size) + " · it's on the clipboard, paste to send")
                        : Lang.T("录屏仍在临时文件夹，点击打开", "Recording kept in the temporary folder; click to open"),
                        () => Theme.OpenFolder(Path.GetDirectoryName(path), path), null, 0, ToastKind.Auto);
                    StageDone();
                    return;
                }
            }

            bool copied = Output.CopyFile(path);                      // 对应截图：拿起来就能发
            // Example result: name · 1:05 · 3.2 MB · Copied.
            string detail = $"{Path.GetFileName(path)} · {Clock(_duration)} · {FormatSize(size)}" + (copied ? Lang.T(" · 已复制", " · Copied") : "");
            string folder = Path.GetDirectoryName(path);
            StageDone();
            ToastHost.Show(Lang.T("录制完成", "Recording saved"), detail, () => Theme.OpenFolder(folder, path), null, 0, ToastKind.Auto);
        }

        // ------------ 崩溃时别只落一个谁都看不见的文件

        static string StateFile => Path.Combine(AppSettings.Dir, "record.state");

        /// <summary>记下录制走到了哪一阶段、哪个文件、什么格式，并留一条带资源占用的面包屑，
        /// 下次启动时据此判断上次是否没干净结束。</summary>
        internal static void Stage(string stage, string path = null, string format = null)
        {
            // Each call overwrites the file with one pipe-separated line: time, stage, format,
            // path, GPU capture flag and version. A null format or path falls back to the current
            // fields.
            try
            {
                Directory.CreateDirectory(AppSettings.Dir);
                File.WriteAllText(StateFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}|{stage}|{format ?? _format}|{path ?? _path}|gpu={((App.Settings?.GpuCapture ?? false) ? 1 : 0)}|v{Cloud.Version}");
            }
            catch { }
            // The breadcrumb adds resource usage for every stage except recording. Failures in
            // both steps are swallowed so staging never interrupts the caller.
            try { CrashReporter.Breadcrumb("record " + stage + (stage == "recording" ? "" : " · " + ResStats.Line())); } catch { }
        }
        /// <summary>
        /// Deleting the state file means the next launch's ConsumeUncleanStage finds nothing to
        /// report.
        /// </summary>
        static void StageDone()
        {
            try { if (File.Exists(StateFile)) File.Delete(StateFile); } catch { }
        }
        /// <summary>
        /// Logs the error, clears the state file and moves a temp-folder file into the save folder.
        /// The toast offers Open only if a file exists at the resulting path; otherwise a plain
        /// failure toast is shown.
        /// </summary>
        static void Rescue(string path, Exception ex)
        {
            Log(ex);
            StageDone();
            var kept = PreservePartialRecording(path);
            if (!File.Exists(kept))          // 文件本身就没存住，泡泡上的"打开"只会指个不存在的文件
            { ToastHost.Show(Lang.T("录制失败", "Recording failed"), Short(ex), null, null, 0, ToastKind.Error); return; }
            var folder = Path.GetDirectoryName(kept);
            ToastHost.Show(Lang.T("录屏保存时出了问题", "Something went wrong while saving"),
                Lang.T("文件留在 " + Path.GetFileName(kept) + "，可能不完整。点这里打开", "Kept as " + Path.GetFileName(kept) + ", may be incomplete. Click to open"),
                () => Theme.OpenFolder(folder, kept), Lang.T("打开", "Open"), 9000, ToastKind.Warning);
        }

        /// <summary>临时文件夹里的录制移到保存目录（重名时加序号），返回文件最终所在的路径。</summary>
        internal static string PreservePartialRecording(string path)
        {
            // Starts as the input path, so a non-temp file, a missing file or any failure during
            // the move returns the path unchanged.
            string keptPath = path;
            try
            {
                if (IsTemp(path) && File.Exists(path))
                {
                    Directory.CreateDirectory(App.Settings.SaveFolder);
                    var keep = Path.Combine(App.Settings.SaveFolder, Path.GetFileName(path));
                    // A clash appends _2, _3 and so on. For example, if name.gif and name_2.gif
                    // exist, the file becomes name_3.gif.
                    for (int i = 2; File.Exists(keep); i++)
                        keep = Path.Combine(App.Settings.SaveFolder, Path.GetFileNameWithoutExtension(path) + "_" + i + Path.GetExtension(path));
                    Output.SaveRecording(path, keep);
                    keptPath = keep;
                }
            }
            catch { }
            return keptPath;
        }

        /// <summary>上次留下的阶段记录：没有记录时返回 null，读过即删。</summary>
        internal static string ConsumeUncleanStage()
        {
            if (IsBusy) return null;                                  // 正在录 ≠ 崩得不干净，别收掉活着的那条记录
            if (!File.Exists(StateFile)) return null;
            // parts[1] is the stage, matching the field order that Stage writes.
            string[] parts = File.ReadAllText(StateFile).Split('|');
            StageDone();                                              // 只问一次：留着就会在每次启动都吓人一遍
            var stage = parts.Length > 1 ? parts[1] : "unknown";
            // The method returns null only when busy or when no file exists. Any other file yields
            // one of these stage names or "unknown", including a missing field.
            bool unclean = stage is "recording" or "encoding" or "finishing" or "save-dialog" or "moving";
            return unclean ? stage : "unknown";
        }

        /// <summary>启动时检查：上次录制没干净结束就上报，临时文件夹里还有没保存的录屏就提示用户。</summary>
        public static void CheckLastRun()
        {
            // Skipped while a session or save is active.
            if (IsBusy) return;
            try
            {
                var stage = ConsumeUncleanStage();
                // The stage label becomes the message of a synthetic exception sent to
                // CrashReporter.Report.
                if (stage != null) CrashReporter.Report(new InvalidOperationException(
                    "Recorder ended abnormally at stage: " + stage), "RecorderUnclean", false);
            }
            catch { }

            try
            {
                var dir = TempFolder;                                  // 临时目录里读不回来的文件
                if (!Directory.Exists(dir)) return;
                var leftovers = new List<string>();
                foreach (var f in Directory.GetFiles(dir))
                {
                    try
                    {
                        var info = new FileInfo(f);
                        // Only non-empty files written within the last day count; older files are
                        // left for CleanupTemp.
                        if (info.Length > 0 && info.LastWriteTimeUtc > DateTime.UtcNow.AddDays(-1))
                            leftovers.Add(f);
                    }
                    catch { }
                }
                if (leftovers.Count == 0) return;

                // Sorts newest first by last write time.
                leftovers.Sort((x, y) => File.GetLastWriteTimeUtc(y).CompareTo(File.GetLastWriteTimeUtc(x)));
                var latest = leftovers[0];                             // 多段里取最新一段
                // A single leftover gets a Save action through SaveLeftover. Several leftovers
                // open the temp folder with the newest file passed along.
                if (leftovers.Count == 1)
                    ToastHost.Show(Lang.T("上次的录屏还没保存", "Your last recording wasn't saved"),
                                   Lang.T(FormatSize(new FileInfo(latest).Length) + " · 点这里选个位置存下来",
                                          FormatSize(new FileInfo(latest).Length) + " · Click to choose where to save it"),
                                   () => SaveLeftover(latest), Lang.T("保存", "Save"), 15000, ToastKind.Warning);
                else
                    ToastHost.Show(Lang.T($"有 {leftovers.Count} 段录屏还没保存", $"{leftovers.Count} recordings weren't saved"),
                                   Lang.T("点这里打开文件夹，一天后会自动清理",
                                          "Click to open the folder. They're cleaned up after a day"),
                                   () => Theme.OpenFolder(TempFolder, latest), Lang.T("打开", "Open"), 15000, ToastKind.Warning);
            }
            catch { }
        }

        /// <summary>
        /// Moves a leftover temp recording to a path the user picks, holding the _saving count so
        /// Start stays blocked during the dialog and the move. Returns quietly if busy, if the file
        /// is gone or if the dialog is cancelled; errors are logged and shown.
        /// </summary>
        static void SaveLeftover(string file)
        {
            if (IsBusy) return;                              // 保存窗口开着时计入 _saving，录制入口据此保持锁定
            Interlocked.Increment(ref _saving);
            try
            {
                if (!File.Exists(file)) return;
                var target = Output.PickRecordingPath(Path.GetExtension(file), null);
                if (target == null) return;
                Output.SaveRecording(file, target);
                var folder = Path.GetDirectoryName(target);
                ToastHost.Show(Lang.T("录屏已保存", "Recording saved"), Path.GetFileName(target),
                               () => Theme.OpenFolder(folder, target), null, 0, ToastKind.Auto);
            }
            catch (Exception ex) { Log(ex); ToastHost.Show(Lang.T("没能存到那里", "Couldn't save there"), Short(ex), null, null, 0, ToastKind.Error); }
            finally { Interlocked.Decrement(ref _saving); }
        }

        /// <summary>
        /// An AppContext value can override the default temp subfolder under the system temp path.
        /// </summary>
        static string TempFolder => AppContext.GetData("OldSnap.RecordingTempDirectory") as string ?? Path.Combine(Path.GetTempPath(), "OldSnap", "Recordings");
        static bool IsTemp(string path)
        {
            // Case-insensitive prefix match on full paths with a trailing separator, so a sibling
            // folder such as Recordings2 does not match. An invalid path returns false.
            try { return Path.GetFullPath(path).StartsWith(Path.GetFullPath(TempFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>清掉超过一天还在临时文件夹里的文件（上次"留在临时文件夹"的录屏）。
        /// 用 LastWriteTime：改名不会碰到写入时间。</summary>
        public static void CleanupTemp()
        {
            try
            {
                // Deletes by age only; an error on one file skips just that file.
                if (!Directory.Exists(TempFolder)) return;
                foreach (var f in Directory.GetFiles(TempFolder))
                    try { if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-1)) File.Delete(f); } catch { }
            }
            catch { }
        }

        // ------------ 取消

        public static void Cancel()
        {
            // Finishing can no longer be cancelled, because Stop's task already owns the encoder
            // and file.
            if (_state == State.Idle || _state == State.Finishing) return;
            // The state file is cleared first because a cancelled session counts as a clean end.
            StageDone();
            bool wasPreparing = _state == State.Preparing;
            _session++;                                            // 让在途的回调失效

            // Still preparing with no grabber: the StartAsync continuation will see the bumped
            // session at its check and release its own encoder.
            if (wasPreparing && _grabber == null)
            {
                EnterIdle();
                CloseUi(animated: false);
                RecordFrame.ExcludeFromCapture(ToastHost.Hwnd, false);
                return;
            }

            var grabber = _grabber;
            var gifThread = _gifThread;
            var gif = _gif;
            var mp4 = _mp4;
            var path = _path;
            // Tells the GIF thread to stop encoding, closes the UI and returns to Idle at once.
            // Teardown of the copied objects continues in the background.
            _gifCancel = true;
            CloseUi(animated: true);
            Reset();

            _ = Task.Run(() =>
            {
                try { grabber?.Abort(); } catch { }
                // Waits at most 3 s for the GIF thread before disposing the writer.
                try { gifThread?.Join(3000); } catch { }
                try { gif?.Dispose(); } catch { }
                try { mp4?.Abort(); } catch { }
                // Deletion is retried up to 10 times, 150 ms apart, so for about 1.5 s while the
                // file may still be held open.
                for (int i = 0; i < 10 && File.Exists(path); i++)
                {
                    TryDelete(path);
                    if (File.Exists(path)) Thread.Sleep(150);
                }
            });
            ToastHost.Show(Lang.T("已取消录制", "Recording cancelled"), null, null, null, 0, ToastKind.Info);
        }

        static void Fail(int id, Exception ex)
        {
            // A stale id is ignored, so each failure is handled once. The session bump below makes
            // later ticks or continuations for this attempt return early.
            if (id != _session) return;
            Log(ex);
            var grabber = _grabber; var gifThread = _gifThread; var gif = _gif; var mp4 = _mp4; var path = _path;
            _gifCancel = true;
            _session++;
            try { CloseUi(animated: false); } catch { }
            Reset();
            // _saving stays raised until the result toast is dispatched, keeping Start blocked
            // while the file may still be moved.
            Interlocked.Increment(ref _saving);
            var dispatcher = Application.Current.Dispatcher;
            _ = Task.Run(async () =>                                // 关文件要等编码线程写完
            {
                try
                {
                    try { grabber?.Abort(); } catch { }
                    try { gifThread?.Join(3000); } catch { }
                    try { gif?.Dispose(); } catch { }
                    try { mp4?.Abort(); } catch { }
                    void show()
                    {
                        // A non-empty file goes to Rescue to be kept; otherwise only an error
                        // toast is shown.
                        if (File.Exists(path) && new FileInfo(path).Length > 0) Rescue(path, ex);
                        else { StageDone(); try { ToastHost.Show(Lang.T("录制出错，已停止", "Recording error, stopped"), Short(ex), null, null, 0, ToastKind.Auto); } catch { } }
                    }
                    await dispatcher.InvokeAsync(show);
                }
                catch (Exception unexpected) { Trace("failed recording recovery", unexpected); }
                finally { Interlocked.Decrement(ref _saving); }
            });
        }

        // ------------ 清理与共用

        static void CloseUi(bool animated)
        {
            // The timer stops first so no tick runs against closing windows. The fields are
            // cleared before closing, and if an animated Close throws, CloseNow is tried instead.
            try { _tick?.Stop(); } catch { }
            _tick = null;
            var frame = _frame; var bar = _bar;
            _frame = null; _bar = null;
            try { if (animated) frame?.Close(); else frame?.CloseNow(); } catch { try { frame?.CloseNow(); } catch { } }
            try { if (animated) bar?.Close(); else bar?.CloseNow(); } catch { try { bar?.CloseNow(); } catch { } }
        }
        /// <summary>
        /// Clears the object references without disposing anything, since callers copy them first.
        /// It also returns to Idle and unflags the toast window.
        /// </summary>
        static void Reset() { _grabber = null; _gif = null; _gifThread = null; _mp4 = null; EnterIdle(); RecordFrame.ExcludeFromCapture(ToastHost.Hwnd, false); }
        static void EnterIdle()
        {
            // This guard keeps RecordingEnded from firing twice for one session.
            if (_state == State.Idle) return;
            _state = State.Idle;
            RecordingEnded?.Invoke();
        }

        static Int32Rect ClampToVirtual(Int32Rect r)
        {
            // Intersects the region with the virtual desktop. No overlap gives a zero-size
            // rectangle, which StartAsync rejects as too small.
            int vx = Native.GetSystemMetrics(Native.SM_XVIRTUALSCREEN), vy = Native.GetSystemMetrics(Native.SM_YVIRTUALSCREEN);
            int vw = Native.GetSystemMetrics(Native.SM_CXVIRTUALSCREEN), vh = Native.GetSystemMetrics(Native.SM_CYVIRTUALSCREEN);
            int x1 = Math.Max(vx, r.X), y1 = Math.Max(vy, r.Y);
            int x2 = Math.Min(vx + vw, r.X + r.Width), y2 = Math.Min(vy + vh, r.Y + r.Height);
            return new Int32Rect(x1, y1, Math.Max(0, x2 - x1), Math.Max(0, y2 - y1));
        }

        static MonitorInfo MonitorOf(Int32Rect r)
        {
            // Uses the centre point, so a region spanning two monitors belongs to the one holding
            // its middle. If no monitor contains that point, the cursor's monitor is used.
            int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            foreach (var m in Screens.All()) if (m.Contains(cx, cy)) return m;
            return Screens.AtCursor();
        }

        static void OutputSize(Int32Rect r, int maxW, int maxH, bool even, out int w, out int h)
        {
            // The scale never goes above 1, so 1000×500 inside 1920×1920 stays 1000×500. Each side
            // is at least 2 px, and the even option clears the low bit (1001 becomes 1000).
            double s = Math.Min(1.0, Math.Min((double)maxW / r.Width, (double)maxH / r.Height));
            w = Math.Max(2, (int)Math.Floor(r.Width * s));
            h = Math.Max(2, (int)Math.Floor(r.Height * s));
            if (even) { w &= ~1; h &= ~1; }
        }

        static string NewPath(string folder, string ext)
        {
            // The timestamp has one-second resolution; a clash within the same second gets a _2,
            // _3 suffix.
            string name = "OldSnap_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string p = Path.Combine(folder, name + "." + ext);
            for (int i = 2; File.Exists(p); i++)
                p = Path.Combine(folder, $"{name}_{i}.{ext}");
            return p;
        }

        static void TryDelete(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
        }

        static string Clock(TimeSpan t)
        {
            // Rounds to whole seconds. For example, 65.6 s becomes 66, shown as 1:06, and 3725 s
            // shows as 1:02:05.
            int s = (int)Math.Round(t.TotalSeconds);
            return s >= 3600 ? $"{s / 3600}:{(s / 60) % 60:00}:{s % 60:00}" : $"{s / 60}:{s % 60:00}";
        }

        static string FormatSize(long bytes)
        {
            // Below 1 MiB the size shows in whole KB with a floor of 1, so 300 bytes shows as 1
            // KB; 5,242,880 bytes shows as 5.0 MB.
            if (bytes < 1024 * 1024) return $"{Math.Max(1, bytes / 1024)} KB";
            if (bytes < 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024.0:0.0} MB";
            return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.0} GB";
        }

        static string Short(Exception ex)
        {
            // Line breaks become spaces and the text is trimmed. Anything over 90 characters is
            // cut to 90 plus an ellipsis.
            string m = ex?.Message ?? Lang.T("未知错误", "Unknown error"); m = m.Replace("\r", " ").Replace("\n", " ").Trim();
            return m.Length <= 90 ? m : m.Substring(0, 90) + "…";
        }

        internal static void Log(Exception ex)
        {
            try
            {
                // Appends to crash.log in the settings directory. Failures are swallowed so
                // logging never throws inside an error handler.
                Directory.CreateDirectory(AppSettings.Dir);
                File.AppendAllText(Path.Combine(AppSettings.Dir, "crash.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 录屏: {ex}\n\n");
            }
            catch { }
        }

        internal static void Trace(string where, Exception ex)
        {
            // The breadcrumb records only the location and the exception type name; the full
            // exception goes to Log.
            try { CrashReporter.Breadcrumb("record error @" + where + ": " + ex?.GetType().Name); } catch { }
            Log(ex);
        }
    }
}
