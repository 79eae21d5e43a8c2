/*
 * Captures unhandled AppDomain exceptions and unobserved task exceptions, logs each to crash.log,
 * and turns each first-seen one into a scrubbed JSON report saved as a queue file under the
 * reports folder. Report runs the pipeline in order: dedupe by reference, per-process cap, consent
 * check, per-signature daily limit kept in limits.json, payload build, atomic save. The
 * CrashReports setting then decides the next step: send at once, offer a send toast, or (for
 * "never") queue nothing and delete leftovers at the next start. Init must run first; it hooks the
 * handlers and schedules the delayed startup pass. Sending walks the queue oldest first and is
 * serialized by an Interlocked flag.
 */
using System.IO;
using System.Net.Http;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;

namespace OldSnap.Core;

/// <summary>
/// 把闪退报告发给开发者。
///
/// 隐私：
///   · 不发送截图 / 内容识别得到的文字 / 剪贴板 / 文件名 / 窗口标题 / 本机标识
///   · 唯一发送的标识是本应用随机生成、仅供本软件使用的 install_id
///   · 发送前逐条脱敏：绝对路径里的用户名、主机名、邮箱、URL 查询串、
///     令牌、长随机串、长数字串全部替换
///   · 脱敏在按字节截断之前做完
///   · 同一指纹每天至多 5 条，本地队列至多 20 份
/// </summary>
public static class CrashReporter
{
    // ───────────────────────── 限额 ─────────────────────────
    private const int MaxPending = 20;                 // 队列上限
    /// <summary>
    /// Counted in limits.json per signature and local calendar day, so the sixth report with one
    /// signature on one day is dropped before its payload is built.
    /// </summary>
    private const int MaxPerSignaturePerDay = 5;       // 同一指纹每天至多上报几条
    /// <summary>
    /// Compared with the count after it is incremented, so the 41st and later first-seen exceptions
    /// still reach crash.log but skip consent, queueing and toasts.
    /// </summary>
    private const int MaxPerProcess = 40;              // 本进程最多进入上报流程的异常个数
    /// <summary>
    /// Size of the breadcrumb ring; older crumbs are overwritten once 50 are stored.
    /// </summary>
    private const int CrumbCap = 50;
    private const int CrumbMaxChars = 160;
    /// <summary>
    /// Byte budgets for scrubbed UTF-8 text; the truncators fit the kept text into the budget minus
    /// 4 bytes, which leaves room for the 3-byte ellipsis.
    /// </summary>
    private const int StackMaxBytes = 32 * 1024 - 64;  // 掐在 32 KB 之内，留出 JSON 外壳
    private const int MessageMaxBytes = 2 * 1024 - 16;
    private const int CrumbsMaxBytes = 8 * 1024 - 16;
    /// <summary>
    /// Above 2 MiB, crash.log is moved to crash.old.log before the next append, so at most two log
    /// files exist.
    /// </summary>
    private const long LogRollBytes = 2 * 1024 * 1024;

    // ───────────────────────── 状态 ─────────────────────────
    private static readonly object Gate = new();
    /// <summary>
    /// Ring buffer: _crumbNext is the next slot to write and _crumbCount stops at CrumbCap; it is
    /// locked on the array itself, apart from Gate.
    /// </summary>
    private static readonly string[] _crumbs = new string[CrumbCap];
    private static int _crumbNext, _crumbCount;
    /// <summary>
    /// Uptime fallback when the process start time can't be read; it starts with the class, so it
    /// can be shorter than the real uptime.
    /// </summary>
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    // 用引用而不是标识：GetHashCode 会撞，撞上就可能把一个全新的异常判成“处理过了”而永久吞掉
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Exception, object?> _seen = new();
    /// <summary>
    /// Per-thread re-entry guard: a Report that leads to another Report on the same thread returns
    /// at once instead of recursing.
    /// </summary>
    [ThreadStatic] private static bool _inReport;
    private static bool _inited;
    private static int _reportedThisProcess;
    /// <summary>
    /// 1 while a send loop runs, 0 otherwise; it is swapped with Interlocked in SendPendingAsync.
    /// </summary>
    private static int _sending;                       // Interlocked 守卫
    /// <summary>
    /// Read and written only in ToastOnce, which runs on the UI dispatcher via OnUi.
    /// </summary>
    private static DateTime _lastToastUtc = DateTime.MinValue;
    private static bool _offeredAlways;                // 同一启动里只额外问一次
    /// <summary>
    /// Created on the first send and reused by later sends.
    /// </summary>
    private static HttpClient? _http;
    private static string? _installId;

    private static readonly JsonSerializerOptions JsonOpts = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static string Dir => AppSettings.Dir;
    private static string ReportsDir => Path.Combine(Dir, "reports");
    private static string LimitsFile => Path.Combine(ReportsDir, "limits.json");

