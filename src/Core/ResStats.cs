using System.Diagnostics;
using System.Runtime.InteropServices;

namespace OldSnap.Core;

/// <summary>The process's memory and handle use, and the guard that stops a recording before the
/// system runs out.</summary>
public static class ResStats
{
    // The default per-process quota of GDI and USER objects is 10 000; past it windows stop drawing.
    const int ObjectLimit = 9000;
    const long MB = 1024 * 1024;

    [StructLayout(LayoutKind.Sequential)]
    struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [DllImport("user32.dll")] static extern int GetGuiResources(nint process, int flags);

    /// <summary>What is measured in one go; bytes and counts.</summary>
    internal readonly record struct Sample(long WorkingSet, long Private, int Handles, int Gdi, int User, long FreePhys, long TotalPhys);

    static Sample Take()
    {
        using var p = Process.GetCurrentProcess();
        var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        GlobalMemoryStatusEx(ref m);
        return new Sample(p.WorkingSet64, p.PrivateMemorySize64, p.HandleCount,
            GetGuiResources(p.Handle, 0), GetGuiResources(p.Handle, 1), (long)m.ullAvailPhys, (long)m.ullTotalPhys);
    }

    public static string Line()
    {
        var s = Take();
        return Lang.T($"资源：内存 {s.WorkingSet / MB} MB（私有 {s.Private / MB} MB），GDI {s.Gdi}，USER {s.User}，句柄 {s.Handles}，系统可用内存 {s.FreePhys / MB} / {s.TotalPhys / MB} MB",
                      $"Resources: memory {s.WorkingSet / MB} MB (private {s.Private / MB} MB), GDI {s.Gdi}, USER {s.User}, handles {s.Handles}, system memory free {s.FreePhys / MB} / {s.TotalPhys / MB} MB");
    }

    /// <summary>True when a recording must stop now: the system is nearly out of memory, this
    /// process holds most of it, or GDI/USER objects near their quota.</summary>
    public static bool Critical(out string why) => Critical(Take(), out why);

    internal static bool Critical(Sample s, out string why)
    {
        why = "";
        if (s.TotalPhys > 0 && s.FreePhys < Math.Max(256 * MB, s.TotalPhys / 25))
            why = $"system memory low: {s.FreePhys / MB} MB free of {s.TotalPhys / MB} MB";
        else if (s.TotalPhys > 0 && s.Private > s.TotalPhys * 3 / 5)
            why = $"process memory high: {s.Private / MB} MB of {s.TotalPhys / MB} MB";
        else if (s.Gdi >= ObjectLimit)
            why = $"GDI objects {s.Gdi}";
        else if (s.User >= ObjectLimit)
            why = $"USER objects {s.User}";
        return why.Length > 0;
    }

    /// <summary>Full blocking collection, large-object heap compacted, after a recording let go of its frames.</summary>
    public static void Reclaim()
    {
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(2, GCCollectionMode.Forced, true, true);
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }
}
