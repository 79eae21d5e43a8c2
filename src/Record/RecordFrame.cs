/*
 * Draws a recording border as four borderless, topmost, non-activating windows, one per edge, laid
 * just outside the region in physical pixels. The constructor derives the thickness and builds
 * each strip through Strip, which saves that strip's rect, root grid and glow rectangle under its
 * side index. Show, SetPaused and Close then work on those arrays side by side. Show must run
 * after construction: it places and fades in each strip, then starts the glow breathing through
 * SetPaused(false). Once Close or CloseNow has run, SetPaused and Close do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using OldSnap.Core;
using WinMedia = System.Windows.Media;

namespace OldSnap.Record;

/// <summary>Recording border: four strips around the region, each with a fading inner glow
/// (alpha comes from color stops, so it isn't a flat rim line) and a dash line
/// pressed against the outline. Strips are excluded from capture on Win10 2004+.</summary>
internal sealed class RecordFrame
{
    /// <summary>
    /// Each of these arrays is indexed by side: 0 top, 1 bottom, 2 left, 3 right.
    /// </summary>
    private readonly Window[] _wins = new Window[4];
    private readonly Grid[] _roots = new Grid[4];
    private readonly Rectangle[] _glows = new Rectangle[4];
    private readonly Int32Rect[] _rects = new Int32Rect[4];
    private bool _closed;
    private const double LineDip = 2, GlowDip = 10;
    /// <summary>
    /// Thickness of each strip in physical pixels, worked out once in the constructor.
    /// </summary>
    public int Thick { get; }

    public RecordFrame(Int32Rect r, double scale)
    {
        // For example, at scale 1.5 this gives t = round(15) = 15, then l = round(3) = 3 and g =
        // 12; at scale 1 it gives t = 10, l = 2 and g = 8.
        int t = Math.Max(3, (int)Math.Round(GlowDip * scale)); // physical px, per edge
        Thick = t;
        int l = Math.Max(1, (int)Math.Round(LineDip * scale));
        int g = t - l;
        // The top and bottom strips are 2t wider than the region, so they cover the corners, and
        // the side strips are only r.Height tall. For r = (100,100,400,300) and t = 10 this gives
        // top (90,90,420,10), bottom (90,400,420,10), left (90,100,10,300) and right
        // (500,100,10,300).
        _wins[0] = Strip(0, r.X - t, r.Y - t, r.Width + 2 * t, t, t, l, g, r);
        _wins[1] = Strip(1, r.X - t, r.Y + r.Height, r.Width + 2 * t, t, t, l, g, r);
        _wins[2] = Strip(2, r.X - t, r.Y, t, r.Height, t, l, g, r);
        _wins[3] = Strip(3, r.X + r.Width, r.Y, t, r.Height, t, l, g, r);
    }

    // side: 0 top, 1 bottom, 2 left, 3 right
    private Window Strip(int side, int x, int y, int w, int h, int t, int l, int g, Int32Rect r)
    {
        bool horiz = side < 2;
        var root = new Grid { Opacity = 0, IsHitTestVisible = false };
        var accent = (WinMedia.Color)Application.Current.FindResource("AccentColor");

        // inner glow: alpha is highest at the region's edge and fades outward
        Point p0, p1;
        // p0 is always the strip edge that touches the region, because gradient offset 0 (the
        // strongest alpha) sits at p0. For the top strip that is its bottom edge, (0,1).
        switch (side)
        {
            case 0: p0 = new Point(0, 1); p1 = new Point(0, 0); break;
            case 1: p0 = new Point(0, 0); p1 = new Point(0, 1); break;
            case 2: p0 = new Point(1, 0); p1 = new Point(0, 0); break;
            default: p0 = new Point(0, 0); p1 = new Point(1, 0); break;
        }
        var glow = new LinearGradientBrush { StartPoint = p0, EndPoint = p1 };
        glow.GradientStops.Add(new GradientStop(Anim.WithAlpha(accent, 0.38), 0));
        glow.GradientStops.Add(new GradientStop(Anim.WithAlpha(accent, 0.10), 0.45));
        glow.GradientStops.Add(new GradientStop(Anim.WithAlpha(accent, 0), 1));
        glow.Freeze();
        var bright = new Rectangle { Fill = glow };

        // dashes, pressed against the region's edge
        var dash = new Rectangle { Fill = DashBrush(accent, horiz) };

        if (horiz)
        {
            // top strip: dashes in its bottom row; bottom strip: in its top row
            // The sizes are physical pixels, so they are star weights: the window is placed in
            // physical pixels and its DIP size is that divided by the display scale.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(g, GridUnitType.Star) });
            // The middle column is r.Width + 2l wide, so the dashes reach l past the region at
            // each end. The columns add up to 2g + r.Width + 2l = r.Width + 2t, which is the
            // window width.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(r.Width + 2 * l, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(g, GridUnitType.Star) });
            // The two rows add up to g + l = t. The l-high row is the one next to the region.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(side == 0 ? g : l, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(side == 0 ? l : g, GridUnitType.Star) });
            Grid.SetRow(bright, side == 0 ? 0 : 1);
            Grid.SetColumnSpan(bright, 3);
            Grid.SetRow(dash, side == 0 ? 1 : 0);
            Grid.SetColumn(dash, 1);
        }
        else
        {
            // The columns add up to t. The dash column is always the one next to the region: the
            // right column for the left strip, the left column for the right strip.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(side == 2 ? g : l, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(side == 2 ? l : g, GridUnitType.Star) });
            Grid.SetColumn(bright, side == 2 ? 0 : 1);
            Grid.SetColumn(dash, side == 2 ? 1 : 0);
        }
        root.Children.Add(bright);
        root.Children.Add(dash);

        var win = NewOverlay(root, "OldSnap 录制边框");
        // A zero-sized region still yields strips at least 1 pixel long.
        var rect = new Int32Rect(x, y, Math.Max(1, w), Math.Max(1, h));
        // The native handle exists from SourceInitialized onward, so the no-activate style,
        // capture exclusion and first placement happen there. The window is placed again once
        // Loaded fires.
        win.SourceInitialized += (_, _) => { Screens.MakeNoActivate(win); ExcludeFromCapture(win); Screens.Place(win, rect.X, rect.Y, rect.Width, rect.Height); };
        win.Loaded += (_, _) => Screens.Place(win, rect.X, rect.Y, rect.Width, rect.Height);
        _rects[side] = rect; _roots[side] = root; _glows[side] = bright;
        return win;
    }

    private static DrawingBrush DashBrush(WinMedia.Color c, bool horiz)
    {
        var sb = new SolidColorBrush(c); sb.Freeze();
        // Each tile is GlowDip (10) long and holds a 6-long dash, giving 6 on and 4 off along the
        // strip.
        var dashGeom = horiz ? new RectangleGeometry(new Rect(0, 0, 6, 1)) : new RectangleGeometry(new Rect(0, 0, 1, 6));
        var bgGeom = horiz ? new RectangleGeometry(new Rect(0, 0, GlowDip, 1)) : new RectangleGeometry(new Rect(0, 0, 1, GlowDip));
        var dg = new DrawingGroup();
        // This transparent rectangle fixes the drawing's bounds at the full tile length, so the
        // 4-unit gap is kept when the tile is stretched.
        dg.Children.Add(new GeometryDrawing(Brushes.Transparent, null, bgGeom));
        dg.Children.Add(new GeometryDrawing(sb, null, dashGeom));
        // The absolute viewport fixes the tile at 10 units along the strip. The 4096 across it,
        // together with Stretch.Fill, makes each dash fill the strip's whole thickness.
        var b = new DrawingBrush(dg)
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.Fill,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = horiz ? new Rect(0, 0, GlowDip, 4096) : new Rect(0, 0, 4096, GlowDip),
        };
        b.Freeze();
        return b;
    }

    internal static Window NewOverlay(object content, string title)
    {
        // WPF requires WindowStyle.None when AllowsTransparency is set. Left and Top at -32000
        // keep the window off screen until Screens.Place moves it.
        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, Topmost = true, ShowInTaskbar = false, ShowActivated = false,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -32000, Top = -32000,
            Content = content, Title = title, UseLayoutRounding = true,
            FontFamily = (FontFamily)Application.Current.FindResource("UiFont")
        };
        return w;
    }

    /// <summary>Win10 2004+ : WDA_EXCLUDEFROMCAPTURE; older systems are left alone.</summary>
    internal static bool CanExclude => Environment.OSVersion.Version.Build >= 19041;

    internal static void ExcludeFromCapture(Window w) => ExcludeFromCapture(Screens.Hwnd(w), true);

    /// <summary>On (WDA_EXCLUDEFROMCAPTURE) keeps the window out of screenshots and recordings;
    /// off sets plain WDA_NONE.</summary>
    internal static void ExcludeFromCapture(nint hwnd, bool on)
    {
        // Does nothing on systems below build 19041 or when the window has no handle yet. Any
        // exception from the native call is swallowed.
        if (!CanExclude || hwnd == System.IntPtr.Zero) return;
        try { Native.SetWindowDisplayAffinity(hwnd, on ? Native.WDA_EXCLUDEFROMCAPTURE : Native.WDA_NONE); }
        catch { }
    }

    public void Show()
    {
        for (int i = 0; i < 4; i++)
        {
            _wins[i].Show();
            Screens.Place(_wins[i], _rects[i].X, _rects[i].Y, _rects[i].Width, _rects[i].Height);
            // Each strip fades in over 260 ms, and SetPaused(false) below then starts the glow's
            // breathing.
            Anim.To(_roots[i], UIElement.OpacityProperty, 1, 260, Anim.Out);
        }
        SetPaused(false);
    }

    public void SetPaused(bool paused)
    {
        if (_closed) return;
        for (int i = 0; i < 4; i++)
        {
            var g = _glows[i];
            // While paused, the glow is dimmed to 0.25 and the whole strip to 0.45 over 240 ms.
            if (paused)
            {
                // Removing the breathing animation first means it no longer drives the glow's
                // opacity.
                g.BeginAnimation(UIElement.OpacityProperty, null); // stop breathing
                Anim.To(g, UIElement.OpacityProperty, 0.25, 240);
                Anim.To(_roots[i], UIElement.OpacityProperty, 0.45, 240);
            }
            else
            {
                Anim.To(_roots[i], UIElement.OpacityProperty, 1, 240);
                // Glow opacity swings from 1 to 0.45 and back, 1400 ms each way, with sine easing,
                // until it is cleared again.
                var breath = new DoubleAnimation { From = 1, To = 0.45, Duration = Anim.D(1400), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
                g.BeginAnimation(UIElement.OpacityProperty, Anim.Decor(breath));
            }
        }
    }

    public void Close()
    {
        // Setting _closed first turns later Close and SetPaused calls into no-ops while the
        // fade-out is still running.
        if (_closed) return;
        _closed = true;
        for (int i = 0; i < 4; i++)
        {
            var w = _wins[i]; var root = _roots[i];
            if (w != null)
            {
                _glows[i].BeginAnimation(UIElement.OpacityProperty, null);
                // Fades the strip out over 160 ms and only then closes its window. Any error from
                // closing is ignored.
                Anim.To(root, UIElement.OpacityProperty, 0, 160, Anim.In, onDone: () => { try { w.Close(); } catch { } });
            }
        }
    }

    /// <summary>Close immediately, no animation.</summary>
    public void CloseNow()
    {
        // Skips the _closed check, so calling this after Close still closes the windows at once
        // rather than waiting for the fade.
        _closed = true;
        foreach (var w in _wins)
            try { w?.Close(); } catch { }
    }
}
