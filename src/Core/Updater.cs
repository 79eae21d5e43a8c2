/*
 * Checks a remote manifest for a newer build: first a few seconds after start, then hourly, and
 * again after the machine wakes from sleep. It publishes the result through Latest and the Changed
 * event. A normal release is offered with a toast and the update window. A mandatory, trusted
 * release below the configured minimum version locks the UI once no recording or capture is
 * running. StartDownload keeps a single UpdateJob. DownloadAsync streams the package into a .part
 * file while hashing it, and renames it only after the SHA-256 and the ECDSA manifest signature
 * both check out. Apply re-validates that file, launches a PowerShell script that waits for this
 * process to exit and swaps the exe, then quits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using OldSnap.Capture.Scroll;
using OldSnap.Record;
using OldSnap.UI;

namespace OldSnap.Core;

/// 应用内更新。启动后几秒查一次，之后每小时一次；发现新版本就弹个提示气泡。
/// 安装包先校验签名和 SHA-256，再由一个 PowerShell 脚本等进程退出、替换 exe 并重新拉起。
public static class Updater
{
    // 更新签名公钥，私钥离线签清单。
    //   payload  = version + "\n" + sha256 + "\n" + url + "\n" + channel
    //   signature= base64(DER 格式的 ECDSA-SHA256 签名)
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\n"
        + "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE96ogfpnWYC2f5xF00fm4o/W90gtw\r\n"
        + "jV83PEBskf/nG7NAmwDPeZrl8OXQYEw52baedcwLitwloA1hgbjym7JnHA==\r\n"
        + "-----END PUBLIC KEY-----";

    /// <summary>
    /// Overwritten by every check, automatic or manual, and set to null when the manifest reports
    /// nothing newer.
    /// </summary>
    public static UpdateInfo? Latest { get; private set; }
    /// 需要马上更新的版本；锁住界面后弹更新窗口。
    public static UpdateInfo? Forced { get; private set; }

    /// <summary>
    /// Fires first after 4 seconds; its own Tick then stretches the interval to one hour before
    /// checking, so later ticks are hourly.
    /// </summary>
    private static DispatcherTimer? _timer;
    /// <summary>
    /// Non-null only while EnterForced is polling for Busy() to clear; it also stops a second poll
    /// timer from being created.
    /// </summary>
    private static DispatcherTimer? _waitIdle;
    /// <summary>
    /// Held for the whole of CheckAsync so that overlapping timer, resume and manual checks return
    /// early instead of fetching twice. It is read and set without locking.
    /// </summary>
    private static bool _busy;
    /// <summary>
    /// Stamped by FetchAsync once the remote call returns. MinValue makes the first CheckSoon
    /// always pass its 20-second test.
    /// </summary>
    private static DateTime _lastCheck = DateTime.MinValue;
    /// 已经用 toast 提示过的版本，关气泡或忽略都算，免得每次起来都弹一次。
    private static string? _toasted;

    /// <summary>
    /// The single current download. StartDownload replaces it, and Apply and ValidateReadyPackage
    /// take the expected file, size and hash from it.
    /// </summary>
    public static UpdateJob? Job { get; private set; }

    /// 静默下载/安装过程中才弹这个浮窗；稍后再说或者没有更新时一定藏起来。
    private static ToastHandle? _jobToast;

    public static event System.Action? Changed;

    /// <summary>
    /// An exception from any subscriber is swallowed here, which also skips the handlers after it
    /// in the invocation list.
    /// </summary>
    internal static void RaiseChanged()
    {
        try { Changed?.Invoke(); } catch { }
    }

    public static void StartBackground()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // The interval is changed before awaiting, so a slow check cannot make the timer fire
        // again at the 4-second rate.
        _timer.Tick += async (_, _) => { _timer.Interval = TimeSpan.FromHours(1); await CheckAsync(false); };
        _timer.Start();

        // 电脑睡一觉醒来会久等一个小时才查一次；醒来后补查一次。
        var d = System.Windows.Application.Current.Dispatcher;
        // If subscribing to power events fails, the error is ignored and only the hourly timer
        // remains.
        try
        {
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode != PowerModes.Resume) return;
                // Marshals onto the dispatcher captured above before a DispatcherTimer is created.
                d.BeginInvoke(() =>
                {
                    // A one-shot 8-second delay after each resume; the tick stops the timer first,
                    // so each resume yields at most one CheckSoon call.
                    var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                    t.Tick += (_, _) => { t.Stop(); CheckSoon(); };
                    t.Start();
                });
            };
        }
        catch { }
    }

    /// resume 后补查一次；20 秒内刚查过就不查。
    public static void CheckSoon()
    {
        // Example: if the hourly tick fetched 10 seconds ago, 10 < 20 and nothing happens; with
        // _lastCheck still at MinValue the check always runs.
        if ((DateTime.UtcNow - _lastCheck).TotalSeconds < 20) return;
        // The task is discarded; CheckAsync catches every exception itself and returns an empty
        // string for automatic checks.
        _ = CheckAsync(false);
    }

    /// 拿远端清单，没有新版本时返回 null。
    /// <paramref name="ct"/> 由调用方给，手动检查能拖几十秒也不让界面干等。
    public static async Task<UpdateInfo?> FetchAsync(CancellationToken ct)
    {
        // Any setting other than exactly "beta" means stable. The channel chosen here also goes
        // into the signed payload checked by Verify.
        var channel = App.Settings.UpdateChannel == "beta" ? "beta" : "stable";
        var j = await Cloud.CheckUpdateAsync(channel, ct);
        _lastCheck = DateTime.UtcNow;
        // A non-object reply, a missing "available" field, or any value other than JSON true all
        // count as no update.
        if (j.ValueKind != JsonValueKind.Object || !j.TryGetProperty("available", out var avail) || avail.ValueKind != JsonValueKind.True)
            return null;
        // Str turns missing or non-string fields into empty strings, so none of these fields ends
        // up null.
        var info = new UpdateInfo
        {
            Version = Str(j, "version"),
            Url = Str(j, "url"),
            Sha256 = Str(j, "sha256"),
            Signature = Str(j, "signature"),
            NotesZh = Str(j, "notes_zh"),
            NotesEn = Str(j, "notes_en"),
            Channel = channel,
            Mandatory = j.TryGetProperty("mandatory", out var mv) && mv.ValueKind == JsonValueKind.True
        };
        // Size is assigned only when "size" is a JSON number that fits an Int64; fractional or
        // string values leave it untouched.
        if (j.TryGetProperty("size", out var sv) && sv.ValueKind == JsonValueKind.Number && sv.TryGetInt64(out var n)) info.Size = n;
        // A manifest without a version counts as no update, even when "available" is true.
        if (string.IsNullOrEmpty(info.Version)) return null;
        // 真的要强制更新才去问一次 config——普通升级这里省一轮请求。
        if (info.Mandatory)
        {
            try
            {
                // The caller's token still cancels this request, but the config call gets at most
                // 6 seconds of its own.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(6));
                var cfgJson = await Cloud.ConfigAsync(cts.Token);
                // True only if both versions parse and the running one is strictly lower. Running
                // 2.3 with min_version 2.4 gives true; an empty min_version gives false, so
                // nothing is forced.
                info.BelowMinVersion = VersionLess(Cloud.Version, Str(cfgJson, "min_version"));
            }
            catch { /* 取不到就不强制，放行 */ }
        }
        return info;
    }

    public static async Task<string> CheckAsync(bool manual)
    {
        // Returns a status text instead of waiting for the running check.
        if (_busy) return Lang.T("正在检查…", "Checking…");
        // A manual check during a running download reopens the window on that job rather than
        // fetching again.
        if (manual && Job is { Running: true })
        {
            UpdateWindow.Open(Job.Info, Forced != null);
            return Lang.T("正在下载 " + Job.Info.Version, "Downloading " + Job.Info.Version);
        }
        _busy = true;
        try
        {
            UpdateInfo? info;
            // The whole fetch, including the optional config call, shares this 20-second budget.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                info = await FetchAsync(cts.Token);
            Latest = info;
            RaiseChanged();
            if (info == null) return Lang.T("已经是最新版本 ", "You're on the latest version ") + Cloud.Version;

            // A mandatory update forces only a version below the configured minimum; otherwise it
            // is offered like any other.
            if (info.BelowMinVersion)
            {
                // An untrusted required release is never forced. A manual check still shows it
                // unlocked, and the caller gets the signature message.
                if (!info.Trusted)
                {
                    if (manual) UpdateWindow.Open(info, false);
                    return SignatureMessage();
                }
                // EnterForced checks Mandatory and Trusted again before locking anything.
                EnterForced(info);
                return Lang.T(info.Version + " 需要马上更新", info.Version + " is a required update");
            }
            if (manual)
            {
                UpdateWindow.Open(info, false);
                return Lang.T("发现新版本 ", "Found version ") + info.Version;
            }
            // Automatic checks stay silent if auto-update is off, the user skipped this version,
            // or it was already toasted in this process.
            if (!App.Settings.AutoUpdate || App.Settings.SkippedVersion == info.Version || _toasted == info.Version) return "";
            // No toast over an open update window or a running download.
            if (UpdateWindow.IsOpen || (Job is { Running: true })) return "";
            // Marked before showing, so the next hourly tick won't toast the same version again
            // even if the toast is ignored.
            _toasted = info.Version;
            ToastHost.Show(
                Lang.T("OldSnap " + info.Version + " 可以更新", "OldSnap " + info.Version + " is available"),
                FirstLine(info.Notes) ?? Lang.T("点「查看」看看这次改了什么", "Click View to see what's new"),
                () => UpdateWindow.Open(info, false),
                Lang.T("查看", "View"),
                0,
                ToastKind.Info);
            return "";
        }
        catch (Exception ex)
        {
            // Failed automatic checks are silent; manual ones get Cloud.Explain's wording for the
            // exception.
            return manual ? Cloud.Explain(ex) : "";
        }
        finally { _busy = false; }
    }

    /// 更新说明里第一条非空的行（去掉开头的 - / * / · 之类），当摘要放进提示气泡。
    private static string? FirstLine(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes)) return null;
        foreach (var raw in notes.Split('\n'))
        {
            // The first Trim also strips the \r left by splitting CRLF text on \n. Example: "- •
            // Fixed crash\r" becomes "Fixed crash".
            var line = raw.Trim().TrimStart('-', '*', '·', '•', ' ').Trim();
            if (line.Length > 0) return line;
        }
        return null;
    }

    /// 强制更新：等录制、截图结束后再锁住界面，弹出更新窗口。
    private static void EnterForced(UpdateInfo info)
    {
        // Guards calls that come from anywhere other than CheckAsync; only a mandatory, trusted
        // release can lock.
        if (info is not { Mandatory: true, Trusted: true }) return;
        Forced = info;
        // Already locked: just bring the locked window back for the new info.
        if (App.UpdateLock) { UpdateWindow.Open(info, true); return; }
        if (Busy())
        {
            // 放开那一刻才锁得住：录制不等人，直接锁会掐断一次正在进行的录制。
            if (_waitIdle != null) return;
            _waitIdle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // Polls every 500 ms. The first tick that finds nothing busy stops and clears the
            // timer before locking.
            _waitIdle.Tick += (_, _) => { if (Busy()) return; _waitIdle.Stop(); _waitIdle = null; Lock(); };
            _waitIdle.Start();
            return;
        }
        Lock();
    }
    /// <summary>
    /// A recording, a scroll capture, or an open capture session all count as busy.
    /// </summary>
    private static bool Busy() => Recorder.IsBusy || ScrollCapture.IsRunning || Capture.CaptureSession.Current != null;

    private static void Lock()
    {
        // ReleaseForced may have run between scheduling and this call; in that case nothing is
        // locked.
        if (Forced == null) return;
        App.UpdateLock = true;
        // Open menus are closed before the modal update window appears; failures there are
        // ignored.
        try { MenuPopup.CloseCurrent(); } catch { }
        UpdateWindow.Open(Forced, true);
        RaiseChanged();
    }

    internal static void ReleaseForced()
    {
        Forced = null;
        App.UpdateLock = false;
        // Stops any pending poll, so a release during recording never turns into a late lock.
        _waitIdle?.Stop();
        _waitIdle = null;
        RaiseChanged();
    }

    /// 启动一个下载任务。同一版本已经在跑就直接复用（窗口再开 / 用户手动点也不会重下一遍）。
    public static UpdateJob StartDownload(UpdateInfo info)
    {
        // Reuses a job only if it is still running and has the same version; a finished job of the
        // same version is replaced by a fresh download.
        if (Job is { Running: true } && Job.Info.Version == info.Version) return Job;
        // The previous job is cancelled before its reference is dropped, so at most one download
        // keeps running.
        Job?.Cancel();
        Job = new UpdateJob(info);
        Job.Run();
        RaiseChanged();
        return Job;
    }

    /// 点了「稍后再说」：收起更新窗口，把下载继续放在右下角的小浮窗里，做完再亮脸。
    public static void ContinueInToast(UpdateJob job)
    {
        if (job == null || !job.Running) return;
        // Closing the previous toast clears _jobToast, so the old toast's handler unsubscribes
        // itself on its next change.
        HideToast();
        var v = job.Info.Version;
        var h = ToastHost.Progress(
            Lang.T("正在下载 OldSnap " + v, "Downloading OldSnap " + v),
            job.Progress.Stats(),
            job.Cancel);
        _jobToast = h;
        // Shows the progress already made before any further Changed event arrives.
        h.Update(job.Progress.Fraction, null);

        // Declared before assignment so the lambda can unsubscribe itself.
        System.Action? onChange = null;
        onChange = () =>
        {
            // This toast was replaced or hidden; drop the subscription instead of updating a
            // closed handle.
            if (_jobToast != h) { job.Changed -= onChange!; return; }
            switch (job.Stage)
            {
                case UpdateJob.Stages.Downloading:
                    h.Update(job.Progress.Fraction, job.Progress.Stats());
                    break;
                case UpdateJob.Stages.Verifying:
                    h.Update(-1, Lang.T("正在校验安装包…", "Verifying the package…"));
                    break;
                case UpdateJob.Stages.Ready:
                    job.Changed -= onChange!;
                    h.Done(Lang.T("OldSnap " + v + " 下载好了", "OldSnap " + v + " is ready"),
                           Lang.T("重启一下就装好，几秒钟", "Restart to finish, takes a few seconds"),
                           () => ApplyOrShow(job),
                           Lang.T("重启更新", "Restart"));
                    break;
                case UpdateJob.Stages.Failed:
                    job.Changed -= onChange!;
                    h.Fail(Lang.T("更新没下载完", "Update didn't finish downloading"),
                           job.Error?.Message,
                           () => UpdateWindow.Open(job.Info, false));
                    break;
                // Any other stage closes the toast and ends the subscription.
                default:
                    job.Changed -= onChange!;
                    h.Close();
                    break;
            }
        };
        job.Changed += onChange;
    }

    /// 窗口开着或下载结束时收掉进度气泡，免得和状态栏同时说同一件事。
    public static void HideToast()
    {
        // The field is cleared before Close, so a re-entrant call sees null and does not close
        // twice.
        var h = _jobToast;
        _jobToast = null;
        h?.Close();
    }

    private static void ApplyOrShow(UpdateJob job)
    {
        // If applying fails, the window opens again (locked if an update is forced) so the user
        // sees the error state.
        try { Apply(job.File); }
        catch (Exception) { UpdateWindow.Open(job.Info, Forced != null); }
    }

    /// 下载安装包到临时目录并校验 SHA-256，返回安装包路径。
    /// verifying 在网络传完、开始比对时调用；哈希或签名对不上都不放行。
    public static Task<string> InstallAsync(UpdateInfo info, IProgress<UpdateProgress>? progress,
        CancellationToken ct, Action? verifying = null)
    {
        // Each install gets a fresh GUID subfolder, so repeated or parallel downloads never share
        // a .part file.
        var dir = Path.Combine(Path.GetTempPath(), "OldSnapUpdate", Guid.NewGuid().ToString("N"));
        return DownloadAsync(info, Http, dir, progress, ct, verifying);
    }

    internal static async Task<string> DownloadAsync(UpdateInfo info, HttpClient client, string dir,
        IProgress<UpdateProgress>? progress, CancellationToken ct, Action? verifying = null)
    {
        // The manifest is checked before any network traffic; a bad signature is reported as not
        // retryable.
        if (!Verify(info))
            throw new UpdateFailure(SignatureMessage(), null, retry: false);

        var file = Path.Combine(dir, "OldSnap-" + info.Version + ".exe");
        var part = file + ".part";
        try
        {
            Directory.CreateDirectory(dir);
            // Linked to ct, so either the caller or a 30-second silence can cancel. The catch
            // filter below tells the two apart.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            stall.CancelAfter(TimeSpan.FromSeconds(30));

            HttpResponseMessage resp;
            try
            {
                // Headers only, so the body is streamed rather than buffered. Http has no timeout
                // of its own, so the stall token is the only time limit.
                resp = await client.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, stall.Token);
            }
            catch (HttpRequestException ex)
            {
                throw new UpdateFailure(Lang.T("连不上下载服务器，检查一下网络再试。", "Couldn't reach the download server. Check your connection and try again."), ex.Message, retry: true);
            }
            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                    throw new UpdateFailure(Lang.T($"服务器上的安装包暂时下不了（HTTP {(int)resp.StatusCode}）。",
                        $"The download isn't available right now (HTTP {(int)resp.StatusCode})."), null, retry: true);

                // 没有 Content-Length 时退回清单的 size，且收到的字节数不能超过它。
                long total = resp.Content.Headers.ContentLength ?? 0;
                // 1024³ = 1,073,741,824 bytes is the hard cap for both the header and the manifest
                // size.
                if (total > 1024L * 1024 * 1024 || info.Size > 1024L * 1024 * 1024)
                    throw new UpdateFailure(Lang.T("更新包大小超出限制。", "The update exceeds the download size limit."), null, retry: false);
                if (info.Size > 0 && total > 0 && total != info.Size)
                    throw new UpdateFailure(Lang.T("更新包大小与发布信息不符，请重新检查更新。", "The package size does not match the release. Check for updates again."), null, retry: true);
                // Falls back to the manifest size; total stays 0 when both are unknown.
                if (total <= 0) total = info.Size;

                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                using (var src = await resp.Content.ReadAsStreamAsync(stall.Token))
                using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536,
                           useAsync: true))
                {
                    var buf = new byte[65536];
                    long received = 0, lastBytes = 0; double speed = 0;
                    var sw = Stopwatch.StartNew();
                    // Starting at -1000 makes the very first chunk report progress immediately.
                    long lastReport = -1000, lastSample = 0;
                    while (true)
                    {
                        // 每读一块都重新计时：30 秒没收到数据才算断。
                        stall.CancelAfter(TimeSpan.FromSeconds(30));
                        int n = await src.ReadAsync(buf, 0, buf.Length, stall.Token);
                        if (n <= 0) break;
                        // The write uses ct rather than the stall token, so a slow disk is never
                        // mistaken for a network stall.
                        await fs.WriteAsync(buf, 0, n, ct);
                        sha.AppendData(buf, 0, n);
                        received += n;
                        // Stops as soon as the stream overruns the cap or the manifest size,
                        // without reading the rest.
                        if (received > 1024L * 1024 * 1024 || (info.Size > 0 && received > info.Size))
                            throw new UpdateFailure(Lang.T("更新包大小与发布信息不符。", "The package size does not match the release."), null, retry: true);

                        long t = sw.ElapsedMilliseconds;
                        if (t - lastSample >= 250)
                        {
                            // Example: 1,000,000 bytes over a 250 ms window gives 4,000,000 B/s.
                            // The moving average then keeps 75% of the old speed and 25% of this
                            // sample.
                            var instant = (received - lastBytes) * 1000d / Math.Max(1, t - lastSample);
                            speed = speed <= 0 ? instant : speed * 0.75 + instant * 0.25;
                            lastBytes = received; lastSample = t;
                        }
                        // Progress is reported at most every 100 ms.
                        if (t - lastReport >= 100)
                        {
                            lastReport = t;
                            progress?.Report(new UpdateProgress { Received = received, Total = total, BytesPerSecond = speed });
                        }
                    }
                    // The final report uses max(total, received), so the fraction reaches 1 even
                    // when the size was unknown.
                    progress?.Report(new UpdateProgress
                    {
                        Received = received,
                        Total = Math.Max(total, received),
                        BytesPerSecond = speed
                    });
                }

                // Called after the file stream has closed, so the .part file is complete on disk.
                verifying?.Invoke();
                ct.ThrowIfCancellationRequested();

                var swBlock = Stopwatch.StartNew();
                var actual = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
                // Hex case is ignored. Verify runs again so that the hash and the signature are
                // judged on the same info.
                bool ok = string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase) && Verify(info);
                // The verifying stage lasts at least 700 ms; the delay still honours ct.
                if (swBlock.ElapsedMilliseconds < 700)
                    await Task.Delay(700 - (int)swBlock.ElapsedMilliseconds, ct);

                // 哈希不对就删掉半截文件；校验通过才换成正式文件名。
                if (!ok)
                {
                    TryDelete(part);
                    throw new UpdateFailure(Lang.T("下载的文件和服务器公布的不一致，已经删掉了。再试一次通常就好。",
                        "The downloaded file didn't match what the server published, so it was deleted. Trying again usually fixes it."),
                        "sha256 " + actual, retry: true);
                }
            }

            // A stale file with the final name is removed first; only hashed content ever gets the
            // .exe name.
            TryDelete(file);
            File.Move(part, file);
            return file;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the stall timer fired, not the caller's token, so this is reported as a
            // retryable network stall.
            TryDelete(part);
            throw new UpdateFailure(Lang.T("网络断了，或者太慢，30 秒没收到数据。",
                "The connection dropped or stalled for 30 seconds."), null, retry: true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation by the caller, including during the 700 ms delay, cleans up and passes
            // through unchanged.
            TryDelete(part); throw;
        }
        catch (UpdateFailure)
        {
            // Failures raised inside the try keep their own message; only the partial file is
            // removed.
            TryDelete(part); throw;
        }
        catch (HttpRequestException ex)
        {
            TryDelete(part);
            throw new UpdateFailure(Lang.T("下载到一半断了，检查一下网络再试。", "The download was interrupted. Check your connection and try again."), ex.Message, retry: true);
        }
        catch (IOException ex)
        {
            TryDelete(part);
            throw new UpdateFailure(Lang.T("没法把安装包存到临时文件夹，可能是磁盘满了。", "Couldn't save the package to the temp folder. The disk may be full."), ex.Message, retry: true);
        }
        catch (UnauthorizedAccessException ex)
        {
            TryDelete(part);
            throw new UpdateFailure(Lang.T("没有权限写临时文件夹。", "No permission to write to the temp folder."), ex.Message, retry: true);
        }
    }

    private static void TryDelete(string path)
    {
        // Best effort: the file is deleted only if it exists, and errors are ignored.
        try { if (File.Exists(path)) File.Delete(path); } catch { /* 删不掉是磁盘满了之类，随自己去 */ }
    }

    internal static string SignatureMessage()
    {
        if (string.IsNullOrWhiteSpace(PublicKeyPem))
            return Lang.T("这一版没法在软件里自动安装，到官网下载安装包装一次就好。", "This version can't install itself. Download the installer from the website.");
        return Lang.T("这个更新包的签名对不上，为了安全没有安装。到官网下载安装包更稳妥。",
            "This update's signature doesn't check out, so it wasn't installed. Get the installer from the website instead.");
    }

    /// 装的是下载完成时确认过哈希的那份文件，而不是现在目录里叫这个名字的东西：
    /// 校验和替换之间别人换过文件的话，就把没校验过的东西拉起来了。
    public static void Apply(string file)
    {
        // Throws unless the job is Ready, still verifies, points at the same full path, and the
        // file's size and SHA-256 match now.
        ValidateReadyPackage(file);
        // The exe that is running now is the one the script replaces.
        var target = Environment.ProcessPath!;
        var dir = Path.GetDirectoryName(target)!;
        string probe;
        try
        {
            // 装在 Program Files 里没写权限就是死路；直接报出来别让用户对着旧版本转圈。
            probe = Path.Combine(dir, ".oldsnap-update-probe");
            // Writing and deleting a probe file proves write access to the install folder before
            // the app quits.
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            throw new UpdateFailure(Lang.T("OldSnap 装在需要管理员权限的文件夹里，没法自己替换。到官网下载安装包装一次就好。",
                "OldSnap is installed in a folder that needs admin rights, so it can't replace itself. Download the installer from the website."), ex.Message, retry: false);
        }
        // ValidateReadyPackage has already confirmed Job is non-null. The script gets the same
        // hash so it can check the file again after this process exits.
        var script = BuildApplyScript(file, target, Environment.ProcessId, Job!.Info.Sha256);
        // -EncodedCommand takes Base64 of UTF-16LE text, which is Encoding.Unicode, so paths need
        // no command-line escaping.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        // Settings are saved before quitting, because the script only starts replacing files once
        // this PID has exited.
        App.Settings.Save();
        Process.Start(new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -EncodedCommand " + encoded)
        { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        UpdateWindow.PrepareQuit();
        App.Quit();
    }

    internal static bool Verify(UpdateInfo info)
    {
        if (info == null || string.IsNullOrWhiteSpace(PublicKeyPem) || string.IsNullOrWhiteSpace(info.Signature)) return false;
        // 版本号要能解析且不带路径字符，下载地址必须在官方下载站下。
        if (!Version.TryParse(info.Version, out _) || info.Version.IndexOfAny(new[] { '/', '\\', ':', '%' }) >= 0) return false;
        // 64 characters is the hex length of a SHA-256 digest.
        if (info.Sha256?.Length != 64) return false;
        // The URL must start with the fixed download prefix, compared case-insensitively.
        if (string.IsNullOrEmpty(info.Url) || !info.Url.StartsWith("https://updates.example/", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            // Field order and \n separators must match the signed payload exactly. The channel is
            // the locally chosen one, so a beta manifest fails on stable.
            var payload = Encoding.UTF8.GetBytes(info.Version + "\n" + info.Sha256 + "\n" + info.Url + "\n" + info.Channel);
            // DER-encoded signature; a malformed Base64 string lands in the catch and returns
            // false.
            return ecdsa.VerifyData(payload, Convert.FromBase64String(info.Signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }
    }

    internal static void ValidateReadyPackage(string file)
    {
        // Any mismatch with the Ready job gives the same non-retryable signature message.
        if (Job is not { Stage: UpdateJob.Stages.Ready } || !Verify(Job.Info)
            || string.IsNullOrEmpty(file) || !File.Exists(file)
            || !string.Equals(Path.GetFullPath(file), Path.GetFullPath(Job.File), StringComparison.OrdinalIgnoreCase))
            throw new UpdateFailure(SignatureMessage(), null, retry: false);
        using var fs = File.OpenRead(file);
        // The file is checked again at apply time, so a file changed since the download is
        // refused.
        if ((Job.Info.Size > 0 && fs.Length != Job.Info.Size)
            || !Convert.ToHexString(SHA256.HashData(fs)).Equals(Job.Info.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateFailure(SignatureMessage(), null, retry: false);
    }

    internal static string BuildApplyScript(string source, string target, int oldPid, string hash, bool restart = true)
    {
        // Makes a PowerShell single-quoted literal by doubling quotes: O'Neil becomes 'O''Neil'.
        string Quote(string value) => "'" + value.Replace("'", "''") + "'";
        // The script waits for oldPid to exit, hashes the source, then copies it to a unique stage
        // file. It hashes the stage, then swaps it in with File.Replace, keeping .previous, and
        // tries up to 10 times 500 ms apart. BitConverter gives uppercase hex, and -ne compares
        // case-insensitively. On failure it writes apply-error.log beside the source, relaunches
        // the old exe with --update-failed, and exits with 2.
        return
            // 防杀毒扫描或检索抢走旧文件时有界重试；随后用同卷 Replace 换名，绝不半写 exe。
            "$ErrorActionPreference = 'Stop'\n" +
            "function FileHash([string]$path) { $sha = [Security.Cryptography.SHA256]::Create(); $stream = [IO.File]::OpenRead($path); try { return [BitConverter]::ToString($sha.ComputeHash($stream)).Replace('-', '') } finally { $stream.Dispose(); $sha.Dispose() } }\n" +
            $"$source = {Quote(source)}\n" +
            $"$target = {Quote(target)}\n" +
            $"$expected = {Quote(hash)}\n" +
            "$stage = $target + '.update-' + [Guid]::NewGuid().ToString('N') + '.tmp'\n" +
            "$backup = $target + '.previous'\n" +
            $"$oldPid = {oldPid}\n" +
            "if ($oldPid -gt 0) { while ($true) { try { $oldProcess = [Diagnostics.Process]::GetProcessById($oldPid); if ($oldProcess.HasExited) { break }; $oldProcess.Dispose() } catch { break }; [Threading.Thread]::Sleep(250) } }\n" +
            "try {\n" +
            " if ((FileHash $source) -ne $expected) { throw 'Update checksum mismatch' }\n" +
            " for ($attempt = 0; $attempt -lt 10; $attempt++) {\n" +
            "  try {\n" +
            "   [IO.File]::Copy($source, $stage, $false)\n" +
            "   if ((FileHash $stage) -ne $expected) { throw 'Staged update checksum mismatch' }\n" +
            "   if ([IO.File]::Exists($target)) { [IO.File]::Replace($stage, $target, $backup, $true) } else { [IO.File]::Move($stage, $target) }\n" +
            "   break\n" +
            "  } catch {\n" +
            "   if ([IO.File]::Exists($stage)) { [IO.File]::Delete($stage) }\n" +
            "   if ($attempt -eq 9) { throw }\n" +
            "   [Threading.Thread]::Sleep(500)\n" +
            "  }\n" +
            " }\n" +
            (restart ? " [void][Diagnostics.Process]::Start($target, '--updated')\n" : "") +
            " exit 0\n" +
            "} catch {\n" +
            " [IO.File]::WriteAllText([IO.Path]::Combine([IO.Path]::GetDirectoryName($source), 'apply-error.log'), $_.Exception.Message)\n" +
            (restart ? " if ([IO.File]::Exists($target)) { [void][Diagnostics.Process]::Start($target, '--update-failed') }\n" : "") +
            " exit 2\n" +
            "} finally { if ([IO.File]::Exists($stage)) { [IO.File]::Delete($stage) } }\n";
    }

    /// <summary>
    /// Returns "" for a non-object element, a missing field, or a non-string value.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Either side failing to parse gives false, so unknown versions never count as older.
    /// </summary>
    public static bool VersionLess(string a, string b)
    {
        if (!Version.TryParse(Normalize(a), out var va) || !Version.TryParse(Normalize(b), out var vb)) return false;
        return va < vb;
    }

    /// 只有一段的版本号（"1"）Version.TryParse 会失败（至少要 A.B），补一段再比。
    private static string Normalize(string v)
    {
        // Example: "3" becomes "3.0" and "1.2" is unchanged. An empty or null value stays "",
        // which fails to parse.
        v = (v ?? "").Trim();
        if (v.Length == 0) return "";
        int dots = 0; foreach (var ch in v) if (ch == '.') dots++;
        if (dots == 0) return v + ".0";
        return v;
    }

    /// <summary>
    /// Example: 5,242,880 bytes gives "5.0 MB"; zero or negative gives an empty string.
    /// </summary>
    public static string FormatSize(long bytes) => bytes <= 0 ? "" : $"{bytes / 1048576.0:0.0} MB";

    /// <summary>
    /// One shared client with no timeout; DownloadAsync enforces its own 30-second stall limit.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
}
