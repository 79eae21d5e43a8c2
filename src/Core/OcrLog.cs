using System.IO;

namespace OldSnap.Core;

/// <summary>OCR（及脱敏）出错写进 AppSettings.Dir 下的 crash.log，和其他功能日志一样。</summary>
public static class OcrLog
{
    public static void Write(string what, Exception ex)
    {
        // Logging is best-effort; a failed write is swallowed so it cannot break OCR.
        try
        {
            Directory.CreateDirectory(AppSettings.Dir);
            File.AppendAllText(Path.Combine(AppSettings.Dir, "crash.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {what}: {ex}\n\n");
        }
        catch { }
    }
}
