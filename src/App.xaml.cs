/*
 * Runs the tray-resident app: it decides whether this process becomes the single running instance,
 * then builds a hidden off-screen host window whose handle receives both tray callbacks and global
 * hotkey messages. OnStartup loads settings and theme, then either lets SetupFlow take over (it
 * resumes through ContinueAsApp) or calls StartApp directly. StartApp claims the named mutex, may
 * relaunch elevated, wires the tray, hotkeys and the two cross-process signal threads, and queues
 * idle-time warmups. Tray clicks and hotkeys land in static entry points that each check Locked()
 * before acting. Quit waits for the recorder to finish before disposing the tray and hotkeys,
 * while Restart releases everything by hand because it ends with Environment.Exit.
 */
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using OldSnap.Capture;
using OldSnap.Capture.Scroll;
using OldSnap.Core;
using OldSnap.Pin;
using OldSnap.Record;
using OldSnap.Setup;
using OldSnap.UI;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using Brushes = System.Windows.Media.Brushes;
using System.Threading;

namespace OldSnap;

public partial class App : Application
{
    /// <summary>
    /// Assigned in OnStartup before setup or StartApp run; until then it holds the null!
    /// placeholder, so nothing may read it earlier.
    /// </summary>
    public static AppSettings Settings { get; private set; } = null!;
    /// <summary>
    /// PinFromClipboard falls back to this bitmap when the clipboard holds neither an image nor
    /// non-blank text.
    /// </summary>
    public static Shot? LastShot;
    /// <summary>
    /// Owned by the running instance; Restart and the elevated relaunch release it so the next
    /// process can acquire it.
    /// </summary>
    private static Mutex? _mutex;

    /// <summary>另一个实例启动时用这个事件名通知已有实例激活自己。</summary>
    const string ActivateSignal = "OldSnap.Activate.v1";
    /// <summary>收到这个事件就退出。</summary>
    const string QuitSignal = "OldSnap.Quit.v1";

    /// <summary>更新锁开着的时候把其它所有动作都挡在门外。
    /// 没开锁就是 false；这样各个入口只写一行 if (App.Locked()) return;，
    /// 锁的形态怎么变都不用回头改这些调用点。</summary>
    public static bool UpdateLock { get; set; }

    /// <summary>
    /// Besides answering, this has a side effect: while the update lock is on, every blocked entry
    /// point brings the update window forward instead of doing nothing visible.
    /// </summary>
    public static bool Locked()
    {
        if (!UpdateLock) return false;
        UpdateWindow.FocusExisting();
        return true;
    }
    /// <summary>
    /// Static members such as Quit and Restart reach the instance fields (_tray, _hotkeys) through
    /// this cast.
    /// </summary>
    public static App Me => (App)Current;

    /// <summary>托盘和全局快捷键共用的隐藏窗口的句柄。</summary>
    public nint HostHwnd { get; private set; }

    /// <summary>
    /// Kept in a field so the hidden host window stays referenced for the life of the app; its HWND
    /// backs the tray and the hotkeys.
    /// </summary>
    Window? _host;
    Tray? _tray;
    Hotkeys? _hotkeys;
    /// <summary>
    /// When true, RegisterHotkeys returns early, so feature changes during suspension do not
    /// re-register anything.
    /// </summary>
    bool _hotkeysSuspended;
    /// <summary>
    /// StartApp can be reached both from OnStartup and from SetupFlow.ContinueAsApp; this flag
    /// makes the second call a no-op.
    /// </summary>
    bool _started;

    protected override void OnStartup(StartupEventArgs e)
    {
        var args = e.Args;
        // Handled before base.OnStartup and before settings load, so it acts on the process before
        // anything else is set up.
        if (args.Contains("--autostart")) Launch.NormalizeAutostartProcess();

        base.OnStartup(e);

        Anim.InitFrameRate();
        // Hooked before the rest of startup so later dispatcher exceptions are logged by OnCrash
        // instead of ending the process.
        DispatcherUnhandledException += OnCrash;
        Settings = AppSettings.Load();
        RenderGuard.Apply(Settings);
        CrashReporter.Init();
        Theme.ApplyAccent(Settings.Accent);
        UiTheme.Init();

        // Set before TryRun so setup can continue into the normal app once it finishes; when
        // TryRun returns true, StartApp is left to that callback.
        SetupFlow.ContinueAsApp = () => StartApp(args);
        if (SetupFlow.TryRun(args)) return;
        StartApp(args);
    }

