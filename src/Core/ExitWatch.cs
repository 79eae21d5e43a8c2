/*
 * Detects an unclean previous exit: Begin appends to crash.log whatever marker an earlier run
 * left, then writes a fresh marker with this process id and start time, and End deletes it; all
 * file errors are swallowed.
 */
using System.IO;

namespace OldSnap.Core;

/// <summary>看上一次是不是正常退出的：运行时在 Dir 里放一个 running 标记，正常退出时删掉。
/// 启动时标记还在，说明上次是被杀掉或闪退的，记一笔到 crash.log。</summary>
public static class ExitWatch
{
    static string Marker => Path.Combine(AppSettings.Dir, "running");
    static bool _begun;

    public static void Begin()
    {
        try
        {
            Directory.CreateDirectory(AppSettings.Dir);
            if (File.Exists(Marker))
                File.AppendAllText(Path.Combine(AppSettings.Dir, "crash.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 上次运行没有正常退出（{File.ReadAllText(Marker).Trim()}）\n\n");
            File.WriteAllText(Marker, $"pid {Environment.ProcessId}, started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // Set only after the marker is written, so if writing fails, End leaves the file
            // alone.
            _begun = true;
        }
        catch { }
    }

    /// <summary>只收自己放的标记：没 Begin 过的进程（第二个实例、安装程序）退出时不碰它。</summary>
    public static void End()
    {
        if (!_begun) return;
        _begun = false;
        try { File.Delete(Marker); } catch { }
    }
}
