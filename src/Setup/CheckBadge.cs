using System.Windows;

namespace OldSnap.Setup;

/// <summary>装好了：强调色圆片里画一个勾。</summary>
internal sealed class CheckBadge : Badge
{
    public CheckBadge(double size) : base(size, "AccentBrush", "OnAccentBrush")
    {
        Stroke(new Point(0.29, 0.52), new Point(0.44, 0.66), new Point(0.72, 0.37));
    }
}
