/*
 * Builds OldSnap .lnk paths for the desktop or the per-user Start menu Programs folder, and
 * creates shortcuts through the shell link COM object on a dedicated STA thread, capturing any
 * exception there and rethrowing it on the calling thread after the join.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace OldSnap.Setup;

public static class WindowsShell
{
    public static string ShortcutPath(bool desktop) => desktop
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "OldSnap.lnk")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                       @"Microsoft\Windows\Start Menu\Programs", "OldSnap.lnk");

    /// <summary>Creates (or overwrites) a .lnk via the shell COM object. Runs on an
    /// STA thread regardless of the caller's threading.</summary>
    public static void CreateShortcut(string lnkPath, string target, string args, string workDir, string description)
    {
        // Written by the worker thread and read after Join, so the caller sees the failure.
        Exception? error = null;
        var t = new Thread(() =>
        {
            object? link = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(lnkPath)!);
                link = new SetupNative.CShellLink();
                var sl = (SetupNative.IShellLinkW)link;
                sl.SetPath(target);
                sl.SetArguments(args ?? "");
                sl.SetWorkingDirectory(workDir ?? "");
                sl.SetIconLocation(target, 0);
                sl.SetDescription(description ?? "");
                var pf = (IPersistFile)link;
                pf.Save(lnkPath, true);
            }
            catch (Exception ex) { error = ex; }
            finally { if (link != null) { try { Marshal.FinalReleaseComObject(link); } catch { } } }
        });
        t.SetApartmentState(ApartmentState.STA);
        // A background thread cannot keep the process alive if it hangs.
        t.IsBackground = true;
        t.Start();
        // Waits at most 10 seconds; after a timeout only an error already captured is thrown.
        t.Join(10_000);
        if (error != null) throw error;
    }
}