    void StartApp(string[] args)
    {
        if (_started) return;
        _started = true;

        // 带标记回来的进程已经拿过一次自动提升了，就别再提第二次
        var elevated = args.Contains("--elevated");

        // 自动重启进来的不算"第二个实例"，给它一点时间等旧进程的单实例互斥体和热键释放出来。
        var takeover = elevated || args.Contains("--restart") || args.Contains("--updated") || args.Contains("--welcome");
        // Autostart launches never activate an existing instance and show no elevation toast.
        var autostart = args.Contains("--autostart");
        var updated = args.Contains("--updated");
        var welcome = args.Contains("--welcome");
        bool createdNew;
        // With initiallyOwned true, createdNew is true only when this call created the mutex,
        // meaning this process now owns it.
        try { _mutex = new Mutex(true, "OldSnap.SingleInstance.v1", out createdNew); }
        catch (UnauthorizedAccessException) { createdNew = false; }   // 已有实例以管理员身份在跑，没提升的进程打不开它
        // Takeover launches wait up to six seconds for the previous process to release the mutex,
        // e.g. a --restart child while its parent runs Restart and exits; WaitOne returning true
        // means ownership passed to this process.
        if (!createdNew && takeover && _mutex != null)
        {
            try { createdNew = _mutex.WaitOne(TimeSpan.FromSeconds(6)); }
            catch (AbandonedMutexException) { createdNew = true; }  // 上一个实例退得急，互斥体是被遗弃的
        }
        // Still not the owner: this is a duplicate launch, so it signals the running instance and
        // exits without creating any window.
        if (!createdNew)
        {
            // 已经在跑了就激活已有实例；开机自启来的不去打扰它
            if (!autostart)
            {
                try
                {
                    // If the running instance has not created the event, TryOpenExisting returns
                    // false and nothing is signalled.
                    if (EventWaitHandle.TryOpenExisting(ActivateSignal, out var ev)) { ev.Set(); ev.Dispose(); }
                }
                catch { }
            }
            Shutdown();
            return;
        }

        // Only runs when this process is not admin and was not already relaunched with --elevated,
        // so elevation is attempted at most once.
        if (Settings.RunAsAdmin && !Launch.IsAdmin && !elevated)
        {
            // Released first so the elevated child can take ownership once this process shuts
            // down.
            _mutex.ReleaseMutex();           // 让提升后的新进程能拿到单实例互斥体
            if (Launch.RelaunchElevated(autostart))
            {
                Shutdown();
                return;
            }
            // Relaunch failed, so this process keeps running unelevated and retakes the mutex
            // without waiting; the result is not checked.
            _mutex.WaitOne(0);
        }

        ExitWatch.Begin();
        // A 1×1 transparent window parked at -32000 and kept out of the taskbar; it exists only to
        // provide an HWND for messages.
        _host = new Window
        {
            Width = 1,
            Height = 1,
            Left = -32000,
            Top = -32000,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Title = "OldSnap",
        };
        // Shown before the handle is read so the HWND exists; MakeToolWindow is applied
        // afterwards.
        _host.Show();
        HostHwnd = Screens.Hwnd(_host);
        Screens.MakeToolWindow(_host);
        // WndProc is the single place where tray and hotkey messages are handled.
        HwndSource.FromHwnd(HostHwnd)?.AddHook(WndProc);

        _tray = new Tray(HostHwnd);
        // The tray left click starts capture through a one-shot 60 ms dispatcher timer rather than
        // calling it directly.
        _tray.LeftClick += () => Delay(60, () => StartCapture());
        _tray.RightClick += ShowTrayMenu;

        _hotkeys = new Hotkeys(HostHwnd);
        // true makes occupied hotkeys show a warning toast right at startup.
        RegisterHotkeys(true);
        ListenForSignals();
        if (Settings.PerfLog) Core.Gpu.Perf.FilePath = Path.Combine(AppSettings.Dir, "perf.log");
        Core.Gpu.DesktopDup.Enabled = Settings.GpuCapture;
        if (Settings.AutoStart) Task.Run(Launch.RefreshOnStartup);
        Updater.StartBackground();
        // The event may fire off the UI thread, so the update check is posted to the dispatcher.
        Cloud.UpgradeRequired += () => Dispatcher.BeginInvoke(Updater.CheckSoon);
        // 空闲时预热截图覆盖层
        Dispatcher.BeginInvoke(() => Delay(2500, () => { try { Capture.OverlayWindow.Warmup(); } catch { } }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // File cleanup runs on the thread pool so it does not block startup.
        Task.Run(() => { Output.CleanupClipboardFiles(); Recorder.CleanupTemp(); });
        Delay(3000, Recorder.CheckLastRun);

        // OCR 预热放到首帧之后
        Dispatcher.BeginInvoke(() => Delay(6000, () => { try { if (Features.On("ocr")) OcrService.WarmupAsync(); } catch { } }),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // 显示开关改变时热键要重新决定要不要注册
        Features.Changed += OnFeaturesChanged;
        // 录制结束后，录制功能已关的话松开录制热键
        Recorder.RecordingEnded += OnRecordingEnded;

        // 已经登过的话把会员状态悄悄刷一下
        if (Cloud.SignedIn) _ = RefreshAccountQuietly();

        // 空闲时预热托盘菜单和 Toast，头一次打开才不卡
        Dispatcher.BeginInvoke(() =>
        {
            try { MenuPopup.Prewarm(TrayItems()); } catch { }
            try { ToastHost.Prewarm(); } catch { }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // The first-run flag is saved at once, so the next launch is not treated as first even if
        // the welcome is never finished.
        var first = !Settings.FirstRunDone;
        if (first) { Settings.FirstRunDone = true; Settings.Save(); }
        // Only one greeting is shown, in this priority: welcome window, recovery warning, update
        // toast, first-run toast, elevation toast.
        if (welcome || (first && !Settings.WelcomeDone))
        {
            Delay(350, () => WelcomeWindow.Open());
        }
        else if (args.Contains("--recovered"))
        {
            ToastHost.Show(Lang.T("界面出错，OldSnap 已自动重启", "OldSnap restarted after a display error"),
                                                RenderGuard.Software
                                                ? Lang.T("这次改用软件渲染界面，更稳。设置 → 通用 → 诊断里可以改回来", "Using software rendering now. You can switch back in Settings → General → Diagnostics")
                                                : Lang.T("原因已记到 crash.log。再出现一次会自动改用软件渲染", "The cause is in crash.log. If it happens again, OldSnap switches to software rendering"),
                                                kind: ToastKind.Warning);
        }
        else if (updated)
            ToastHost.Show(Lang.T("已更新到 " + Cloud.Version, "Updated to " + Cloud.Version),
                                                Lang.T($"{Settings.CaptureHotkey} 截图", $"{Settings.CaptureHotkey} to capture"),
                                                kind: ToastKind.Auto);
        else if (first)
            ToastHost.Show(Lang.T("OldSnap 已在托盘运行", "OldSnap is running in the tray"),
                                                Lang.T($"{Settings.CaptureHotkey} 截图", $"{Settings.CaptureHotkey} to capture"));
        else if (!autostart && elevated)
            ToastHost.Show(Lang.T("已以管理员身份运行", "Running as administrator"),
                                                Lang.T("现在也能截到管理员程序的窗口了", "Elevated windows can now be captured"));

    }

    /// <summary>开两条监听线程：收 ActivateSignal 激活已有实例，收 QuitSignal 主动退出。</summary>
    void ListenForSignals()
    {
        // Each signal gets a named auto-reset event and a background thread that waits on it and
        // posts onSignal to the UI thread; if the event cannot be created, that listener is
        // skipped silently.
        void Listen(string name, Action onSignal)
        {
            EventWaitHandle ev;
            try { ev = new EventWaitHandle(false, EventResetMode.AutoReset, name); }
            catch { return; }
            new Thread(() =>
            {
                while (true)
                {
                    // An auto-reset event releases one wait per Set, so each signal from another
                    // process triggers onSignal once.
                    try { ev.WaitOne(); }
                    catch { return; }
                    try { Dispatcher.BeginInvoke(onSignal); }
                    catch { return; }
                }
            })
            { IsBackground = true, Name = "OldSnap " + name }.Start();
        }
        // A second launch reopens the welcome window if it is showing, otherwise the settings
        // window, unless the update lock blocks it.
        Listen(ActivateSignal, () => { if (Locked()) return; if (WelcomeWindow.IsOpen) WelcomeWindow.Open(); else SettingsWindow.Open(); });
        Listen(QuitSignal, Quit);
    }

    /// <summary>
    /// Failures are swallowed so a network error at startup never surfaces; the signed-in state is
    /// left unchanged.
    /// </summary>
    static async System.Threading.Tasks.Task RefreshAccountQuietly()
    {
        try { await Cloud.RefreshMeAsync(); }
        catch { /* 拿不到就算了，登录态本身还在 */ }
    }

    /// <summary>托盘回调和它自己的 RegisterHotKey 消息都走这个窗口</summary>
    nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Hotkeys are offered the message first, then the tray; handled is set only when one of
        // them claims it.
        if (_hotkeys is not null && _hotkeys.Handle(msg, wParam)) handled = true;
        else if (_tray is not null && _tray.Handle(msg, wParam, lParam)) handled = true;
        return 0;
    }

    /// <summary>
    /// Feature switches (including lite mode) change which hotkeys should exist, so all of them are
    /// re-registered with reporting on.
    /// </summary>
    void OnFeaturesChanged() => RegisterHotkeys(true);

    /// <summary>录制结束时可能在别的线程上触发，切回 UI 线程；录制功能已关的话把录制热键松开。</summary>
    void OnRecordingEnded()
    {
        // Re-posts itself to the UI thread when raised elsewhere, since hotkey registration is
        // done from the UI thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(OnRecordingEnded); return; }
        // The record hotkey stays registered during a recording, even with the feature off, so it
        // can stop it; once recording ends it is released.
        if (!Features.On("record")) _hotkeys?.Unregister(3);
    }

    /// <summary>按设置注册快捷键。返回 false 表示有热键被占用（report 时会提示去换）</summary>
    public bool RegisterHotkeys(bool report)
    {
        // Returns true while suspended so callers read it as nothing having failed.
        if (_hotkeysSuspended) return true;
        var hotkeys = _hotkeys;
        // IDs 1 to 4 are capture, pin, record and OCR; a disabled feature goes through Off, which
        // unregisters its ID and counts as success, so only real registration failures are
        // collected.
        var bindings = new[]
        {
            (hotkeys.Register(1, Settings.CaptureHotkey, () => StartCapture()), Settings.CaptureHotkey),
            Features.On("pin") ? (hotkeys.Register(2, Settings.PinHotkey, PinFromClipboard), Settings.PinHotkey) : Off(2, Settings.PinHotkey),
            Features.On("record") || Recorder.IsRecording
                ? (hotkeys.Register(3, Settings.RecordHotkey, ToggleRecord), Settings.RecordHotkey)
                : Off(3, Settings.RecordHotkey),
            Features.On("ocr") ? (hotkeys.Register(4, Settings.OcrHotkey, () => StartCapture("ocr")), Settings.OcrHotkey) : Off(4, Settings.OcrHotkey),
        };
        // 占用是等注册完才知道的事，所以这里只管收集，弹窗放到最后按条数说一句
        var failed = bindings.Where(r => !r.Item1).Select(r => r.Item2.ToString()).ToList();
        // For example, if the pin and OCR combos are taken, the Chinese text joins both names with
        // 、 and the English text with a comma, in a single toast.
        if (report && failed.Count > 0)
        {
            var names = string.Join("、", failed);
            ToastHost.Show(Lang.T("快捷键被占用", "Hotkey in use"),
                Lang.T($"{names} 被别的软件用了，换一个就好", string.Join(", ", failed) + " is taken by another app. Pick another one"), () => OpenSettings(), Lang.T("去换", "Change"), kind: ToastKind.Warning);
        }
        return failed.Count == 0;
    }

    (bool Ok, HotkeyDef Def) Off(int id, HotkeyDef def) { _hotkeys!.Unregister(id); return (true, def); }

    /// <summary>设置窗口录制快捷键期间把全局热键全部摘掉，免得按下去触发截图。</summary>
    public void SuspendHotkeys() { _hotkeysSuspended = true; _hotkeys!.UnregisterAll(); }

    /// <summary>去掉挂起的标记再把热键放回去，返回是否全部注册成功。</summary>
    public bool ResumeHotkeys() { _hotkeysSuspended = false; return RegisterHotkeys(false); }

    /// <summary>静默试一下一个组合键能不能注册：成功立刻退订。</summary>
    public bool TestHotkey(HotkeyDef def)
    {
        // ID 99 is a scratch slot outside 1 to 4; the combo is registered and immediately
        // released, leaving the real bindings as they were.
        if (def is null || def.IsEmpty) return false;
        var ok = _hotkeys!.Register(99, def, () => { });
        _hotkeys!.Unregister(99);
        return ok;
    }

    public static void StartCapture(string? mode = null)
    {
        // The capture hotkey doubles as a stop key: a running scroll capture or recording is
        // stopped first, and no new capture starts on that press.
        if (ScrollCapture.IsRunning) { ScrollCapture.Stop(); return; }
        if (Recorder.IsRecording) { Recorder.Stop(); return; }
        if (Recorder.IsBusy) return;                 // 录制在收尾，别再叠一层覆盖层
        if (Locked()) return;
        // Mode-specific captures such as "ocr" are refused when that feature is turned off; a null
        // mode is plain capture and always allowed.
        if (mode is not null && !Features.On(mode)) return;   // 这个功能已经在设置里关掉了
        CaptureSession.Start(mode);
    }

    static void ToggleRecord()
    {
        // Stopping is allowed even with the record feature off, so a recording started earlier can
        // still be ended.
        if (Recorder.IsRecording) { Recorder.Stop(); return; }
        if (Recorder.IsBusy) return;                 // 停的时候在收尾，再按一次没有意义
        if (!Features.On("record")) return;
        if (!Locked()) CaptureSession.Start(mode: "record");
    }

    /// <summary>把剪贴板里的图钉住（没有图就钉最近一次截图）</summary>
    public static void PinFromClipboard()
    {
        if (Locked()) return;
        if (!Features.On("pin")) return;
        try
        {
            // The clipboard image is copied into a WriteableBitmap and frozen, which makes it
            // immutable and usable from other threads.
            if (Clipboard.ContainsImage())
            {
                var img = Clipboard.GetImage();
                if (img is not null)
                {
                    var bmp = new WriteableBitmap(img);
                    bmp.Freeze();
                    PinWindow.CreateAtCursor(bmp);
                    return;
                }
            }
            if (Clipboard.ContainsText())
            {
                var text = Clipboard.GetText();
                // 纯空白没东西可钉，当"没图没字"处理
                if (!string.IsNullOrWhiteSpace(text))
                {
                    PinWindow.CreateAtCursor(PinWindow.RenderText(text));
                    return;
                }
            }
        }
        catch { }
        if (LastShot is not null)
        {
            PinWindow.CreateAtCursor(LastShot.Bitmap);
            return;
        }
        ToastHost.Show(Lang.T("剪贴板里没有图片或文字", "Nothing to pin"), Lang.T($"先截一张，或者复制点东西再按 {Settings.PinHotkey}", $"Capture or copy something, then press {Settings.PinHotkey}"));
    }

    void ShowTrayMenu()
    {
        Native.SetForegroundWindow(HostHwnd);   // 菜单只能从这里（有前台窗口）弹出来，焦点才能正常交给菜单
        MenuPopup.ShowAtCursor(TrayItems());
    }

    MenuEntry[] TrayItems()
    {
        // 在跑更新的时候菜单只该有"正在更新""退出"，别的入口都没有意义
        if (UpdateLock)
        {
            // With no forced update known, the label shows an empty version.
            var ver = Updater.Forced?.Version ?? "";
            return new[]
            {
                new MenuEntry{ Text = Lang.T("正在更新到 " + ver + "…", "Updating to " + ver + "…"), Click = UpdateWindow.FocusExisting },
                MenuEntry.Sep,
                new MenuEntry{ Text = Lang.T("退出 OldSnap", "Quit OldSnap"), Click = () => { UpdateWindow.PrepareQuit(); Quit(); } },
            };
        }

        // 头部的账号标签就是入口本身：登录后点它进账号页。
        var me = Cloud.Me;
        // Not signed in gives the sign-in prompt; signed in with a loaded profile gives "email ·
        // plan"; signed in before the profile loads gives the saved email.
        var account = !Cloud.SignedIn ? Lang.T("登录 OldSnap…", "Sign in to OldSnap…")
                                       : me is not null ? me.Email + " · " + me.PlanName : Cloud.SavedEmail;

        var items = new List<MenuEntry>
        {
            new() { Text = Lang.T("截图", "Capture"), Hint = Settings.CaptureHotkey.ToString(), Click = () => StartCapture() },
        };
        // 录屏：开关关了但正在录的话，菜单里还要放一个能停掉它的入口
        if (Recorder.IsRecording || Features.On("record"))
            items.Add(new() { Text = Recorder.IsRecording ? Lang.T("停止录屏", "Stop recording") : Lang.T("录屏", "Record screen"), Hint = Settings.RecordHotkey.ToString(), Click = ToggleRecord });
        if (Features.On("ocr"))
            items.Add(new() { Text = Lang.T("识别文字", "Recognize text"), Hint = Settings.OcrHotkey.ToString(), Click = () => StartCapture("ocr") });
        if (Features.On("pin"))
            items.Add(new() { Text = Lang.T("贴图", "Pin"), Hint = Settings.PinHotkey.ToString(), Click = PinFromClipboard });
        items.Add(new()
        {
            Text = Lang.T("轻量模式", "Lite mode"),
            Check = Settings.LiteMode,
            Click = () => SetLiteMode(!Settings.LiteMode),
        });
        // Pin management stays available when pins are still open even with the feature off, so
        // they can be hidden or closed; reopening the last closed pin needs the feature on.
        if (Features.On("pin") || Pins.All.Count > 0)
        {
            items.Add(MenuEntry.Sep);
            items.Add(Pins.Hidden ? new() { Text = Lang.T("显示所有贴图", "Show all pins"), Click = Pins.ShowAll }
                                  : new() { Text = Lang.T("隐藏所有贴图", "Hide all pins"), Click = Pins.HideAll });
            items.Add(new() { Text = Lang.T("关闭所有贴图", "Close all pins"), Click = Pins.CloseAll });
            if (Features.On("pin")) items.Add(new() { Text = Lang.T("恢复上次关闭的贴图", "Reopen last closed pin"), Click = Pins.RestoreLast });
        }
        items.AddRange(new MenuEntry[]
        {
            MenuEntry.Sep,
            new() { Text = account, Click = () => { if (Cloud.SignedIn) SettingsWindow.Open("account"); else LoginWindow.ShowAsync(); } },
            new() { Text = Lang.T("打开截图文件夹", "Open screenshot folder"), Click = () => {
                // With ask-each-time saving, the last chosen folder is opened if it still exists;
                // otherwise the configured save folder, created first so opening cannot fail on a
                // missing path.
                var dir = Output.AskEachTime && Directory.Exists(Settings.LastSaveFolder) ? Settings.LastSaveFolder : Settings.SaveFolder;
                Directory.CreateDirectory(dir);
                Theme.OpenFolder(dir);
            } },
            new() { Text = Lang.T("设置…", "Settings…"), Click = OpenSettings },
            MenuEntry.Sep,
            new() { Text = Lang.T("退出 OldSnap", "Quit OldSnap"), Click = Quit },
        });
        return items.ToArray();
    }

    public static void SetLiteMode(bool on)
    {
        // Setting the current value again does nothing, so no save, re-registration or toast
        // happens.
        if (Settings.LiteMode == on) return;
        Settings.LiteMode = on;
        Settings.Save();
        // Raising Changed reaches OnFeaturesChanged, which re-registers hotkeys for the new
        // feature set.
        Features.RaiseChanged();
        ToastHost.Show(on ? Lang.T("已开启轻量模式", "Lite mode on") : Lang.T("已关闭轻量模式", "Lite mode off"),
                            on ? Lang.T("只留基础截图和常用标注，关掉动画和特效", "Basic capture and common tools only, no animations or effects")
                            : Lang.T("功能和特效恢复成你自己的设置", "Features and effects are back to your own settings"));
    }

    public static void OpenSettings() => SettingsWindow.Open();

    public static void Quit()
    {
        UpdateWindow.PrepareQuit();   // 被别的程序请求退出时也走这里，这样不用每个退出分支都记着加
        Settings.Save();
        if (ScrollCapture.IsRunning) ScrollCapture.Cancel();
        // While the recorder is busy, the first Quit stops any recording and polls every 150 ms
        // until it is idle, then calls Quit again; _quitWaited prevents extra timers when quit is
        // requested repeatedly.
        if (Recorder.IsBusy)
        {
            if (!_quitWaited)
            {
                _quitWaited = true;
                if (Recorder.IsRecording) Recorder.Stop();
                var wait = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                wait.Tick += (_, _) => { if (Recorder.IsBusy) return; wait.Stop(); Quit(); };
                wait.Start();
            }
            return;
        }
        // OnExit 要到 Shutdown 之后才跑，这里先收掉托盘和热键
        Me._tray?.Dispose();
        Me._tray = null;
        Me._hotkeys?.UnregisterAll();
        Me.Shutdown();
    }

    /// <summary>释放互斥体和快捷键再重启自己，"extra"会原样作为参数传给新进程（如 --elevated）</summary>
    public static void Restart(string? extra)
    {
        // 先把还在防抖里的设置写盘，免得丢改动
        try { Settings?.FlushPendingSave(); } catch { }
        try { Me?._tray?.Dispose(); } catch { }
        try { Me?._hotkeys?.UnregisterAll(); } catch { }
        try { ExitWatch.End(); } catch { }
        try { _mutex?.ReleaseMutex(); } catch { }
        try
        {
            // A null extra yields "--restart " with a trailing space; the child treats --restart
            // as a takeover and waits for the mutex released just above.
            var exe = Environment.ProcessPath!;
            var args = "--restart " + extra;
            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
        }
        catch { }
        // Environment.Exit skips OnExit, which is why the settings flush, tray, hotkeys, ExitWatch
        // and mutex are all handled manually above.
        Environment.Exit(0);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The static events are unsubscribed so they no longer point at this App instance after
        // exit.
        Features.Changed -= OnFeaturesChanged;
        Recorder.RecordingEnded -= OnRecordingEnded;
        // 退出前把还在防抖里的设置写盘
        try { Settings?.FlushPendingSave(); } catch { }
        ExitWatch.End();
        _tray?.Dispose();
        _hotkeys?.UnregisterAll();
        base.OnExit(e);
    }

    static bool _quitWaited;

    /// <summary>
    /// One-shot timer: it stops itself before running the action. DispatcherTimer binds to the
    /// calling thread's dispatcher, so this should be called from the UI thread.
    /// </summary>
    static void Delay(double ms, Action a)
    {
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        t.Tick += (s, e) => { t.Stop(); a(); };
        t.Start();
    }

    // 未捕获异常只记日志，不弹窗、不退出
    void OnCrash(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking every exception handled keeps the app running; render failures go to RenderGuard
        // and everything else is logged as non-fatal.
        e.Handled = true;
        if (RenderGuard.IsRenderFailure(e.Exception)) RenderGuard.Handle(e.Exception);
        else CrashReporter.Report(e.Exception, "Dispatcher", fatal: false);
    }
}
