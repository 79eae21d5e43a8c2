using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using OldSnap.Core;

namespace OldSnap.Setup;

public sealed class InstallOptions
{
    /// <summary>
    /// Defaults are used whole when InstallAsync receives null options.
    /// </summary>
    public bool DesktopShortcut { get; set; } = true;
    public bool AutoStart { get; set; } = true;
    public bool LaunchAfter { get; set; } = true;
}

public static class Installer
{
    /// <summary>
    /// Named event a running instance may open; CloseRunningInstalled sets it before falling back
    /// to Kill.
    /// </summary>
    public const string QuitSignal = "OldSnap.Quit.v1";

    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\OldSnap";

    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "OldSnap");

    public static string InstalledExe => Path.Combine(InstallDir, "OldSnap.exe");

    public static string LogFile => Path.Combine(AppSettings.Dir, "setup.log");

    /// <summary>The path from which this instance was launched IS the installed path
    /// -> this is the post-install app, show normally and never the installer UI.</summary>
    public static bool IsRunningInstalled =>
        SamePath(Environment.ProcessPath, InstalledExe);

    /// <summary>Genuine registration only: the Uninstall key must exist AND the
    /// payload must really be on disk. A stray DisplayVersion value written by
    /// anything else must never impersonate an installation.</summary>
    public static bool IsInstalled
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(UninstallKey);
                return k != null && File.Exists(InstalledExe);
            }
            catch { return false; }
        }
    }

    public static string InstalledVersion
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(UninstallKey);
                return k?.GetValue("DisplayVersion") as string ?? "";
            }
            catch { return ""; }
        }
    }

    // -------------------------------------------------------------------------
    // Install
    // -------------------------------------------------------------------------

    /// <summary>Installs (or repairs) OldSnap into %LOCALAPPDATA%.</summary>
    public static Task InstallAsync(InstallOptions o, IProgress<(double Pct, string Stage)>? progress, CancellationToken ct)
    {
        o ??= new InstallOptions();
        return Task.Run(() => InstallCore(o, progress, ct), ct);
    }

    private static void InstallCore(InstallOptions o, IProgress<(double, string)>? progress, CancellationToken ct)
    {
        // Progress is clamped to 0..1, and a throwing progress handler never aborts the install.
        void Report(double p, string stage) { try { progress?.Report((Math.Max(0, Math.Min(1, p)), stage)); } catch { } }

        Log($"install start v{Cloud.Version} from \"{Environment.ProcessPath}\" to \"{InstalledExe}\" desktop={o.DesktopShortcut} autostart={o.AutoStart}");

        // 1) Stop any running copy of our exe.
        string sClose = Lang.T("关闭正在运行的 OldSnap", "Closing OldSnap if it's running");
        Report(0.02, sClose);
        // The exe must not be running, or the rename in CopySelf cannot replace it.
        CloseRunningInstalled(ct);
        ct.ThrowIfCancellationRequested();

        // 2) Copy the payload.
        string sCopy = Lang.T("复制程序", "Copying files");
        Report(0.08, sCopy);
        // Copy progress is mapped onto 0.08..0.78, so half the copy reports 0.08 + 0.70 * 0.5 =
        // 0.43.
        try { CopySelf(p => Report(0.08 + 0.70 * p, sCopy), ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log("copy failed: " + ex);
            throw new InvalidOperationException(
                Lang.T("OldSnap.exe 被占用，没法替换。在托盘里退出 OldSnap，再点重试。",
                       "OldSnap.exe is in use and can't be replaced. Quit OldSnap from the tray, then retry."), ex);
        }
        ct.ThrowIfCancellationRequested();

        // 3) Shortcuts (Start menu always; desktop on request, removed otherwise).
        string sShort = Lang.T("创建快捷方式", "Creating shortcuts");
        Report(0.80, sShort);
        string desc = Lang.T("截图、标注、识别文字、录屏", "Capture, annotate, OCR and record");
        try
        {
            // Shortcut failures are only logged; a missing shortcut does not fail the install.
            WindowsShell.CreateShortcut(WindowsShell.ShortcutPath(false), InstalledExe, "", InstallDir, desc);
            string desk = WindowsShell.ShortcutPath(true);
            if (o.DesktopShortcut) WindowsShell.CreateShortcut(desk, InstalledExe, "", InstallDir, desc);
            else TryDelete(desk);
        }
        catch (Exception ex) { Log("shortcut failed: " + ex); }
        Report(0.88, sShort);

        // 4) Uninstall registration. Critical: it IS the state that defines
        // "installed" and what the user sees in Installed apps. Silent failure
        // here would make an install look successful while producing no
        // registration -> fail loudly with guidance instead.
        string sReg = Lang.T("登记到系统", "Registering with Windows");
        Report(0.90, sReg);
        try { WriteUninstallEntry(); }
        catch (Exception ex)
        {
            Log("registry failed: " + ex);
            throw new InvalidOperationException(
                Lang.T("没法写入「已安装的应用」登记。可能被安全软件拦了，放行后再点重试。",
                       "Couldn't register OldSnap in Installed apps. Security software may be blocking it. Allow it and retry."), ex);
        }

        // 5) Autostart follows the request.
        try
        {
            // Settings can be null this early in startup; autostart is still configured below.
            if (App.Settings != null)
            {
                App.Settings.AutoStart = o.AutoStart;
                // An installed copy is no longer portable, so SetupFlow will not treat it as a zip
                // copy.
                App.Settings.Portable = false;
                App.Settings.Save();
            }
            Launch.ConfigureAutostart(o.AutoStart, InstalledExe, false);
        }
        catch (Exception ex) { Log("autostart failed: " + ex); }

        Report(0.96, sReg);
        // Refresh the shell's view of shortcuts/uninstall registration.
        try { SetupNative.SHChangeNotify(SetupNative.SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero); } catch { }
        Report(1.0, Lang.T("完成", "Done"));
        Log("install done");
    }

    // -------------------------------------------------------------------------
    // Helpers for install / replace / uninstall
    // -------------------------------------------------------------------------

    /// <summary>Find and stop every running copy of the INSTALLED exe (other paths
    /// ignored). Asks nicely first via the IPC quit event (clean exit, settings
    /// flush, tray icon removal), then falls back to Kill. Idempotent.</summary>
    private static void CloseRunningInstalled(CancellationToken ct)
    {
        var procs = FindInstalledProcesses();
        if (procs.Count == 0) return;
        Log($"closing {procs.Count} running instance(s)");
        // Only the count is needed here; the handles are disposed and the list is rebuilt on each
        // poll.
        DisposeAll(procs);

        try
        {
            // No event exists when no instance has created it; the loop below still waits and
            // kills.
            if (EventWaitHandle.TryOpenExisting(QuitSignal, out var quit))
            {
                using (quit) quit.Set();
            }
        }
        catch (Exception ex) { Log("quit signal failed: " + ex.Message); }

        var limit = Stopwatch.StartNew();
        // Polls every 150 ms for up to 5 s before forcing the remaining processes to end.
        while (limit.Elapsed < TimeSpan.FromSeconds(5))
        {
            ct.ThrowIfCancellationRequested();
            var still = FindInstalledProcesses();
            int n = still.Count;
            DisposeAll(still);
            if (n == 0) break;
            Thread.Sleep(150);
        }

        var stuck = FindInstalledProcesses();
        foreach (var p in stuck)
        {
            // Kill failures are logged and skipped; the retrying rename in CopySelf covers a
            // process that lingers.
            try { Log($"killing pid {p.Id}"); p.Kill(); p.WaitForExit(3000); }
            catch (Exception ex) { Log("kill failed: " + ex.Message); }
        }
        DisposeAll(stuck);
        Thread.Sleep(200); // let Windows release the file mapping
    }

    private static List<Process> FindInstalledProcesses()
    {
        var found = new List<Process>();
        int me = Environment.ProcessId;
        string target = InstalledExe;
        Process[] all;
        // Matches by name first, then keeps only processes whose module path is the installed exe.
        try { all = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target)); }
        catch { return found; }
        foreach (var p in all)
        {
            bool ours = false;
            // Reading MainModule can throw for processes of another user or bitness; those are
            // treated as not ours.
            try { if (p.Id != me && !p.HasExited) ours = SamePath(p.MainModule?.FileName, target); }
            catch { ours = false; } // no access / exited
            if (ours) found.Add(p);
            else p.Dispose();
        }
        return found;
    }

    private static void DisposeAll(List<Process> list)
    {
        foreach (var p in list) { try { p.Dispose(); } catch { } }
    }

    /// <summary>Copies the running payload to the install folder, replacing the
    /// old exe. Substitution happens via an atomic rename when possible, which is
    /// what makes updating work even though OldSnap.exe is memory-mapped while
    /// running.</summary>
    private static void CopySelf(Action<double> onProgress, CancellationToken ct)
    {
        string src = Environment.ProcessPath ?? "";
        string dest = InstalledExe;
        // Without a source path there is nothing to copy; IOException maps to the "in use" message
        // upstream.
        if (string.IsNullOrEmpty(src)) throw new IOException("Environment.ProcessPath is empty");

        // Already the same file (repair from the installed location) -> nothing to copy.
        if (SamePath(src, dest)) { onProgress(1.0); return; }

        Directory.CreateDirectory(InstallDir);
        // Writing to a side file keeps the old exe intact until the rename succeeds.
        string tmp = dest + ".new";
        using (var input = new FileStream(src, FileMode.Open, FileAccess.Read,
                                          FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20))
        using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        {
            // Max(1, ...) keeps the progress division from dividing by zero on an empty file.
            long total = Math.Max(1, input.Length), done = 0;
            byte[] buf = new byte[1 << 20];
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                output.Write(buf, 0, n);
                done += n;
                onProgress((double)done / total);
            }
            // Flushing to disk before the rename means the renamed file is never partly written.
            output.Flush(true);
        }

        // Substitute. The destination may still be mapped by an instance that is
        // stopping, so retry briefly.
        // Bounded retries over ~2s (only while a prior instance exits).
        for (int attempt = 0; ; attempt++)
        {
            try { File.Move(tmp, dest, overwrite: true); break; }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 8)
            {
                ct.ThrowIfCancellationRequested();
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>HKCU Uninstall entry -> shows up in "Windows 设置 › 应用" and runs our
    /// own uninstaller with no admin.</summary>
    private static void WriteUninstallEntry()
    {
        string exe = InstalledExe;
        // CreateSubKey opens the key if present, so a reinstall overwrites values in place.
        using var k = Registry.CurrentUser.CreateSubKey(UninstallKey, true)!;
        k.SetValue("DisplayName", "OldSnap");
        k.SetValue("DisplayVersion", Cloud.Version);
        k.SetValue("Publisher", "老李Oldlee");
        k.SetValue("DisplayIcon", exe + ",0");
        k.SetValue("InstallLocation", InstallDir);
        k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        // The quoted path survives spaces in the profile folder; SetupFlow routes --uninstall
        // here.
        k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
        k.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall --quiet");
        k.SetValue("URLInfoAbout", "https://oldsnap.example");
        k.SetValue("HelpLink", "https://oldsnap.example");
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        k.SetValue("EstimatedSize", EstimatedSizeKb(), RegistryValueKind.DWord);
    }

    /// <summary>Installed payload size in KB, clamped so it never overflows the
    /// DWORD; 0 when the size can't be read.</summary>
    private static int EstimatedSizeKb()
    {
        // Bytes are truncated to whole KB, so a 1,500,000-byte exe gives 1464.
        try { return (int)Math.Min(int.MaxValue, new FileInfo(InstalledExe).Length / 1024); }
        catch { return 0; }
    }

    /// <summary>The payload can be replaced out from under an existing
    /// registration. The installed build rewrites the size and version it knows
    /// about on every start; nothing is written when not running from the
    /// install location.</summary>
    public static void RefreshRegistration()
    {
        try
        {
            // Only the installed copy rewrites values, so another build never records its own
            // version.
            if (!IsRunningInstalled) return;
            using var k = Registry.CurrentUser.OpenSubKey(UninstallKey, true);
            // A missing key means not registered; this never creates the registration.
            if (k == null) return;
            if (!string.Equals(k.GetValue("DisplayVersion") as string, Cloud.Version, StringComparison.Ordinal))
                k.SetValue("DisplayVersion", Cloud.Version);
            k.SetValue("EstimatedSize", EstimatedSizeKb(), RegistryValueKind.DWord);
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Uninstall
    // -------------------------------------------------------------------------

    /// <summary>Removes everything Install did, then deletes the install folder from a
    /// detached script (we cannot delete a running exe).</summary>
    public static async Task UninstallAsync(bool removeUserData, IProgress<(double, string)>? progress)
    {
        void Report(double p, string stage) { try { progress?.Report((p, stage)); } catch { } }
        Log($"uninstall start v{Cloud.Version} removeUserData={removeUserData}");

        string sStop = Lang.T("关闭正在运行的 OldSnap", "Closing OldSnap if it's running");
        Report(0.04, sStop);
        await Task.Run(() =>
        {
            try { CloseRunningInstalled(CancellationToken.None); }
            catch (Exception ex) { Log("close failed: " + ex.Message); }
        });

        string sAuto = Lang.T("移除开机启动", "Removing sign-in launch");
        Report(0.22, sAuto);
        // Autostart is removed before the registry key is deleted; any exception here propagates.
        await Task.Run(() => Launch.ConfigureAutostart(false, InstalledExe, false));

        string sShort = Lang.T("删除快捷方式", "Removing shortcuts");
        Report(0.42, sShort);
        TryDelete(WindowsShell.ShortcutPath(false));
        TryDelete(WindowsShell.ShortcutPath(true));

        string sReg = Lang.T("从系统中移除", "Unregistering from Windows");
        Report(0.58, sReg);
        // A missing key is not an error, so a second uninstall goes through.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); }
        catch (Exception ex) { Log("registry delete failed: " + ex.Message); }
        try { SetupNative.SHChangeNotify(SetupNative.SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero); } catch { }

        if (removeUserData)
        {
            string sAcc = Lang.T("退出登录", "Signing out");
            Report(0.70, sAcc);
            try
            {
                // Logout is capped at 4 s so a network hang cannot stall the uninstall.
                if (Cloud.SignedIn) await Task.WhenAny(Cloud.LogoutAsync(), Task.Delay(4000));
            }
            catch (Exception ex) { Log("logout failed: " + ex.Message); }

            string sData = Lang.T("删除设置", "Deleting settings");
            Report(0.84, sData);
            // Log directory is being removed; further Log calls would just recreate it.
            _noLog = true;
            try { if (Directory.Exists(AppSettings.Dir)) Directory.Delete(AppSettings.Dir, recursive: true); }
            catch { }
        }

        Report(0.94, Lang.T("清理程序文件", "Cleaning up program files"));
        // The running exe cannot delete its own folder; the script does it after this process
        // exits.
        ScheduleCleanup(removeUserData);
        Report(1.0, Lang.T("完成", "Done"));
    }

    /// <summary>Spawn a hidden cmd that waits for this process to exit and then removes
    /// the install folder. Runs from %TEMP% so it never pins the install folder, and it
    /// removes itself last.</summary>
    private static void ScheduleCleanup(bool removeUserData)
    {
        // cmd expands %VAR% inside quotes, so literal percent signs are doubled.
        string Esc(string s) => s.Replace("%", "%%"); // % is special even in quoted paths
        try
        {
            string dir = Esc(InstallDir);
            var sb = new System.Text.StringBuilder();
            sb.Append("@echo off\r\n");
            sb.Append("chcp 65001 >nul\r\n");                 // paths with non-ASCII characters are not mangled
            sb.Append($"set PID={Environment.ProcessId}\r\n");
            sb.Append("set N=0\r\n");
            sb.Append(":wait\r\n");
            sb.Append("set /a N+=1\r\n");
            // Waits at most 60 rounds of about 1 s each, then deletes anyway.
            sb.Append("if %N% gtr 60 goto go\r\n");
            // ping to loopback with two echoes acts as a one-second sleep.
            sb.Append("tasklist /FI \"PID eq %PID%\" | find \"%PID%\" >nul && (ping -n 2 127.0.0.1 >nul & goto wait)\r\n");
            sb.Append(":go\r\n");
            if (Directory.Exists(InstallDir))
            {
                sb.Append($"rmdir /s /q \"{dir}\" >nul 2>&1\r\n");
                // One retry after about 2 s in case a handle on the folder is still open.
                sb.Append($"if exist \"{dir}\" (ping -n 3 127.0.0.1 >nul & rmdir /s /q \"{dir}\" >nul 2>&1)\r\n");
            }
            if (removeUserData)
            {
                string dataDir = Esc(AppSettings.Dir);
                sb.Append($"rmdir /s /q \"{dataDir}\" >nul 2>&1\r\n");
            }
            // %~f0 is the script's own full path, so the file deletes itself last.
            sb.Append("del \"%~f0\"\r\n");

            // The PID in the name keeps concurrent uninstalls from overwriting one another's
            // script.
            string script = Path.Combine(Path.GetTempPath(), $"OldSnap-uninstall-{Environment.ProcessId}.cmd");
            // The script is written as UTF-8 without a BOM, matching chcp 65001; a BOM would break
            // the first line.
            File.WriteAllText(script, sb.ToString(), new System.Text.UTF8Encoding(false));
            var psi = new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetTempPath(),
            };
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) { Log("cleanup script failed: " + ex.Message); }
    }

    // -------------------------------------------------------------------------
    // Misc
    // -------------------------------------------------------------------------

    /// <summary>Launch the INSTALLED copy (used for hand-off after install/uninstall).</summary>
    public static void LaunchInstalled(string args)
    {
        try
        {
            // UseShellExecute detaches the launched copy from this process.
            var psi = new ProcessStartInfo(InstalledExe, args ?? "")
            {
                UseShellExecute = true,
                WorkingDirectory = InstallDir,
            };
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) { Log("launch failed: " + ex.Message); }
    }

    private static readonly object LogLock = new();
    private static bool _noLog;

    public static void Log(string line)
    {
        // Silent once user data is being deleted.
        if (_noLog) return;
        try
        {
            // The lock serialises appends from the UI and worker threads.
            lock (LogLock)
            {
                Directory.CreateDirectory(AppSettings.Dir);
                File.AppendAllText(LogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}\r\n");
            }
        }
        catch { }
    }

    private static void TryDelete(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }

    private static bool SamePath(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        // Comparison is case-insensitive and ignores a trailing backslash, and relative paths
        // resolve against the current directory.
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
}
