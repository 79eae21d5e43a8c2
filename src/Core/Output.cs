/*
 * Puts screenshots, text and files on the clipboard, and writes images and recordings to disk.
 * Copy places a plain image synchronously. AttachFileLaterAsync then encodes a PNG and writes a
 * temp file off the UI thread. If the clipboard sequence number is unchanged, it replaces the
 * clipboard with the image, PNG bytes for images up to 16,000,000 pixels, and a file drop list;
 * CleanupClipboardFiles later removes those temp folders. Saving uses either the configured folder
 * with a timestamp name, or a save dialog shown through ShowOnTop, and the background variants
 * encode on a dedicated STA thread. PerfAsync queues timing messages and drains them on one
 * background task, so callers don't wait on log writes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace OldSnap.Core;

/// <summary>剪贴板 + 自动保存/另存为 + 置顶文件对话框。</summary>
public static class Output
{
    // 像素数不超过此值时，补附件那一步在剪贴板里额外放 PNG 字节；更大的图只放图片 + 临时文件。
    private const long PngPixelLimit = 16_000_000L;

    // 文本复制直接走 Win32 剪贴板 API 写 CF_UNICODETEXT，失败再退回 WPF 的 Clipboard。
    private const uint CF_UNICODETEXT = 13, GMEM_MOVEABLE = 0x0002;

    /// <summary>
    /// These clipboard and global-memory imports are used only by SetTextWin32, which builds the
    /// CF_UNICODETEXT block by hand.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint hWndNewOwner);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint uFormat, nint hMem);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalLock(nint hMem);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalUnlock(nint hMem);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalFree(nint hMem);

    /// <summary>
    /// Any SaveMode other than "fixed" counts as ask-each-time, including when Settings is null, so
    /// SaveSmart then opens a dialog.
    /// </summary>
    public static bool AskEachTime => App.Settings?.SaveMode != "fixed";

    // ===================================================================== copy

    /// <summary>
    /// 复制截图。**同步写剪贴板**：这个调用 **返回 = 可以粘贴了**。
    /// </summary>
    /// <remarks>
    /// 先只放纯图片把剪贴板占住；需要附文件时再在后台编码 PNG、写临时文件，
    /// 剪贴板期间没被别人改过才重设为 图片 + PNG（不太大时）+ 文件。
    /// </remarks>
    public static bool Copy(System.Windows.Media.Imaging.BitmapSource bmp)
    {
        // A null bitmap returns false and leaves the clipboard untouched.
        if (bmp == null) return false;
        var src = Prepare(bmp, out bool withFile, out string name);
        // 记下写入后的剪贴板序号，补附件时据此判断剪贴板有没有被别人改过。
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        // Only the plain image goes in here, so the call returns as soon as the clipboard is taken
        // (up to six tries in SetClipboard).
        bool ok = SetClipboard(() => ImageOnly(src));
        // Read right after our own write, so any later change by another process gives a different
        // number and the attach step backs off.
        uint seqAfter = Native.GetClipboardSequenceNumber();
        PerfAsync.Log($"copy (sync) {bmp.PixelWidth}x{bmp.PixelHeight}: image set {Gpu.Perf.Ms(t0):0.0} ms, ok={ok}");
        if (ok && withFile)
            _ = AttachFileLaterAsync(bmp, src, name, seqAfter);   // fire-and-forget，见 AttachFileLaterAsync
        return ok;
    }

    /// <summary>
    /// 异步复制：先冻结（冻结后只读、可跨线程用），再以 Background 优先级排到 UI 线程上执行 Copy。
    /// </summary>
    public static System.Threading.Tasks.Task<bool> CopyAsync(System.Windows.Media.Imaging.BitmapSource bmp)
    {
        if (bmp == null) return System.Threading.Tasks.Task.FromResult(false);
        if (!bmp.IsFrozen && bmp.CanFreeze) bmp.Freeze();
        // WPF 的 Clipboard.SetDataObject 需要 STA（OLE）线程，所以回到 UI 线程调。
        var disp = System.Windows.Application.Current?.Dispatcher;
        // Without a WPF application dispatcher, Copy runs synchronously on the calling thread.
        if (disp == null) return System.Threading.Tasks.Task.FromResult(Copy(bmp));
        // Background priority lets pending UI work run first, and the returned task completes with
        // Copy's result.
        return disp.InvokeAsync(() => Copy(bmp), System.Windows.Threading.DispatcherPriority.Background).Task;
    }

    private static System.Windows.Media.Imaging.BitmapSource Prepare(
        System.Windows.Media.Imaging.BitmapSource bmp, out bool withFile, out string name)
    {
        if (!bmp.IsFrozen && bmp.CanFreeze) bmp.Freeze();
        var src = bmp;
        // Any format other than Bgr32 (for example Bgra32) is converted for the clipboard image,
        // which drops alpha; the unconverted bitmap is still what AttachFileLaterAsync encodes to
        // PNG.
        if (bmp.Format != System.Windows.Media.PixelFormats.Bgr32)
        {
            var c = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                bmp, System.Windows.Media.PixelFormats.Bgr32, null, 0);
            c.Freeze();
            src = c;
        }
        // With no settings loaded, the file attachment defaults to on.
        withFile = App.Settings?.CopyAsFile ?? true;
        // The name has one-second resolution; uniqueness of the temp path comes from the random
        // folder in WriteClipFile.
        name = $"OldSnap_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
        return src;
    }

    private static System.Windows.DataObject ImageOnly(System.Windows.Media.Imaging.BitmapSource src)
    {
        var d = new System.Windows.DataObject();
        d.SetImage(src);
        return d;
    }

    // ------------------------------------------------------------------ text

    /// <summary>复制文本：有宿主窗口时先用 Win32 直接写（最多 6 次），失败再退回 WPF 剪贴板（最多 2 次）。</summary>
    /// <returns>true = 真的进剪贴板了；false = 重试耗尽，内容没进去。</returns>
    public static bool CopyText(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        nint owner = nint.Zero;
        // Any exception while reading the host handle leaves owner at zero, so only the WPF
        // fallback runs.
        try { owner = App.Me?.HostHwnd ?? nint.Zero; } catch { }
        if (owner != nint.Zero)
        {
            // Six attempts 5 ms apart, covering cases where another process has the clipboard
            // open; the worst case is about 30 ms of sleeping.
            for (int i = 0; i < 6; i++)
            {
                if (SetTextWin32(text, owner))
                {
                    // Logs only when a retry was needed or the write took over 8 ms, to keep the
                    // log quiet.
                    if (i > 0 || Gpu.Perf.Ms(t0) > 8)
                        PerfAsync.Log($"copy text {text.Length} chars: {Gpu.Perf.Ms(t0):0.0} ms, {i + 1} tries");
                    return true;
                }
                System.Threading.Thread.Sleep(5);
            }
        }
        // Fallback of two attempts 20 ms apart; Clipboard.SetText throws on failure, which
        // triggers the sleep and retry.
        for (int i = 0; i < 2; i++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                PerfAsync.Log($"copy text (ole fallback) {Gpu.Perf.Ms(t0):0.0} ms");
                return true;
            }
            catch { System.Threading.Thread.Sleep(20); }
        }
        PerfAsync.Log($"copy text failed after {Gpu.Perf.Ms(t0):0.0} ms");
        return false;
    }

    private static bool SetTextWin32(string text, nint owner)
    {
        // OpenClipboard fails while another window holds the clipboard, and CopyText's loop then
        // retries.
        if (!OpenClipboard(owner)) return false;
        try
        {
            // Emptying removes every existing format, so the text replaces an image or file list
            // instead of being added next to it.
            if (!EmptyClipboard()) return false;
            // UTF-16 uses two bytes per character plus a two-byte terminator: "abc" needs (3 + 1)
            // * 2 = 8 bytes.
            int bytes = (text.Length + 1) * 2;
            nint hMem = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes);
            if (hMem == nint.Zero) return false;
            nint p = GlobalLock(hMem);
            if (p == nint.Zero) { GlobalFree(hMem); return false; }
            try
            {
                Marshal.Copy(text.ToCharArray(), 0, p, text.Length);
                // Writes the null terminator right after the characters, at byte offset 6 for
                // "abc".
                Marshal.WriteInt16(p, text.Length * 2, 0);
            }
            finally { GlobalUnlock(hMem); }
            // On success the system takes ownership of hMem, so it is freed here only when
            // SetClipboardData fails.
            if (SetClipboardData(CF_UNICODETEXT, hMem) == nint.Zero) { GlobalFree(hMem); return false; }
            return true;
        }
        catch { return false; }
        finally { CloseClipboard(); }
    }

    // ====================================================================== files

    /// <summary>把一个已有文件以文件列表形式放进剪贴板。</summary>
    public static bool CopyFile(string path)
    {
        // A missing or empty path returns false without touching the clipboard.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return false;
        return SetClipboard(() =>
        {
            var d = new System.Windows.DataObject();
            d.SetFileDropList(new System.Collections.Specialized.StringCollection { path });
            return d;
        });
    }

    private static System.Windows.DataObject BuildData(System.Windows.Media.Imaging.BitmapSource src,
        byte[]? png, string? file)
    {
        var d = new System.Windows.DataObject();
        d.SetImage(src);
        // The PNG bytes are offered as a stream under the format name "PNG", next to the bitmap
        // and the file list.
        if (png != null) d.SetData("PNG", new System.IO.MemoryStream(png));
        if (file != null) d.SetFileDropList(new System.Collections.Specialized.StringCollection { file });
        return d;
    }

    /// <summary>写剪贴板，失败重试（6 次，间隔 40 ms）；给了序号时剪贴板已被改过就放弃。</summary>
    private static bool SetClipboard(Func<System.Windows.DataObject> build, uint? expectedSequence = null)
    {
        // Six tries 40 ms apart, so up to about 240 ms of waiting before giving up.
        for (int i = 0; i < 6; i++)
        {
            try
            {
                // The sequence number is checked before every try, so a write by someone else
                // during the retries makes this stop instead of overwriting it.
                if (expectedSequence.HasValue && Native.GetClipboardSequenceNumber() != expectedSequence.Value)
                    return false;
                // The true argument asks for the data to stay on the clipboard after the
                // application exits.
                System.Windows.Clipboard.SetDataObject(build(), true);
                return true;
            }
            catch { System.Threading.Thread.Sleep(40); }
        }
        return false;
    }

    /// <summary>
    /// 后台编码 PNG 并写临时文件，然后回 UI 线程把剪贴板重设为 图片 + PNG（不太大时）+ 文件；
    /// 剪贴板在此期间被改过就不动。
    /// </summary>
    private static async System.Threading.Tasks.Task AttachFileLaterAsync(
        System.Windows.Media.Imaging.BitmapSource original, System.Windows.Media.Imaging.BitmapSource src,
        string name, uint seq)
    {
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        // The limit is inclusive: 4000x4000 = 16,000,000 pixels still gets PNG bytes, while
        // 4000x4001 gets only the image and the file.
        bool small = (long)original.PixelWidth * original.PixelHeight <= PngPixelLimit;
        byte[]? png = null;
        string? file = null;
        try
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                // The PNG is encoded even for large images, because the temp file needs it.
                png = EncodePng(original);
                file = WriteClipFile(name, png);
            }).ConfigureAwait(false);
        }
        catch { return; }
        double tEnc = Gpu.Perf.Ms(t0);
        // WriteClipFile returns null on any IO failure, and the clipboard then keeps just the
        // image.
        if (file == null) return;
        // An early check that avoids a dispatcher hop; SetClipboard checks again on the UI thread
        // because the clipboard can change while this waits.
        if (Native.GetClipboardSequenceNumber() != seq)
        {
            PerfAsync.Log($"copy: file ready after {tEnc:0.0} ms, clipboard changed meanwhile, left alone");
            return;
        }
        try
        {
            var disp = System.Windows.Application.Current?.Dispatcher;
            // Skips the update once the application is shutting down.
            if (disp == null || disp.HasShutdownStarted) return;
            // After ConfigureAwait(false) this code is off the UI thread, so the clipboard write
            // is marshalled back through the dispatcher, with seq as the expected sequence.
            await disp.InvokeAsync(() => SetClipboard(() => BuildData(src, small ? png : null, file), seq),
                System.Windows.Threading.DispatcherPriority.Background).Task.ConfigureAwait(false);
        }
        catch { }
        PerfAsync.Log($"copy: png+file attached {Gpu.Perf.Ms(t0):0.0} ms after image (encode+write {tEnc:0.0} ms)");
    }

    // -------------------------------------------------------------- helpers

    /// <summary>在新开的 STA 后台线程上执行 f。</summary>
    private static System.Threading.Tasks.Task<T> Sta<T>(Func<T> f)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the
        // short-lived STA thread.
        var tcs = new System.Threading.Tasks.TaskCompletionSource<T>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        var t = new System.Threading.Thread(() =>
        {
            // Exceptions from f are moved into the task, so the awaiting caller sees them instead
            // of the thread crashing.
            try { tcs.SetResult(f()); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        { IsBackground = true, Name = "OldSnap.Output" };
        // The apartment state must be set before Start; the thread is a background thread, so it
        // doesn't keep the process alive.
        t.SetApartmentState(System.Threading.ApartmentState.STA);
        t.Start();
        return tcs.Task;
    }

    private static byte[] EncodePng(System.Windows.Media.Imaging.BitmapSource bmp)
    {
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var ms = new System.IO.MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Every clipboard copy gets its own subfolder under the user's temp path.
    /// </summary>
    private static string ClipDir => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "OldSnap", "Clipboard");

    private static string? WriteClipFile(string name, byte[] png)
    {
        try
        {
            // An 8-hex-character random subfolder per copy lets two copies in the same second
            // share a file name, and gives the cleanup one folder per copy.
            string dir = System.IO.Path.Combine(ClipDir, Guid.NewGuid().ToString("N").Substring(0, 8));
            System.IO.Directory.CreateDirectory(dir);
            string path = System.IO.Path.Combine(dir, name + ".png");
            System.IO.File.WriteAllBytes(path, png);
            return path;
        }
        catch { return null; }
    }

    /// <summary>删除超过一天的剪贴板临时文件夹。</summary>
    public static void CleanupClipboardFiles()
    {
        try
        {
            if (!System.IO.Directory.Exists(ClipDir)) return;
            foreach (string dir in System.IO.Directory.GetDirectories(ClipDir))
            {
                try
                {
                    // Age is judged by the folder's last write time, so anything older than 24
                    // hours is deleted recursively; a failure on one folder skips only that
                    // folder.
                    if (System.IO.Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddDays(-1))
                        System.IO.Directory.Delete(dir, true);
                }
                catch { }
            }
        }
        catch { }
    }

    // ============================================================ 保存 / 另存

    /// <summary>按设置：每次询问 → 另存为对话框；否则保存到固定文件夹。</summary>
    public static string? SaveSmart(System.Windows.Media.Imaging.BitmapSource bmp,
        System.Windows.Window? owner = null)
        => AskEachTime ? SaveAs(bmp, owner) : Save(bmp, null);

    /// <summary>保存到指定/设置的文件夹，文件名用时间戳，返回完整路径。</summary>
    public static string Save(System.Windows.Media.Imaging.BitmapSource bmp, string? folder = null)
    {
        // When no folder is passed, App.Settings must already be loaded.
        folder ??= App.Settings!.SaveFolder;
        System.IO.Directory.CreateDirectory(folder);
        string baseName = $"OldSnap_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
        string path = System.IO.Path.Combine(folder, baseName + ".png");
        // Suffixes start at 2: name.png, then name_2.png, name_3.png, until a free path is found.
        for (int i = 2; System.IO.File.Exists(path);)
            path = System.IO.Path.Combine(folder, $"{baseName}_{i++}.png");
        WritePng(bmp, path);
        return path;
    }

    /// <summary>
    /// 在后台 STA 线程上保存到固定文件夹（PNG 编码不占 UI 线程），返回完整路径。
    /// </summary>
    public static System.Threading.Tasks.Task<string> SaveInBackground(
        System.Windows.Media.Imaging.BitmapSource bmp)
    {
        if (!bmp.IsFrozen && bmp.CanFreeze) bmp.Freeze();     // freeze 的 BitmapSource 可跨线程
        // The folder is read on the calling thread before the work moves to the STA thread.
        string folder = App.Settings!.SaveFolder;
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        return Sta(() =>
        {
            // Exceptions from creating the folder or writing the file surface through the returned
            // task.
            string p = Save(bmp, folder);
            PerfAsync.Log($"save {bmp.PixelWidth}x{bmp.PixelHeight}: {Gpu.Perf.Ms(t0):0.0} ms (background)");
            return p;
        });
    }

    /// <summary>另存为：文件对话框（永远在最上层），取消返回 null。</summary>
    public static string? SaveAs(System.Windows.Media.Imaging.BitmapSource bmp,
        System.Windows.Window? owner = null)
    {
        string? path = PickImagePath(owner);
        if (path == null) return null;
        WriteImage(bmp, path);
        return path;
    }

    /// <summary>另存为（对话框在当前线程，编码写盘放后台 STA 线程）。返回路径，取消 null。</summary>
    public static async System.Threading.Tasks.Task<string?> SaveAsInBackground(
        System.Windows.Media.Imaging.BitmapSource bmp, System.Windows.Window? owner = null)
    {
        if (!bmp.IsFrozen && bmp.CanFreeze) bmp.Freeze();
        // The dialog runs on the calling thread; only the encoding and the write move to the
        // background.
        string? path = PickImagePath(owner);
        if (path == null) return null;
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        await Sta(() => { WriteImage(bmp, path); return true; });
        PerfAsync.Log($"save as {bmp.PixelWidth}x{bmp.PixelHeight}: {Gpu.Perf.Ms(t0):0.0} ms (background)");
        return path;
    }

    private static string? PickImagePath(System.Windows.Window? owner)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Lang.T("保存截图", "Save screenshot"),
            FileName = $"OldSnap_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}",
            DefaultExt = ".png",
            AddExtension = true,
            OverwritePrompt = true,
            Filter = Lang.T("PNG 图片|*.png|JPEG 图片|*.jpg", "PNG image|*.png|JPEG image|*.jpg"),
            InitialDirectory = StartFolder(),
        };
        // ShowDialog returns a nullable bool, and anything but true counts as cancel.
        if (ShowOnTop(dlg, owner) != true) return null;
        // Stores the chosen folder so that StartFolder opens the next dialog there.
        Remember(dlg.FileName);
        return dlg.FileName;
    }

    private static void WriteImage(System.Windows.Media.Imaging.BitmapSource bmp, string path)
    {
        // .jpg or .jpeg (any case) is written as JPEG at quality 92; every other extension is
        // written as PNG.
        if (path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
        {
            var jpg = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 92 };
            jpg.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            // File.Create truncates an existing file; the dialog's OverwritePrompt already asked
            // the user.
            using var fs = System.IO.File.Create(path);
            jpg.Save(fs);
        }
        else WritePng(bmp, path);
    }

    // ============================================================== 录屏保存

    /// <summary>录屏另存对话框：ext = "gif" 或 "mp4"，置顶，取消 null。</summary>
    public static string? PickRecordingPath(string ext, System.Windows.Window? owner = null)
    {
        // Normalizes input such as ".GIF" to "gif"; any value other than "gif" gets the MP4
        // filter.
        ext = ext.TrimStart('.').ToLowerInvariant();
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Lang.T("保存录屏", "Save recording"),
            FileName = $"OldSnap_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}",
            DefaultExt = "." + ext,
            AddExtension = true,
            OverwritePrompt = true,
            Filter = ext == "gif"
                ? Lang.T("GIF 动图|*.gif", "GIF animation|*.gif")
                : Lang.T("MP4 视频|*.mp4", "MP4 video|*.mp4"),
            InitialDirectory = StartFolder(),
        };
        return ShowOnTop(dlg, owner) == true ? dlg.FileName : null;
    }

    /// <summary>把录好的临时文件存到目标路径：先复制到目标目录的临时文件，再替换目标，
    /// 然后删除源文件。源与目标相同时只确认文件存在。</summary>
    public static void SaveRecording(string source, string target)
    {
        source = System.IO.Path.GetFullPath(source);
        // Full paths are compared case-insensitively, so relative or differently cased forms of
        // the same file count as equal.
        target = System.IO.Path.GetFullPath(target);
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
        {
            if (!System.IO.File.Exists(source))
                throw new System.IO.FileNotFoundException("Recording not found", source);
            Remember(target);
            return;
        }

        // The temp copy sits in the target's own directory, so the move that follows is a rename
        // within that directory.
        string temp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(target)!,
            ".oldsnap-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            System.IO.File.Copy(source, temp, overwrite: false);
            System.IO.File.Move(temp, target, overwrite: true);
        }
        finally
        {
            // After a failure, removes a partial temp copy; after success, the temp path no longer
            // exists because it was moved.
            try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch { }
        }
        // Reached only when the copy and move succeeded, because an exception above leaves the
        // method after the finally.
        try { System.IO.File.Delete(source); } catch { }
        Remember(target);
    }

    /// <summary>
    /// 有可见的 owner 就挂在它上面；否则造一个**光标所在屏幕上的极小置顶窗口**当挂载，
    /// 先把它抬到前台再弹对话框，保证对话框出现在最上层。
    /// </summary>
    public static bool? ShowOnTop(Microsoft.Win32.CommonDialog dlg, System.Windows.Window? owner = null)
    {
        // The owner is used only when it is visible and not minimized; otherwise a temporary host
        // window takes its place.
        if (owner != null && owner.IsVisible && owner.WindowState != System.Windows.WindowState.Minimized)
        {
            ForceForeground(new System.Windows.Interop.WindowInteropHelper(owner).Handle);
            return dlg.ShowDialog(owner);
        }
        // 宿主放在光标所在的屏幕上
        var mi = Screens.AtCursor();
        // A missing or non-positive scale falls back to 1.0.
        double s = mi != null && mi.Scale > 0 ? mi.Scale : 1.0;
        var host = new System.Windows.Window
        {
            WindowStyle = System.Windows.WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false, Topmost = true,
            ResizeMode = System.Windows.ResizeMode.NoResize, Width = 1, Height = 1,
            // 物理像素换算成 DIP
            Left = mi != null ? (mi.Work.X + mi.Work.Width / 2) / s : 0,
            Top = mi != null ? (mi.Work.Y + mi.Work.Height / 3) / s : 0,
            ShowActivated = true, Title = "OldSnap",
        };
        try
        {
            // Show creates the native window, so the handle passed to ForceForeground is non-zero.
            host.Show();
            ForceForeground(new System.Windows.Interop.WindowInteropHelper(host).Handle);
            host.Activate();
            // The finally below closes the host even if ShowDialog throws.
            return dlg.ShowDialog(host);
        }
        finally { try { host.Close(); } catch { } }
    }

    /// <summary>
    /// 把一个窗口抬到最前：临时把本线程的输入挂到当前前台窗口的线程上（AttachThreadInput），
    /// 再调 BringWindowToTop + SetForegroundWindow，最后解除挂接。
    /// </summary>
    private static void ForceForeground(nint hwnd)
    {
        if (hwnd == nint.Zero) return;

        try
        {
            var fg = Native.GetForegroundWindow();
            uint myT = Native.GetCurrentThreadId();
            uint fgT = fg != nint.Zero ? Native.GetWindowThreadProcessId(fg, out _) : 0;
            // Attaches only when the foreground window belongs to another thread; attached records
            // success, so the finally detaches only what was attached.
            bool attached = fgT != 0 && fgT != myT && Native.AttachThreadInput(myT, fgT, true);
            try
            {
                Native.BringWindowToTop(hwnd);
                Native.SetForegroundWindow(hwnd);
            }
            finally { if (attached) Native.AttachThreadInput(myT, fgT, false); }
        }
        catch { }
    }

    private static string StartFolder()
    {
        var s = App.Settings;
        // Order of preference: the last used folder, then the configured save folder, then the
        // user's Pictures folder, each only if it exists.
        if (!string.IsNullOrEmpty(s?.LastSaveFolder) && System.IO.Directory.Exists(s.LastSaveFolder))
            return s.LastSaveFolder;
        if (!string.IsNullOrEmpty(s?.SaveFolder) && System.IO.Directory.Exists(s.SaveFolder))
            return s.SaveFolder;
        return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    }

    private static void Remember(string file)
    {
        try
        {
            string? dir = System.IO.Path.GetDirectoryName(file);
            // Settings are saved only when the folder actually changes, which avoids a settings
            // write on every save.
            if (App.Settings != null && !string.IsNullOrEmpty(dir) && App.Settings.LastSaveFolder != dir)
            {
                App.Settings.LastSaveFolder = dir;
                App.Settings.Save();
            }
        }
        catch { }
    }

    private static void WritePng(System.Windows.Media.Imaging.BitmapSource bmp, string path)
    {
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var fs = System.IO.File.Create(path);
        enc.Save(fs);
    }
}

/// <summary>诊断日志的异步写入：消息先进队列，由一个后台任务依次写进性能日志，
/// 调用方不用等写盘。只有性能日志开启时才记录。</summary>
public static class PerfAsync
{
    // 0=闲置 1=在排空（Interlocked 保证只有一个后台任务在写盘）
    private static int _draining;

    /// <summary>性能日志是否开启。</summary>
    public static bool On => !string.IsNullOrEmpty(OldSnap.Core.Gpu.Perf.FilePath);
    /// <summary>写入队列 + 拉起后台排空。</summary>
    public static void Log(string msg)
    {
        // While the performance log is off, messages are dropped before they reach the queue.
        if (!On) return;
        Queue.Enqueue(msg);
        // Exchange returns the old flag, so only the caller that moved it from 0 to 1 starts a
        // Drain task.
        if (System.Threading.Interlocked.Exchange(ref _draining, 1) == 0)
            System.Threading.Tasks.Task.Run(Drain);
    }

    private static void Drain()
    {
        while (true)
        {
            while (Queue.TryDequeue(out string? m)) OldSnap.Core.Gpu.Perf.Log(m);
            System.Threading.Volatile.Write(ref _draining, 0);      // 先标记闲置，再检查期间有没有新消息
            // A message queued after the last dequeue but before the flag was cleared saw a flag
            // of 1 and started no drainer, so the loop re-checks. If the queue isn't empty and
            // this drainer wins the flag back, it loops; if another Log won it, that caller's
            // drainer writes the message.
            if (Queue.IsEmpty || System.Threading.Interlocked.Exchange(ref _draining, 1) != 0)
                break;
        }
    }

    private static readonly System.Collections.Concurrent.ConcurrentQueue<string> Queue = new();
}
