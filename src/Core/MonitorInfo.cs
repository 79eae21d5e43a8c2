using System.Windows;

namespace OldSnap.Core;

/// <summary>One monitor, in physical pixels.</summary>
public class MonitorInfo
{
    /// <summary>The whole monitor.</summary>
    public Int32Rect Bounds { get; set; }
    /// <summary>The monitor less the taskbar and docked bars.</summary>
    public Int32Rect Work { get; set; }
    /// <summary>The monitor's DPI / 96, so 1.5 at 150 %.</summary>
    public double Scale { get; set; } = 1;

    // Right and bottom edges belong to the next monitor.
    public bool Contains(int x, int y) =>
        x >= Bounds.X && y >= Bounds.Y && x < Bounds.X + Bounds.Width && y < Bounds.Y + Bounds.Height;
}