    // ───────────────────────── 初始化 ─────────────────────────

    /// <summary>尽早挂上全局异常处理。全程自卫，绝不因上报本身而闪退。</summary>
    public static void Init()
    {
        // The whole body sits in try/catch, so nothing thrown while hooking handlers escapes Init.
        try
        {
            // A second Init call returns here, so handlers are never attached twice.
            if (_inited) return;
            _inited = true;

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // A thrown object that isn't an Exception is wrapped in one built from its string
                // form; IsTerminating becomes fatal, and a fatal report stops after it is saved.
                try { Report(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject, System.Globalization.CultureInfo.InvariantCulture)), "AppDomain", e.IsTerminating); }
                catch { }
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                // SetObserved runs after reporting and marks the task exception as observed.
                try { Report(e.Exception, "Task", fatal: false); e.SetObserved(); } catch { }
            };

            Breadcrumb("start v" + AppVersion());

            // 让截图流水线/托盘/钉图先就绪，再处理上次遗留的报告
            _ = Task.Run(async () =>
            {
                // The 6-second wait runs on a thread-pool thread, so the leftover pass never
                // blocks startup.
                try { await Task.Delay(6000).ConfigureAwait(false); HandlePendingAtStartup(); } catch { }
            });
        }
        catch { }
    }

    /// <summary>记下最近做了什麽。最多 50 条、每条 ≤160 字，仅存内存。</summary>
    public static void Breadcrumb(string? what)
    {
        // Null and empty crumbs are ignored.
        if (string.IsNullOrEmpty(what)) return;
        try
        {
            // Cut to 160 characters before the 13-character time prefix is added, so a stored line
            // is at most 173 characters.
            if (what.Length > CrumbMaxChars) what = what[..CrumbMaxChars];
            var line = DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " " + what;
            lock (_crumbs)
            {
                // Example: after 52 crumbs, _crumbNext is 2 and _crumbCount is 50, with slots 0
                // and 1 holding the two newest.
                _crumbs[_crumbNext] = line;
                _crumbNext = (_crumbNext + 1) % CrumbCap;
                if (_crumbCount < CrumbCap) _crumbCount++;
            }
        }
        catch { }
    }

    // ───────────────────────── 捕获 ─────────────────────────

    /// <summary>报告一次异常。任何路径都不得向上抛。</summary>
    public static void Report(Exception ex, string source, bool fatal)
    {
        if (ex is null || _inReport) return;
        _inReport = true;
        try
        {
            bool firstSight;
            lock (Gate)
            {
                // 同一异常会顺着多层异常处理各过一遍，只捕获一次
                firstSight = !_seen.TryGetValue(ex, out _);
                if (!firstSight) return;
                _seen.AddOrUpdate(ex, null);
                // Only first sightings count toward MaxPerProcess.
                _reportedThisProcess++;
            }
            source = string.IsNullOrEmpty(source) ? "Unknown" : source;

            // 本进程识别统计（不含文字/截图）写进面包屑
            try { Breadcrumb(ResStats.Line()); } catch { }

            // The local log is written before any cap or consent check, so every first-seen
            // exception reaches crash.log.
            WriteLocalLog(ex, source, fatal);

            // 单进程兜底：层层套的 handler 或连环弹窗可能让同一根本原因变成很多不同栈，指纹限流挡不住。
            if (Volatile.Read(ref _reportedThisProcess) > MaxPerProcess) return;

            var consent = Consent();
            if (consent == "never")
            {
                // With consent "never", nothing is queued; only non-fatal, non-Task errors get a
                // plain toast with the scrubbed message.
                if (!fatal && source != "Task") ShowPlainToast(ex);
                return;
            }

            var sig = Signature(ex);
            // The daily slot is used up here, before saving, so it still counts if the save below
            // fails.
            if (!AllowSignature(sig)) return;

            var json = BuildPayload(ex, source, fatal, sig);
            var saved = SavePending(sig, json);

            // Fatal or unsaved reports are left for HandlePendingAtStartup on the next launch.
            if (saved == null || fatal) return;   // 没存下来，或进程就快没了：下次启动再发

            if (consent == "always")
            {
                // Fire-and-forget: SendPendingAsync checks consent again and returns 0 if a send
                // is already running.
                _ = Task.Run(() => SendPendingAsync(userAsked: false));
                // Task-source errors are sent without a toast; the others get a short notice.
                if (source != "Task") OnUi(() => ToastOnce(Lang.T("出了点问题", "Something went wrong"), Lang.T("错误报告已自动发给开发者", "An error report was sent to the developer"), null));
            }
            else
            {
                // In "ask" mode, the toast click calls SendAfterConsent, which sends with
                // userAsked set.
                OnUi(() => ToastOnce(Lang.T("出了点问题", "Something went wrong"),
                                     Lang.T("点这里把错误报告发给开发者（不含截图和文字）", "Click to send an error report to the developer (no screenshots or text)"),
                                     SendAfterConsent));
            }
        }
        catch { }
        finally { _inReport = false; }
    }

    private static string Consent()
    {
        try
        {
            // Case and surrounding spaces are ignored, so " Always " becomes "always"; null
            // settings, an exception or any other value give "ask".
            var v = (App.Settings?.CrashReports ?? "ask").Trim().ToLowerInvariant();
            return v is "always" or "never" ? v : "ask";
        }
        catch { return "ask"; }
    }

    // ───────────────────────── 启动时的遗留处理 ─────────────────────────

    private static void HandlePendingAtStartup()
    {
        var consent = Consent();
        if (consent == "never")
        {
            // 用户早先关掉了，不发
            DeleteAllPending();
            return;
        }
        // 14 天没发出去的作废
        foreach (var f in PendingFiles())
        {
            // Files are aged by their last write time in UTC; one written more than 14 days ago is
            // deleted.
            try { if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalDays > 14) File.Delete(f); } catch { }
        }
        // The queue is listed again so expired files already deleted are not counted.
        var files = PendingFiles();
        if (files.Length == 0) return;

        // Not awaited; SendPendingAsync applies its own consent check and send guard.
        if (consent == "always") { _ = SendPendingAsync(userAsked: false); return; }

        // 关掉就退出再打开也会触发启动流程——必须冷却，不能每次启动都弹
        var marker = Path.Combine(ReportsDir, "asked.txt");
        // The marker holds the UTC ticks of the last prompt; if it is missing or unreadable,
        // askedAt stays MinValue and every file counts as new.
        var askedAt = DateTime.MinValue;
        try
        {
            if (File.Exists(marker) && long.TryParse(File.ReadAllText(marker).Trim(), out var t))
                askedAt = new DateTime(t, DateTimeKind.Utc);
        }
        catch { }
        var anyNew = false;
        // A prompt is shown only if some file was written after the last prompt. Example: prompted
        // at 10:00 with files from 09:00, no prompt; a new file from 11:00, prompt.
        foreach (var f in files) try { if (File.GetLastWriteTimeUtc(f) > askedAt) anyNew = true; } catch { }
        if (!anyNew) return;

        // The stamp is written before the toast is queued, so the prompt counts as given even if
        // ToastOnce throttles it.
        try { File.WriteAllText(marker, DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)); } catch { }

        // The count includes files older than the marker, since a send covers the whole queue.
        var count = files.Length;
        OnUi(() => ToastOnce(Lang.T("上次 OldSnap 出了点问题", "OldSnap ran into a problem last time"),
                             count > 1
                                ? Lang.T($"点这里把 {count} 份错误报告发给开发者（不含截图和文字）", $"Click to send {count} error reports to the developer (no screenshots or text)")
                                : Lang.T("点这里把错误报告发给开发者（不含截图和文字）", "Click to send an error report to the developer (no screenshots or text)"),
                             SendAfterConsent));
    }

    /// <summary>用户点了确认：立刻发；顺便（仅这里）提示一次“今后总是发送”。</summary>
    private static void SendAfterConsent()
    {
        // The send runs on the thread pool; all toast work goes back to the UI through OnUi.
        _ = Task.Run(async () =>
        {
            var ok = false;
            // ok is true only if at least one file was sent; it is false when another send was
            // already running, because that call returns 0.
            try { ok = await SendPendingAsync(userAsked: true).ConfigureAwait(false) > 0; } catch { }
            OnUi(() =>
            {
                try
                {
                    if (!ok) { OldSnap.UI.ToastHost.Show(Lang.T("这次没发出去", "Couldn't send it this time"), Lang.T("报告留在本地，下次启动再试", "The report is kept and will be retried next start"), null, null, 0, OldSnap.UI.ToastKind.Warning); return; }
                    OldSnap.UI.ToastHost.Show(Lang.T("已发送，谢谢", "Sent, thank you"), Lang.T("我会照着它修", "I'll use it to fix the bug"), null, null, 0, OldSnap.UI.ToastKind.Auto);
                    // Offered at most once per process, and only while the setting is still "ask".
                    if (!_offeredAlways && Consent() == "ask")
                    {
                        _offeredAlways = true;
                        OldSnap.UI.ToastHost.Show(Lang.T("以后自动发送？", "Send automatically next time?"),
                                                  Lang.T("之后出错就直接发，不再问", "Future reports go out without asking"),
                                                  () =>
                                                  {
                                                      // Once saved as "always", later Report calls and
                                                      // startup passes send without asking.
                                                      try { App.Settings.CrashReports = "always"; App.Settings.Save(); OldSnap.UI.ToastHost.Show(Lang.T("好，以后自动发送", "OK, reports will be sent automatically"), Lang.T("可以在设置里随时关掉", "You can turn this off in Settings"), null, null, 0, OldSnap.UI.ToastKind.Auto); }
                                                      catch { }
                                                  }, Lang.T("自动发送", "Always send"), 8000, OldSnap.UI.ToastKind.Info);
                    }
                }
                catch { }
            });
        });
    }

    // ───────────────────────── 工具 ─────────────────────────

    private static void OnUi(Action a)
    {
        try
        {
            // With no application, or a dispatcher that is shutting down, the action is dropped
            // without running.
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d == null || d.HasShutdownStarted || d.HasShutdownFinished) return;
            // The action is wrapped so an exception inside it never reaches the dispatcher.
            d.BeginInvoke(DispatcherPriority.Background, (Action)(() => { try { a(); } catch { } }));
        }
        catch { }
    }

    /// <summary>10 秒内只弹一次（后台连环异常 / 反复关掉再闪退 不连环弹）。</summary>
    private static void ToastOnce(string title, string detail, Action? click)
    {
        var now = DateTime.UtcNow;
        // A throttled toast is dropped, not deferred. Example: a toast at 0 s is shown, one at 4 s
        // is dropped, one at 11 s is shown.
        if ((now - _lastToastUtc).TotalSeconds < 10) return;
        _lastToastUtc = now;
        OldSnap.UI.ToastHost.Show(title, detail, click, Lang.T("发送", "Send"), 9000, OldSnap.UI.ToastKind.Warning);
    }

    /// <summary>僅本地存檔时轻提示一次（文案已脱敏）。</summary>
    private static void ShowPlainToast(Exception ex)
    {
        var msg = "";
        // The message is scrubbed before display; a scrub failure leaves an empty detail line.
        try { msg = Scrub(ex.Message ?? ""); } catch { }
        OnUi(() => ToastOnce(Lang.T("出了点问题", "Something went wrong"), msg, null));
    }

    /// <summary>本机日志（crash.log）。超过 2 MB 自己滚动一次。</summary>
    private static void WriteLocalLog(Exception ex, string source, bool fatal)
    {
        try
        {
            // The app data folder is created first, because the append below won't create it.
            Directory.CreateDirectory(Dir);
            var path = Path.Combine(Dir, "crash.log");
            try
            {
                var fi = new FileInfo(path);
                // Rolling deletes the old file and then moves the current one; if either step
                // fails, appending continues to the large file.
                if (fi.Exists && fi.Length > LogRollBytes)
                {
                    var old = Path.Combine(Dir, "crash.old.log");
                    File.Delete(old); File.Move(path, old);
                }
            }
            catch { }
            // Unlike the payload, this local entry holds the full unscrubbed ex.ToString() and is
            // stamped in local time.
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] v{AppVersion()} {source}{(fatal ? " fatal" : "")} {ex}\n\n");
        }
        catch { }
    }

    // ───────────────────────── 指纹 ─────────────────────────

    /// <summary>相同根本原因 = 相同签名。内部类型名 + 前 5 个 OldSnap.* 帧，取 SHA-256 前 16 个十六进制。</summary>
    public static string Signature(Exception ex)
    {
        try
        {
            // Unwrapping first stops a wrapper exception from changing the signature of the same
            // bug.
            var root = Unwrap(ex);
            var ours = new List<string>();
            var others = new List<string>();
            StackFrame[]? frames = null;
            // false skips file and line information, so only method identities feed the hash.
            try { frames = new StackTrace(root, false).GetFrames(); } catch { }
            if (frames != null)
            {
                foreach (var f in frames)
                {
                    System.Reflection.MethodBase? m = null;
                    try { m = f.GetMethod(); } catch { }
                    if (m == null) continue;
                    var t = m.DeclaringType?.FullName ?? "?";
                    var name = Normalize(t + "." + m.Name);
                    // The first three frames of any type are kept as a fallback basis.
                    if (others.Count < 3) others.Add(name);
                    if (t.StartsWith("OldSnap.", StringComparison.Ordinal) || t == "OldSnap")
                    {
                        // Consecutive identical names, such as recursion or steps of one async
                        // method, are stored once; collection stops at five names.
                        if (ours.Count == 0 || ours[^1] != name) ours.Add(name);
                        if (ours.Count >= 5) break;
                    }
                }
            }
            // If no OldSnap frame exists, the first three frames of any type form the basis.
            if (ours.Count == 0) ours = others;

            // Example basis: "System.NullReferenceException|OldSnap.A.Run|OldSnap.B.Load", hashed
            // as UTF-8.
            var basis = root.GetType().FullName + "|" + string.Join("|", ours);
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(basis));
            // 16 hex characters are the first 8 bytes of the SHA-256 hash, in lowercase.
            return Convert.ToHexString(hash)[..16].ToLowerInvariant();
        }
        catch { return "0000000000000000"; }
    }

    /// <summary>
    /// Async state-machine names of the form &lt;Name&gt;d__N become Name, and counters like __5 or
    /// __5_2 are removed, so renumbering between builds doesn't split one bug into several
    /// signatures.
    /// </summary>
    private static readonly Regex AsyncName = new("<([^>]*)>d__\\d+", RegexOptions.Compiled);
    private static readonly Regex LambdaNum = new("__\\d+(_\\d+)?", RegexOptions.Compiled);
    private static string Normalize(string s) { s = AsyncName.Replace(s, "$1"); s = LambdaNum.Replace(s, ""); return s; }

    private static Exception Unwrap(Exception ex)
    {
        // 窗口/异步事件里常见包装层：反复下钻到最内层再算指纹，同一 bug 才是同一签名
        for (int i = 0; i < 8 && ex is not null; i++)
        {
            Exception? inner = null;
            if (ex is System.Reflection.TargetInvocationException or System.TypeInitializationException) inner = ex.InnerException;
            else if (ex is AggregateException ae && ae.InnerExceptions.Count == 1) inner = ae.InnerExceptions[0];
            if (inner is null) break;
            ex = inner;
        }
        return ex;
    }

    // ───────────────────────── 限流 ─────────────────────────

    private static bool AllowSignature(string sig)
    {
        // Gate is held across the read-modify-write of limits.json, so concurrent reports can't
        // lose increments.
        lock (Gate)
        {
            Limits? lim = null;
            // The day is the local date; counts reset when this string differs from the stored
            // Day.
            var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            try { if (File.Exists(LimitsFile)) lim = JsonSerializer.Deserialize<Limits>(File.ReadAllText(LimitsFile), (JsonSerializerOptions?)null); } catch { }
            // A missing, unreadable or other-day file, or a null map, starts a fresh count for
            // today.
            if (lim is null || lim.Day != today || lim.N is null) lim = new Limits { Day = today };

            // An unseen signature gives n = 0, so its first report is allowed and stored as 1.
            lim.N.TryGetValue(sig, out var n);
            if (n >= MaxPerSignaturePerDay) return false;
            lim.N[sig] = n + 1;
            try { Directory.CreateDirectory(ReportsDir); File.WriteAllText(LimitsFile, JsonSerializer.Serialize(lim)); } catch { }
            return true;
        }
    }

    internal sealed class Limits { public string Day { get; set; } = ""; public Dictionary<string, int> N { get; set; } = new(); }

    // ───────────────────────── 构建报告 ─────────────────────────

    /// <summary>登记字段是锁死的固定集合；返回 UTF-8 JSON。stack/message/breadcrumbs 均已脱敏并按字节截断。</summary>
    private static string BuildPayload(Exception ex, string source, bool fatal, string sig)
    {
        // Type and message come from the unwrapped root; the stack uses the outer ex.ToString(),
        // which includes the wrappers.
        var root = Unwrap(ex);
        // monitors and scales start at 0 and empty; they stay that way if screen enumeration below
        // fails.
        var msg = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["app_version"] = AppVersion(),
            ["os"] = Safe(OsName),
            ["os_build"] = Safe(OsBuild),
            ["runtime"] = Safe(() => System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription),
            ["arch"] = Safe(() => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture + "/" + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture),
            ["monitors"] = 0,
            ["scales"] = new List<double>(),
            ["ui_lang"] = Safe(() => Lang.Code),
            ["locale"] = Safe(() => System.Globalization.CultureInfo.CurrentUICulture.Name),
            ["source"] = Trunc(source, 32),
            ["fatal"] = fatal,
            ["signature"] = sig,
            ["exc_type"] = Trunc(root.GetType().FullName ?? "Exception", CrumbMaxChars),
            ["message"] = TruncBytes(Scrub(root.Message ?? ""), MessageMaxBytes),
            ["stack"] = TruncBytes(Scrub(ex.ToString()), StackMaxBytes),
            ["breadcrumbs"] = TruncBytesTail(Scrub(CrumbText()), CrumbsMaxBytes),
            ["uptime_s"] = Uptime(),
            ["install_id"] = InstallId(),
            ["ts"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)
        };
        try
        {
            var list = Screens.All();   // 只计数与倍率，绝不取屏幕坐标/序列
            msg["monitors"] = list.Count;
            // monitors is the full count, while scales are rounded to 2 decimals and limited to 8
            // values.
            msg["scales"] = list.Select(m => Math.Round(m.Scale, 2)).Take(8).ToList();
        }
        catch { }
        return JsonSerializer.Serialize(msg, JsonOpts);
    }

    private static string CrumbText()
    {
        lock (_crumbs)
        {
            var sb = new StringBuilder();
            // Example: count 50 and next 2 give start 2, read 2..49 then 0 and 1, oldest to
            // newest; count 3 and next 3 give start 0.
            var start = (_crumbNext - _crumbCount + CrumbCap) % CrumbCap;
            for (int i = 0; i < _crumbCount; i++) { sb.Append(_crumbs[(start + i) % CrumbCap]); sb.Append('\n'); }
            return sb.ToString();
        }
    }

    /// <summary>
    /// A delegate that throws or returns null yields ""; the result is at most 120 characters.
    /// </summary>
    private static string Safe(Func<string> f) { try { return Trunc(f() ?? "", 120); } catch { return ""; } }

    private static string AppVersion()
    {
        // Only Major.Minor.Build is reported; Revision is dropped.
        try { var v = typeof(CrashReporter).Assembly.GetName().Version!; return $"{v.Major}.{v.Minor}.{v.Build}"; } catch { return "0.0.0"; }
    }

    private static string OsBuild()
    {
        var v = Environment.OSVersion.Version;
        var ubr = "";
        // UBR is appended only when the registry holds it as an int, e.g. build 22631 with UBR
        // 3880 gives "10.0.22631.3880".
        try { using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"); if (key?.GetValue("UBR") is int u) ubr = u.ToString(System.Globalization.CultureInfo.InvariantCulture); } catch { }
        return $"{v.Major}.{v.Minor}.{v.Build}" + (ubr != "" ? "." + ubr : "");
    }

    private static string OsName()
    {
        var v = Environment.OSVersion.Version;
        // Major version 10 with build 22000 or higher is named Windows 11; DisplayVersion is
        // appended only when it is at most 8 characters.
        string name = v.Major == 10 && v.Build >= 22000 ? "Windows 11" : v.Major == 10 ? "Windows 10" : "Windows " + v.Major + "." + v.Minor;
        try { using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"); if (key?.GetValue("DisplayVersion") is string dv && dv.Length <= 8) name += " " + dv; } catch { }
        return name;
    }

    private static long Uptime()
    {
        // Uptime is the local-time difference from the process start time.
        try { using var p = Process.GetCurrentProcess(); return (long)(DateTime.Now - p.StartTime).TotalSeconds; }
        catch { return (long)_clock.Elapsed.TotalSeconds; }
    }

    /// <summary>第一次生成并固化到 app 数据目录，之后不变（Guid.ToString("N") = 32 位小写十六进制）。</summary>
    private static string InstallId()
    {
        if (_installId != null) return _installId;
        var p = Path.Combine(Dir, "install.id");
        try
        {
            // Any Guid format in the file is accepted and returned in "N" form.
            if (File.Exists(p) && Guid.TryParse(File.ReadAllText(p).Trim(), out var g)) return _installId = g.ToString("N");
        }
        catch { }
        var id = Guid.NewGuid().ToString("N");
        // If the write fails, this id still serves the process, but the next launch generates a
        // new one.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(p, id); } catch { }
        return _installId = id;
    }

    // ───────────────────────── 脱敏 ─────────────────────────
    // 要删掉的：绝对路径里的用户名 / 主机名 / 邮箱 / URL 查询串 / 长十六进制 / 长随机串
    // 要留下的：框架名 / OldSnap 类型与方法名 / 行号

    private static readonly Regex RxEmail    = new("[A-Za-z0-9._%+\\-]+@[A-Za-z0-9.\\-]+\\.[A-Za-z]{2,}", RegexOptions.Compiled);
    /// <summary>
    /// Matches a drive path under Users or Documents and Settings up to the end of the profile
    /// folder name; only that prefix becomes %USER%.
    /// </summary>
    private static readonly Regex RxUsersPath = new(@"(?i)\b[A-Z]:[\\/]+(?:Users|Documents and Settings)[\\/]+[^\\/:*?""<>|\r\n]+", RegexOptions.Compiled);
    /// <summary>
    /// \\server\share becomes \\%HOST%, so the share name is removed too.
    /// </summary>
    private static readonly Regex RxUnc      = new(@"\\\\[^\\\s]+\\[^\\\s]+", RegexOptions.Compiled);
    /// <summary>
    /// The scheme word and spacing are kept through $1$2; only the credential becomes
    /// &lt;token&gt;.
    /// </summary>
    private static readonly Regex RxBearer   = new(@"(?i)\b(Bearer|Basic)(\s+)[A-Za-z0-9._~+/=\-]+", RegexOptions.Compiled);
    /// <summary>
    /// The value runs up to whitespace, a comma, a semicolon, an ampersand or a quote; the key name
    /// and separator are kept.
    /// </summary>
    private static readonly Regex RxSecretKv = new(@"(?i)\b(token|access_token|refresh_token|api[_\-]?key|key|secret|password|passwd|pwd|sig|signature|code)(\s*[:=]\s*)[^\s,;&""']+", RegexOptions.Compiled);
    private static readonly Regex RxJwt      = new(@"\beyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]*", RegexOptions.Compiled);
    private static readonly Regex RxKey      = new(@"\b(sk|pk|rk|whsec)[-_][A-Za-z0-9_\-]{8,}", RegexOptions.Compiled);
    // 判定为“疑似密钥”的长串：32 位以上的 base64 / base64url / 十六进制，且同时含数字和字母。
    // 放在后面兜底，挡住前面几条漏掉的。
    private static readonly Regex RxLongToken = new(@"(?<![A-Za-z0-9+/=_\-])(?=[A-Za-z0-9+/=_\-]*\d)(?=[A-Za-z0-9+/=_\-]*[A-Za-z])[A-Za-z0-9+/=_\-]{32,}", RegexOptions.Compiled);
    private static readonly Regex RxQuery    = new(@"(?i)(https?://[^\s?#""']+)\?[^\s""']*", RegexOptions.Compiled);
    /// <summary>
    /// Runs of 7 or more digits become &lt;num&gt;; shorter numbers, such as line numbers, stay.
    /// </summary>
    private static readonly Regex RxDigits   = new(@"\d{7,}", RegexOptions.Compiled);

    /// <summary>脱敏。顺序有讲究：先替换路径和主机，再替换令牌类串，最后替换残留的本机用户名和计算机名。</summary>
    public static string Scrub(string? s)
    {
        // Null returns "" and empty returns itself, so callers never get null.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        try
        {
            var userProfile = "";
            try { userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? ""; } catch { }
            // The profile path goes first and is matched case-insensitively, e.g. a path under the
            // profile becomes %USER%\Desktop\a.txt; the length guard skips values as short as a
            // drive root.
            if (userProfile.Length > 3) s = ReplaceIgnoreCase(s, userProfile.TrimEnd('\\'), "%USER%");
            s = RxUsersPath.Replace(s, @"%USER%");
            s = RxUnc.Replace(s, @"\\%HOST%");
            // Queries are cut before the email and token rules run, so values inside them never
            // reach those rules.
            s = RxQuery.Replace(s, "$1?…");
            s = RxEmail.Replace(s, "<email>");
            s = RxJwt.Replace(s, "<token>");
            s = RxKey.Replace(s, "<token>");
            s = RxBearer.Replace(s, "$1$2<token>");
            s = RxSecretKv.Replace(s, "$1$2<token>");
            // The long-token rule runs after the specific rules, whose <token> placeholders are
            // too short to match it.
            s = RxLongToken.Replace(s, "<token>");
            // Runs last among the patterns, so digits already absorbed into tokens are not also
            // counted as <num>.
            s = RxDigits.Replace(s, "<num>");

            // 兜底：残留的本机用户名、计算机名
            var user = ""; try { user = Environment.UserName ?? ""; } catch { }
            // The user name is replaced only when at least 3 characters long and not touching
            // other letters or digits, so short names don't damage ordinary words.
            if (user.Length >= 3) s = Regex.Replace(s, "(?i)(?<![A-Za-z0-9])" + Regex.Escape(user) + "(?![A-Za-z0-9])", "%USER%");
            var host = ""; try { host = Environment.MachineName ?? ""; } catch { }
            if (host.Length >= 3) s = Regex.Replace(s, "(?i)(?<![A-Za-z0-9])" + Regex.Escape(host) + "(?![A-Za-z0-9])", "%PC%");

            return s;
        }
        catch { return "<scrub failed>"; }
    }

    private static string ReplaceIgnoreCase(string s, string find, string with)
    {
        if (string.IsNullOrEmpty(find)) return s;
        // Ordinal, case-insensitive, and every occurrence is replaced.
        return s.Replace(find, with, StringComparison.OrdinalIgnoreCase);
    }

    // ───────────────────────── 截断 ─────────────────────────

    private static string Trunc(string? s, int max) => (s ?? "").Length <= max ? (s ?? "") : s![..max];

    /// <summary>按 UTF-8 字节截到上限内，避免 JSON/服务端字节上限被表情与非 ASCII 撑大。</summary>
    private static string TruncBytes(string? s, int maxBytes)
    {
        // Text already within the budget is returned unchanged, with no ellipsis.
        if (string.IsNullOrEmpty(s) || Encoding.UTF8.GetByteCount(s) <= maxBytes) return s ?? "";
        int lo = 0, hi = s.Length;
        while (lo < hi)
        {
            // Binary search for the longest prefix whose UTF-8 size fits maxBytes - 4; rounding
            // mid up lets lo advance. Example: 3000 ASCII characters with a 2032-byte budget keep
            // 2028 characters plus "…".
            int mid = (lo + hi + 1) / 2;
            if (Encoding.UTF8.GetByteCount(s.AsSpan(0, mid)) <= maxBytes - 4) lo = mid; else hi = mid - 1;
        }
        // Steps back one character so a surrogate pair is never split.
        if (lo > 0 && char.IsHighSurrogate(s[lo - 1])) lo--;
        return s[..lo] + "…";
    }

    private static string TruncBytesTail(string? s, int maxBytes)
    {
        if (string.IsNullOrEmpty(s) || Encoding.UTF8.GetByteCount(s) <= maxBytes) return s ?? "";
        int lo = 0, hi = s.Length;
        while (lo < hi)
        {
            // Searches for the smallest start index whose suffix fits, so the newest breadcrumbs
            // at the end are kept.
            int mid = (lo + hi) / 2;
            if (Encoding.UTF8.GetByteCount(s.AsSpan(mid)) <= maxBytes - 4) hi = mid; else lo = mid + 1;
        }
        // Skips a lone low surrogate left at the cut.
        if (lo < s.Length && char.IsLowSurrogate(s[lo])) lo++;
        return "…" + s[lo..];
    }

    // ───────────────────────── 队列文件 ─────────────────────────

    private static string[] PendingFiles()
    {
        try
        {
            if (!Directory.Exists(ReportsDir)) return Array.Empty<string>();
            // Names start with a UTC timestamp, so ordinal order is oldest first; leftover .tmp
            // files don't match the pattern.
            return Directory.GetFiles(ReportsDir, "r-*.json").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    private static string? SavePending(string sig, string json)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(ReportsDir);
                // The name holds a UTC timestamp to the millisecond, the signature and 6 random
                // hex characters, so two reports in the same millisecond don't collide.
                var name = "r-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture) + "-" + sig + "-" + Guid.NewGuid().ToString("N")[..6] + ".json";
                var path = Path.Combine(ReportsDir, name);
                var tmp = path + ".tmp";
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(tmp, json, new UTF8Encoding(false));   // 先写临时文件再改名，中途闪退不会留下半截
                File.Move(tmp, path);
                // 队列上限（按文件名=时间排序，优先丢最旧的）
                var files = PendingFiles();
                // Example: with 22 files, indexes 0 and 1, the two oldest, are deleted.
                for (int i = 0; i < files.Length - MaxPending; i++) { try { File.Delete(files[i]); } catch { } }
                // null tells Report the file is gone, so no toast or send follows.
                return File.Exists(path) ? path : null;
            }
            catch { return null; }
        }
    }

    private static void DeleteAllPending()
    {
        foreach (var f in PendingFiles()) { try { File.Delete(f); } catch { } }
    }

    // ───────────────────────── 发送 ─────────────────────────

    /// <summary>发送队列里的报告。用 Interlocked 互斥（多份报告可能同时触发发送）。返回本次成功发出的份数。</summary>
    private static async Task<int> SendPendingAsync(bool userAsked)
    {
        // A call made while another send runs returns 0 at once and leaves the queue alone.
        if (Interlocked.Exchange(ref _sending, 1) == 1) return 0;
        int sent = 0;
        try
        {
            // Automatic sends check consent again at send time, so switching away from "always"
            // stops them.
            if (!userAsked && Consent() != "always") return 0;
            // The client has a 10-second timeout, and each request also has an 8-second token
            // below.
            _http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var version = AppVersion(); var install = InstallId();
            foreach (var f in PendingFiles())
            {
                string json;
                // An unreadable file is skipped and stays queued.
                try { json = File.ReadAllText(f, Encoding.UTF8); } catch { continue; }
                int code;
                try
                {
                    // 独立消息对象：同一 HttpRequestMessage 实例不能被重复发送
                    using var req = new HttpRequestMessage(HttpMethod.Post, "https://crash-reports.example/api/v1/telemetry/crash");
                    req.Headers.TryAddWithoutValidation("X-OS-Ver", version);
                    req.Headers.TryAddWithoutValidation("X-OS-Install", install);
                    req.Headers.TryAddWithoutValidation("X-OS-Lang", Safe(() => Lang.Code));
                    req.Content = new StringContent(json, new UTF8Encoding(false), "application/json");
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    // The status code is read without checking success; the branches below decide
                    // what happens to the file.
                    using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
                    code = (int)resp.StatusCode;
                }
                catch { break; }   // 没网/超时：留在队列里，下次启动或下次报错再试

                // 2xx deletes the file and counts it; 429 or 5xx stops the loop and keeps this
                // file and later ones; any other code, including other 4xx, deletes the file
                // without counting it.
                if (code is >= 200 and < 300) { sent++; TryDelete(f); }
                else if (code == 429 || code >= 500) break;   // 限流/服务器压力：别刷，这轮到此为止
                else TryDelete(f);                            // 4xx 不可重试（内容不合规等）
            }
        }
        catch { }
        finally { Interlocked.Exchange(ref _sending, 0); }
        // Only 2xx responses are counted, which is the success test SendAfterConsent uses.
        return sent;
    }

    private static void TryDelete(string f) { try { File.Delete(f); } catch { } }
}
