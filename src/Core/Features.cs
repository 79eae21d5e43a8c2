/*
 * Decides whether a listed feature is on by combining lite mode with the user's off list in
 * AppSettings.Current.FeaturesOff. On checks lite mode before the user's choice, so turning a
 * feature on cannot bring back one that lite mode drops. Ids not in All always count as on. With
 * no current settings, Lite is false, UserOn is true and SetUserOn does nothing. Changed fires
 * only when RaiseChanged is called.
 */
namespace OldSnap.Core;

/// <summary>功能开关：截图后的功能（"action"）和标注工具（"tool"）每项一个，用户自己的开关存在设置里；
/// 轻量模式只留核心的那些，再关掉动画和特效。</summary>
public static class Features
{
    public sealed record Feature(string Id, string Group, string Zh, string En, string SubZh, string SubEn);

    public static IReadOnlyList<Feature> All { get; } =
    [
        new("pin", "action", "贴图", "Pin", "把截图钉在屏幕最上层", "Keeps a capture on top of your screen"),
        new("ocr", "action", "识别文字", "Recognize text", "本地识别截图里的文字", "Reads the text in a capture, on this PC"),
        new("translate", "action", "原图翻译", "Translate in place", "把截图里的文字就地换成译文", "Replaces the text in a capture with its translation"),
        new("ai", "action", "AI 问答", "Ask AI", "就截到的内容问 AI", "Ask AI about what you captured"),
        new("redact", "action", "一键打码", "Auto redact", "自动遮住手机号、邮箱这类隐私", "Hides phone numbers, emails and other private details"),
        new("scroll", "action", "长截图", "Scrolling capture", "边滚动边拼成一张长图", "Stitches a scrolling page into one tall image"),
        new("record", "action", "录屏", "Screen recording", "把选中的区域录成 MP4 或 GIF", "Records the selected area to MP4 or GIF"),
        new("rect", "tool", "矩形", "Rectangle", "快捷键 R", "Shortcut R"),
        new("ellipse", "tool", "椭圆", "Ellipse", "快捷键 E", "Shortcut E"),
        new("poly", "tool", "折线", "Polyline", "快捷键 L", "Shortcut L"),
        new("arrow", "tool", "箭头", "Arrow", "快捷键 A", "Shortcut A"),
        new("pen", "tool", "画笔", "Pen", "快捷键 P", "Shortcut P"),
        new("hl", "tool", "荧光笔", "Highlighter", "快捷键 H", "Shortcut H"),
        new("number", "tool", "序号", "Number", "快捷键 N", "Shortcut N"),
        new("text", "tool", "文字", "Text", "快捷键 T", "Shortcut T"),
        new("mosaic", "tool", "马赛克", "Mosaic", "快捷键 M", "Shortcut M"),
        new("eraser", "tool", "橡皮擦", "Eraser", "快捷键 X", "Shortcut X"),
    ];

    /// <summary>
    /// Read again on every access, so replacing AppSettings.Current takes effect at once.
    /// </summary>
    static AppSettings? S => AppSettings.Current;

    public static bool Lite => S?.LiteMode == true;

    /// <summary>动画、毛玻璃、阴影、放大镜和控件级识别；轻量模式下全关。</summary>
    public static bool Effects => !Lite;

    public static event Action? Changed;

    public static void RaiseChanged() => Changed?.Invoke();

    /// <summary>轻量模式留下的：基础截图（复制、保存、贴图）和标注工具；AI、识别、翻译、录屏、长截图、一键打码关掉。</summary>
    public static bool KeptInLite(string id) => id == "pin" || All.Any(f => f.Id == id && f.Group == "tool");

    /// <summary>用户自己的开关，不管轻量模式。</summary>
    public static bool UserOn(string id) => S?.FeaturesOff.Contains(id) != true;

    public static void SetUserOn(string id, bool on)
    {
        if (S is not { } s) return;
        // Removing first keeps the off list free of duplicates; the id goes back in only when it
        // is switched off.
        s.FeaturesOff.Remove(id);
        if (!on) s.FeaturesOff.Add(id);
    }

    /// <summary>这项现在开着没有。不在列表里的（撤销、保存、复制、关闭，或 null）一直开着。</summary>
    public static bool On(string? id)
    {
        if (id == null || !All.Any(f => f.Id == id)) return true;
        // Example: in lite mode "record" is false even if the user switched it on, while "rect"
        // falls through to the user's switch.
        if (Lite && !KeptInLite(id)) return false;
        return UserOn(id);
    }
}
