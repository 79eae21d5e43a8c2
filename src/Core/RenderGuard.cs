using System.Globalization;
using System.Windows.Media;

namespace OldSnap.Core;

/// <summary>界面渲染出错时的退路：按 Settings.UiRender 选显卡或软件渲染；
/// 出错记进 RenderFailures 后带 --recovered 重启，自动模式下 7 天内出错两次就改用软件渲染。</summary>
public static class RenderGuard
{
    const int Limit = 2;
    static readonly TimeSpan Window = TimeSpan.FromDays(7);

    /// <summary>这次启动是不是软件渲染（启动时定下，改设置要重启才生效）。</summary>
    public static bool Software { get; private set; }

    public static void Apply(AppSettings s)
    {
        Software = UseSoftware(s);
        if (Software) RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        WpfRenderWake.Watch();
    }

    /// <summary>选了软件就软件，选了显卡就显卡；自动时最近 7 天出错够两次改用软件。</summary>
    internal static bool UseSoftware(AppSettings s) =>
        s.UiRender == "software" || s.UiRender != "gpu" && RecentFailures(s) >= Limit;

    public static int RecentFailures(AppSettings s) => Recent(s, DateTime.UtcNow).Count();

    /// <summary>记一次出错，顺手丢掉 7 天以前的。</summary>
    internal static void Record(AppSettings s, DateTime utcNow) =>
        s.RenderFailures = string.Join(";", Recent(s, utcNow).Append(utcNow).Select(t => t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)));

    static IEnumerable<DateTime> Recent(AppSettings s, DateTime utcNow)
    {
        foreach (var part in (s.RenderFailures ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            if (DateTime.TryParse(part, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
                && t > utcNow - Window && t <= utcNow)
                yield return t;
    }

    /// <summary>WPF 渲染线程 / 显卡这一层出的错：HRESULT 落在 WGX/UCE（0x8898xxxx，如 UCEERR_RENDERTHREADFAILURE）
    /// 或 D3D（0x8876xxxx）里，包在里层的也算。</summary>
    public static bool IsRenderFailure(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
            if ((uint)e.HResult >> 16 is 0x8898 or 0x8876) return true;
        return false;
    }

    /// <summary>原因记进 crash.log（报告下次启动再问要不要发），记下这次出错，带 --recovered 重启。</summary>
    public static void Handle(Exception ex)
    {
        CrashReporter.Report(ex, "Render", fatal: true);
        var s = App.Settings;
        if (s != null) { Record(s, DateTime.UtcNow); s.Save(); }
        App.Restart("--recovered");
    }
}
