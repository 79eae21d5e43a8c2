/*
 * Wraps a DirectX failure and its raw HRESULT, adds an opt-in file log, and converts Stopwatch
 * ticks to milliseconds.
 */
namespace OldSnap.Core.Gpu;

internal sealed class DxException : Exception
{
    public readonly int HResult32;
    public DxException(string what, int hr) : base($"{what} failed: 0x{hr:X8}") => HResult32 = hr;
}

/// <summary>Optional timing log appended to <see cref="FilePath"/>, plus a Stopwatch-based millisecond helper.</summary>
public static class Perf
{
    public static string? FilePath;
    public static void Log(string msg)
    {
        var p = FilePath;
        // Logging stays off until FilePath is set, and write errors are dropped.
        if (string.IsNullOrEmpty(p)) return;
        try { System.IO.File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {msg}\n"); } catch { }
    }

    /// <summary>
    /// Subtracts startTimestamp from the current tick count and divides by Stopwatch.Frequency to
    /// get milliseconds.
    /// </summary>
    public static double Ms(long startTimestamp) =>
        (System.Diagnostics.Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
}
