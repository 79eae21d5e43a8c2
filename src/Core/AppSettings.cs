/*
 * Holds the user's preferences as a plain object that round-trips through a JSON file in a
 * per-user folder, which an AppContext value can redirect. Load reads the file, falls back to
 * defaults when it is missing or unreadable, fixes the UI language and publishes the instance as
 * Current. Every save first takes a Snapshot, which serialises under a lock and numbers each
 * snapshot. Write then stores it through a temporary file and skips any snapshot older than the
 * last one written. Save does both at once, SaveInBackground moves the write to the thread pool,
 * and SaveSoon debounces bursts of changes with a 500 ms timer.
 */
using System.IO;
using System.Text.Json;

namespace OldSnap.Core;

/// <summary>用户设置（App.Settings），以 JSON 存在 Dir\settings.json。
/// 只有公开属性会被存下来；这里不碰任何 WPF 类型，测试也能跑。</summary>
public sealed class AppSettings
{
    /// <summary>设置和日志所在的文件夹：%APPDATA%\OldSnap。
    /// AppContext 的 "OldSnap.SettingsDirectory" 可以换掉它（测试用，不碰真的那个）。</summary>
    public static string Dir => AppContext.GetData("OldSnap.SettingsDirectory") as string
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OldSnap");

    static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>最近一次 Load 出来的那份（就是 App.Settings）；Features 从这里读开关。</summary>
    internal static AppSettings? Current { get; private set; }

    /// <summary>每个标注工具的粗细：[默认, 最小, 最大, 步长]。</summary>
    public static Dictionary<string, double[]> Ranges { get; } = new()
    {
        ["rect"] = [3, 1, 16, 1],
        ["ellipse"] = [3, 1, 16, 1],
        ["arrow"] = [4, 2, 20, 1],
        ["poly"] = [3, 1, 16, 1],
        ["pen"] = [4, 1, 30, 1],
        ["hl"] = [16, 6, 48, 2],
        ["number"] = [28, 16, 64, 2],
        ["text"] = [20, 10, 72, 2],
        ["mosaic"] = [12, 2, 40, 2],
        ["eraser"] = [20, 6, 80, 2],
    };

    // ---- 快捷键（默认是设置页每个框给的第一个组合）
    public HotkeyDef CaptureHotkey { get; set; } = HotkeyDef.Parse("Ctrl+D1");
    public HotkeyDef PinHotkey { get; set; } = HotkeyDef.Parse("Ctrl+D2");
    public HotkeyDef RecordHotkey { get; set; } = HotkeyDef.Parse("Ctrl+D3");
    public HotkeyDef OcrHotkey { get; set; } = HotkeyDef.Parse("Ctrl+D4");

    // ---- 外观 / 通用
    public string Language { get; set; } = "auto";          // auto | zh | en
    public string UiTheme { get; set; } = "system";         // system | light | dark
    public string Accent { get; set; } = "#FFB547";
    public bool LightToolbar { get; set; }
    public string ToastPosition { get; set; } = "top";      // top | bottom-right
    public bool AutoStart { get; set; }
    public bool RunAsAdmin { get; set; }
    public bool Portable { get; set; }
    public bool FirstRunDone { get; set; }
    public bool WelcomeDone { get; set; }

