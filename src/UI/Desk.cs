/*
 * Builds a 620×360 mock desktop as a WPF canvas tree: a gradient wallpaper with two soft radial
 * glows, a back window, a front editor window and a taskbar, added in that order so each later
 * child paints over the earlier ones. Build returns a Desk whose Rect fields give the front window
 * and its regions in canvas coordinates. Off computes those regions by shifting window-local
 * rectangles by the window origin, so callers can aim captures or a cursor without walking the
 * visual tree. R creates positioned rectangles, and AddShadow stacks three of them behind a
 * window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OldSnap.Core;

namespace OldSnap.UI;

/// <summary>Fake desktop (wallpaper + windows + taskbar) drawn into a 620×360 canvas.
/// Exposes absolute rects for capture and cursor targets.</summary>
internal sealed class Desk
{
    /// <summary>
    /// DimLayer also uses these to size its full cover, so changing them resizes both.
    /// </summary>
    public const double W = 620, H = 360;
    /// <summary>
    /// Build assigns Root and Body before returning, so a Desk made without Build has them null.
    /// </summary>
    public Canvas Root = null!;
    public Canvas Body = null!;
    /// <summary>
    /// All in canvas coordinates; Image and Button are set even when bars is false, though the
    /// image is then not drawn.
    /// </summary>
    public Rect Win, Title, Side, Content, Button, Image, Win2;

    /// <summary>Desk scene. bars=false draws a clean editor without text rows and image.</summary>
    public static Desk Build(bool bars = true)
    {
        var d = new Desk();
        // Hit testing is off, so the scene never takes mouse input; clipping crops glows that
        // reach past the canvas edges.
        var c = new Canvas { Width = W, Height = H, ClipToBounds = true, IsHitTestVisible = false };
        d.Root = c;

        var wall = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        wall.GradientStops.Add(new GradientStop(Anim.Hex("#1F2A36"), 0));
        wall.GradientStops.Add(new GradientStop(Anim.Hex("#343247"), .55));
        wall.GradientStops.Add(new GradientStop(Anim.Hex("#54434B"), 1));
        // A frozen brush cannot change, so WPF can skip tracking changes on it.
        wall.Freeze();
        c.Children.Add(R(0, 0, W, H, wall));

        var r1 = new RadialGradientBrush();
        r1.GradientStops.Add(new GradientStop(Anim.Hex("#55F0A36A"), 0));
        r1.GradientStops.Add(new GradientStop(Anim.Hex("#00F0A36A"), 1));
        r1.Freeze();
        // At left 300 and top 120 this 560×420 ellipse reaches 860,540, far past the canvas, so
        // only part of the glow shows.
        var o1 = new Ellipse { Width = 560, Height = 420, Fill = r1 };
        Canvas.SetLeft(o1, 300); Canvas.SetTop(o1, 120); c.Children.Add(o1);

        var r2 = new RadialGradientBrush();
        r2.GradientStops.Add(new GradientStop(Anim.Hex("#406A8DFF"), 0));
        r2.GradientStops.Add(new GradientStop(Anim.Hex("#006A8DFF"), 1));
        r2.Freeze();
        var o2 = new Ellipse { Width = 520, Height = 400, Fill = r2 };
        // Negative offsets push this glow's centre toward the top-left corner.
        Canvas.SetLeft(o2, -220); Canvas.SetTop(o2, -200); c.Children.Add(o2);

        // ---- OTHER WINDOW (rendered first; front window overlaps it later) ----
        d.Win2 = new Rect(404, 96, 180, 150);
        // The shadow is added before the window so it sits behind it.
        AddShadow(c, d.Win2);
        var w2 = new Canvas
        {
            Width = d.Win2.Width,
            Height = d.Win2.Height,
            Clip = new RectangleGeometry(new Rect(0, 0, d.Win2.Width, d.Win2.Height), 8, 8),
        };
        // Corner radius 8 on the clip rounds the window and hides children that run past its
        // edges.
        Canvas.SetLeft(w2, d.Win2.X); Canvas.SetTop(w2, d.Win2.Y);
        w2.Children.Add(R(0, 0, d.Win2.Width, d.Win2.Height, ObPal.F("#24272C")));
        w2.Children.Add(R(0, 0, d.Win2.Width, 24, ObPal.F("#1C1E22")));
        var notes = new TextBlock { Text = Lang.T("便签", "Notes"), Foreground = ObPal.F("#C9CDD2"), FontSize = 10 };
        Canvas.SetLeft(notes, 10); Canvas.SetTop(notes, 5); w2.Children.Add(notes);
        for (var i = 0; i < 4; i++)
        {
            // Only the first checkbox is filled; rows step 22 px, so tops are 38, 60, 82 and 104.
            var cb = new Rectangle { Width = 9, Height = 9, RadiusX = 2.5, RadiusY = 2.5, Stroke = ObPal.F("#5B6169"), StrokeThickness = 1.2, Fill = i == 0 ? ObPal.F("#3DDC97") : null };
            Canvas.SetLeft(cb, 12); Canvas.SetTop(cb, 38 + i * 22); w2.Children.Add(cb);
            // The width comes from a four-item array indexed by i, so the loop count must not
            // exceed 4.
            w2.Children.Add(R(30, 40 + i * 22, new[] { 110, 86, 120, 70 }[i], 5, ObPal.F(i == 0 ? "#4A5058" : "#3A3F46"), 2.5));
        }
        c.Children.Add(w2);

        // ---- FRONT WINDOW ----
        d.Win = new Rect(54, 34, 372, 248);
        // The front window is added after w2 and overlaps it: Win spans x 54 to 426 and Win2
        // starts at 404.
        AddShadow(c, d.Win);

        var win = new Canvas
        {
            Width = d.Win.Width,
            Height = d.Win.Height,
            Clip = new RectangleGeometry(new Rect(0, 0, d.Win.Width, d.Win.Height), 8, 8),
        };
        Canvas.SetLeft(win, d.Win.X); Canvas.SetTop(win, d.Win.Y);
        // Body exposes the front window canvas itself, not the whole scene.
        d.Body = win;
        win.Children.Add(R(0, 0, d.Win.Width, d.Win.Height, ObPal.F("#F7F8FA")));
        win.Children.Add(R(0, 0, d.Win.Width, 28, ObPal.F("#ECEEF1")));
        win.Children.Add(R(10, 9, 10, 10, ObPal.F("#2F6FED"), 2.5));
        var doc = new TextBlock { Text = Lang.T("季度复盘 - 文档", "Quarterly review - Docs"), Foreground = ObPal.F("#4A4F57"), FontSize = 10 };
        Canvas.SetLeft(doc, 28); Canvas.SetTop(doc, 7); win.Children.Add(doc);
        // traffic-light dashes (decoration only)
        var tl = new Path { Data = Geometry.Parse("M0,0 H8 M24,-4 H32 V4 H24 Z M48,-4 L56,4 M56,-4 L48,4"), Stroke = ObPal.F("#6B7076"), StrokeThickness = 1.1 };
        // Placed 72 px from the window's right edge; the path spans x 0 to 56 and y -4 to 4, so it
        // centres on y 14.
        Canvas.SetLeft(tl, d.Win.Width - 72); Canvas.SetTop(tl, 14); win.Children.Add(tl);

        // Sidebar, 92 wide, from the bottom of the 28 px title bar to the window bottom.
        win.Children.Add(R(0, 28, 92, d.Win.Height - 28, ObPal.F("#EEF0F3")));
        win.Children.Add(R(8, 40, 76, 18, ObPal.F("#DCE6FD"), 4));
        win.Children.Add(R(14, 47, 4, 4, ObPal.F("#2F6FED"), 2));
        win.Children.Add(R(24, 46, 46, 5, ObPal.F("#7E9CDB"), 2.5));
        // Six grey rows 20 px apart from y 70, widths taken from the array by index.
        for (var i = 0; i < 6; i++) win.Children.Add(R(16, 70 + i * 20, new[] { 52, 40, 58, 36, 48, 30 }[i], 5, ObPal.F("#CDD2D9"), 2.5));

        // Example: Off adds the window origin (54,34), so Title becomes (54,34,372,28).
        d.Title = Off(new Rect(0, 0, d.Win.Width, 28), d.Win);
        d.Side = Off(new Rect(0, 28, 92, d.Win.Height - 28), d.Win);
        d.Content = Off(new Rect(92, 28, d.Win.Width - 92, d.Win.Height - 28), d.Win);
        // Matches the image canvas drawn at local 108,98: absolute (162,132,150,86).
        d.Image = Off(new Rect(108, 98, 150, 86), d.Win);
        // Matches the button drawn at local 276,212: absolute (330,246,80,24).
        d.Button = Off(new Rect(276, 212, 80, 24), d.Win);

        // With bars false the heading, text rows, image and side paragraph are skipped; the button
        // below is drawn either way.
        if (bars)
        {
        // text paragraph rows
        win.Children.Add(R(108, 44, 160, 11, ObPal.F("#2B2F36"), 3));
        win.Children.Add(R(108, 66, 240, 6, ObPal.F("#C9CED5"), 3));
        win.Children.Add(R(108, 78, 196, 6, ObPal.F("#C9CED5"), 3));

        // inline image
        var img = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        img.GradientStops.Add(new GradientStop(Anim.Hex("#7FB2FF"), 0));
        img.GradientStops.Add(new GradientStop(Anim.Hex("#B39BFA"), 1));
        img.Freeze();
        // The clip rounds the image corners with radius 5.
        var imgCv = new Canvas { Width = 150, Height = 86, Clip = new RectangleGeometry(new Rect(0, 0, 150, 86), 5, 5) };
        Canvas.SetLeft(imgCv, 108); Canvas.SetTop(imgCv, 98);
        imgCv.Children.Add(R(0, 0, 150, 86, img));
        var sun = new Ellipse { Width = 16, Height = 16, Fill = ObPal.F("#FFF4D6") };
        Canvas.SetLeft(sun, 112); Canvas.SetTop(sun, 14); imgCv.Children.Add(sun);
        // Both hill shapes close along the bottom edge at y 86, so they fill down to the image
        // bottom.
        imgCv.Children.Add(new Path { Data = Geometry.Parse("M0,86 L40,44 L64,64 L96,30 L150,80 V86 Z"), Fill = ObPal.F("#66FFFFFF") });
        imgCv.Children.Add(new Path { Data = Geometry.Parse("M0,86 L30,64 L70,78 L110,56 L150,86 Z"), Fill = ObPal.F("#88FFFFFF") });
        win.Children.Add(imgCv);

        // paragraph beside image
        for (var i = 0; i < 5; i++) win.Children.Add(R(270, 102 + i * 13, new[] { 84, 70, 80, 60, 74 }[i], 6, ObPal.F("#D3D7DD"), 3));
        win.Children.Add(R(108, 196, 150, 6, ObPal.F("#D3D7DD"), 3));
        }

        // action button
        win.Children.Add(R(276, 212, 80, 24, ObPal.Blue, 6));
        win.Children.Add(R(298, 222, 36, 4, ObPal.F("#E6EEFF"), 2));

        // The window is added after its children are built and after w2, keeping it in front of
        // the back window.
        c.Children.Add(win);

        // ---- TASKBAR ----
        c.Children.Add(R(0, 330, W, 30, ObPal.F("#E01A1C20")));
        c.Children.Add(R(0, 330, W, 1, ObPal.F("#14FFFFFF")));
        var dots = new[] { "#5AA9FF", "#3DDC97", "#E7E8EA", "#FF8A5E" };
        // Five 16 px items stepping 26 px from x 248 span 248 to 370.
        var tx = 248.0;
        for (var i = 0; i < 5; i++)
        {
            // Slot 2 is the logo, so the four dots fill the others: i 3 maps to dots[2] and i 4 to
            // dots[3].
            if (i == 2)
            {
                // app icon as the middle taskbar item
                var logo = Ob.Logo(16, false);
                Canvas.SetLeft(logo, tx); Canvas.SetTop(logo, 337);
                c.Children.Add(logo);
            }
            else
            {
                c.Children.Add(R(tx, 337, 16, 16, ObPal.F(dots[i > 2 ? i - 1 : i]), 4));
            }
            tx += 26;
        }
        var tm = new TextBlock { Text = "10:24", Foreground = ObPal.F("#CCFFFFFF"), FontFamily = Ob.Mono, FontSize = 10 };
        Canvas.SetLeft(tm, 574); Canvas.SetTop(tm, 339); c.Children.Add(tm);

        return d;
    }

    private static Rectangle R(double x, double y, double w, double h, Brush fill, double radius = 0)
    {
        // Sizes are clamped at 0 because WPF rejects a negative Width or Height.
        var r = new Rectangle { Width = Math.Max(0, w), Height = Math.Max(0, h), Fill = fill, RadiusX = radius, RadiusY = radius };
        Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
        return r;
    }
    /// <summary>
    /// Moves r by the origin of by and keeps its size.
    /// </summary>
    private static Rect Off(Rect r, Rect by) => new(r.X + by.X, r.Y + by.Y, r.Width, r.Height);

    private static void AddShadow(Canvas c, Rect r)
    {
        // Three layers, each smaller and darker than the last; the widest reaches 6 px past each
        // side and 12 px below the window.
        c.Children.Add(R(r.X - 6, r.Y + 2, r.Width + 12, r.Height + 14, ObPal.F("#0E000000"), 14));
        c.Children.Add(R(r.X - 3, r.Y + 3, r.Width + 6, r.Height + 8, ObPal.F("#18000000"), 11));
        c.Children.Add(R(r.X - 1, r.Y + 1, r.Width + 2, r.Height + 3, ObPal.F("#22000000"), 9));
    }
}
