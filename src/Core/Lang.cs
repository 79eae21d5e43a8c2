using System.Globalization;

namespace OldSnap.Core;

/// <summary>界面语言。Settings.Language 为 "auto" 时跟随 Windows 的界面语言。
/// 几乎每条路径都要调它（测试跑的那些也是），所以这里不碰任何 WPF 类型。</summary>
public static class Lang
{
    /// <summary>生效中的 Settings.Language（"auto" / "zh" / "en"），由 AppSettings.Load 写入；
    /// 设置里改了语言要重启才生效，所以只在启动时读一次。</summary>
    internal static string Setting = "auto";

    public static bool Zh => Setting == "zh"
        || Setting != "en" && CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";

    /// <summary>"zh" 或 "en"，随崩溃报告一起发出。</summary>
    public static string Code => Zh ? "zh" : "en";

    public static string T(string zh, string en) => Zh ? zh : en;
}
