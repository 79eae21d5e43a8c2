using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace OldSnap.Core;

/// <summary>强调色（写进应用资源，界面用 DynamicResource 跟着变）和打开资源管理器。</summary>
public static class Theme
{
    /// <summary>可选的强调色，和 AccentNames 一一对应；第一个是默认。</summary>
    public static string[] Accents { get; } = ["#FFB547", "#6CB8FF", "#3DD68C", "#FF7A6B"];
    public static string[] AccentNames { get; } = ["琥珀", "冰蓝", "薄荷", "珊瑚"];

    /// <summary>写 AccentColor / AccentBrush / AccentSoftBrush / AccentMarkBrush / OnAccentBrush。</summary>
    public static void ApplyAccent(string hex)
    {
        Color c;
        // A broken stored value falls back to the default accent instead of stopping startup.
        try { c = Anim.Hex(hex); } catch { c = Anim.Hex(Accents[0]); }
        var res = Application.Current.Resources;
        res["AccentColor"] = c;
        res["AccentBrush"] = Frozen(c);
        res["AccentSoftBrush"] = Frozen(c.WithAlpha(0.24));
        res["AccentMarkBrush"] = Frozen(c.WithAlpha(0.14));
        // Light accents take dark text, dark ones white (perceived luminance).
        double lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;
        res["OnAccentBrush"] = Frozen(lum > 0.55 ? Anim.Hex("#1B1E21") : Colors.White);
        UiTheme.SyncAccentText();
    }

    static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>打开文件夹；给了文件就在资源管理器里选中它（文件已不在时只开它所在的文件夹）。</summary>
    public static void OpenFolder(string? folder, string? selectFile = null)
    {
        if (selectFile != null && File.Exists(selectFile))
            Process.Start("explorer.exe", $"/select,\"{selectFile}\"")?.Dispose();
        else if ((folder ?? Path.GetDirectoryName(selectFile)) is { Length: > 0 } dir)
            Process.Start("explorer.exe", $"\"{dir}\"")?.Dispose();
    }
}
