using System.Windows;

namespace OldSnap.Capture;

/// <summary>鼠标下的一层吸附目标：窗口或控件。</summary>
public sealed class SnapItem
{
    /// <summary>屏幕物理像素。</summary>
    public Rect Rect { get; init; }
    /// <summary>尺寸标签旁显示的名字；没有时为 null。</summary>
    public string? Label { get; init; }
}
