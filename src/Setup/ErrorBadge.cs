using System.Windows;
using System.Windows.Media;

namespace OldSnap.Setup;

/// <summary>没装上：危险色圆片里画一个叉，两笔。</summary>
internal sealed class ErrorBadge : Badge
{
    public ErrorBadge(double size) : base(size, "W.Danger", null, Brushes.White)
    {
        Stroke(new Point(0.36, 0.36), new Point(0.64, 0.64));
        Stroke(new Point(0.64, 0.36), new Point(0.36, 0.64));
    }
}