    // ---- 保存
    public string SaveMode { get; set; } = "ask";           // ask | fixed
    /// <summary>
    /// The initializer also runs when a file is loaded, so a file without this key gets the
    /// Pictures subfolder.
    /// </summary>
    public string SaveFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "OldSnap");
    public string LastSaveFolder { get; set; } = "";
    public bool CopyAsFile { get; set; } = true;

    // ---- 诊断
    public string CrashReports { get; set; } = "ask";       // ask | always | never
    public bool PerfLog { get; set; }
    public string UiRender { get; set; } = "auto";          // auto | gpu | software
    /// <summary>界面出错的时间（UTC，分号隔开），RenderGuard 记和读。</summary>
    public string RenderFailures { get; set; } = "";

    // ---- 截图
    public double AnimScale { get; set; } = 1.0;
    public double Dim { get; set; } = 0.4;
    public bool GpuCapture { get; set; } = true;
    public bool Magnifier { get; set; } = true;
    public int ColorIndex { get; set; }
    public Dictionary<string, double> Sizes { get; set; } = new();
    public Dictionary<string, int> Styles { get; set; } = new();

    // ---- 录屏
    public string RecordFormat { get; set; } = "mp4";       // mp4 | gif
    public int RecordFps { get; set; } = 30;
    public bool RecordCursor { get; set; } = true;
    public bool RecordClicks { get; set; }

    // ---- 功能
    public bool LiteMode { get; set; }
    /// <summary>用户自己关掉的功能 id。</summary>
    public List<string> FeaturesOff { get; set; } = new();

    // ---- AI
    public bool AutoFixOcr { get; set; } = true;
    public string TranslateTarget { get; set; } = "";       // 空 = 按界面语言
    public string AiTier { get; set; } = "flash";           // flash | pro
    public bool VisionNoticeSeen { get; set; }

    // ---- 更新
    public bool AutoUpdate { get; set; } = true;
    public string UpdateChannel { get; set; } = "stable";   // stable | beta
    public string SkippedVersion { get; set; } = "";

    /// <summary>
    /// Uses the saved size if there is one, otherwise the tool's default from Ranges, rounded: with
    /// nothing saved "arrow" gives 4, and a saved 3.6 also gives 4. A tool that is in neither
    /// dictionary throws KeyNotFoundException.
    /// </summary>
    public int SizeOf(string tool) => (int)Math.Round(Sizes.TryGetValue(tool, out var v) ? v : Ranges[tool][0]);

    /// <summary>
    /// A missing key gives def instead of failing.
    /// </summary>
    public int StyleOf(string key, int def = 0) => Styles.TryGetValue(key, out var v) ? v : def;

    // ---------------- 读写

    // 路径里的中文和快捷键里的 "+" 原样写，文件人能看懂
    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>读设置；文件不在或读不出来就用默认值。界面语言在这里定下来（改了要重启才生效）。</summary>
    public static AppSettings Load()
    {
        AppSettings? s = null;
        // Any read or parse error is swallowed, and a file holding JSON null also yields null, so
        // both cases end in defaults on the next line.
        try { if (File.Exists(FilePath)) s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Opts); }
        catch { }
        s ??= new AppSettings();
        // The language is fixed only here, at load, which is why changing it needs a restart.
        Lang.Setting = s.Language;
        Current = s;
        return s;
    }

    /// <summary>
    /// Guards the debounce state and the sequence numbers, and also keeps disk writes from
    /// overlapping.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Created on the first SaveSoon and reused by every later call.
    /// </summary>
    Timer? _soon;
    /// <summary>
    /// Context of the most recent SaveSoon call, where the timer's flush is posted.
    /// </summary>
    SynchronizationContext? _soonCtx;
    bool _pending;
    /// <summary>
    /// _seq numbers snapshots in the order they are taken; _written is the highest number that has
    /// reached the disk.
    /// </summary>
    long _seq, _written;

    /// <summary>马上写盘（同步）。写不进去就算了，不往外抛：退出路径上也调它。</summary>
    public void Save() => Write(Snapshot());

    /// <summary>在当前线程取快照，写盘放到后台线程。</summary>
    public void SaveInBackground()
    {
        // Serialising here captures the state as it is now, even if properties change before the
        // background write runs.
        var snap = Snapshot();
        Task.Run(() => Write(snap));
    }

    /// <summary>防抖：连着改的时候只在停下 500 ms 后写一次，回到调用时的线程上取快照。</summary>
    public void SaveSoon()
    {
        lock (_gate)
        {
            _pending = true;
            // Each call replaces the captured context, so the flush runs where the latest change
            // came from.
            _soonCtx = SynchronizationContext.Current;
            _soon ??= new Timer(_ =>
            {
                var ctx = _soonCtx;
                // Posting lets Snapshot serialise on the thread that changes the settings; without
                // a context the flush runs on a timer thread.
                if (ctx != null) ctx.Post(_ => FlushPendingSave(), null);
                else FlushPendingSave();
            });
            // The one-shot timer restarts on every call, so a steady stream of changes is written
            // once, 500 ms after the last one.
            _soon.Change(500, Timeout.Infinite);
        }
    }

    /// <summary>还在防抖里的改动现在写掉；没有就什么都不做。</summary>
    public void FlushPendingSave()
    {
        // The lock only reads the flag; Save takes its own snapshot, and that clears the flag.
        lock (_gate) { if (!_pending) return; }
        Save();
    }

    (long Seq, string Json) Snapshot()
    {
        lock (_gate)
        {
            // 取了快照就不再欠一次写盘
            _pending = false;
            // Stops a pending debounce, so an immediate Save is not followed by a redundant timed
            // one.
            _soon?.Change(Timeout.Infinite, Timeout.Infinite);
            // Serialising inside the lock keeps sequence order equal to the order in which the
            // states were captured.
            return (++_seq, JsonSerializer.Serialize(this, Opts));
        }
    }

    void Write((long Seq, string Json) snap)
    {
        lock (_gate)
        {
            // 后台写可能晚到：比已经写下的旧的快照不再覆盖新的
            if (snap.Seq <= _written) return;
            // The lock is held through the disk IO, so two writes never interleave on the
            // temporary file.
            try
            {
                Directory.CreateDirectory(Dir);
                var tmp = FilePath + ".tmp";
                // Writing a side file first means a failure partway through leaves the previous
                // settings.json as it was.
                File.WriteAllText(tmp, snap.Json);
                File.Move(tmp, FilePath, overwrite: true);
                // Advanced only after the move succeeds, so after a failure a later snapshot can
                // still be written.
                _written = snap.Seq;
            }
            catch { }
        }
    }
}
