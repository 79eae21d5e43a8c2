/*
 * Draws annotation marks onto the overlay as WPF elements and starts new marks from pointer input.
 * Each mark keeps its element in m.El, which is created once and then only has its properties
 * updated. RenderMark picks a routine by the mark's type string. Pen and highlighter strokes go
 * through RenderStroke and, while a drag is live, DrawPenIncremental; the two share _penTail and
 * _penFrom so that only the growing end of the stroke is rebuilt. Mosaic fills come from
 * per-block-size bitmaps in _mosaics, which PrefetchMosaic can start building on a worker thread
 * before MosaicSource reads them. StartDraw creates marks through NewMark, which seeds each mark
 * from saved settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using OldSnap.Core;
using OldSnap.Core.Gpu;
using OldSnap.UI;

namespace OldSnap.Capture;

public partial class OverlayWindow
{
    /// <summary>
    /// Each case creates m.El when it is missing or of the wrong element type, then restyles and
    /// repositions it on every call. A type string that matches no case leaves the element
    /// untouched.
    /// </summary>
    private void RenderMark(Mark m)
    {
        var brush = BrushOf(m.Color);
        switch (m.Type)
        {
            case "rect":
                if (m.El is not Rectangle rc) { m.El = rc = new() { RadiusX = 2, RadiusY = 2, IsHitTestVisible = false }; }
                rc.Stroke = brush; rc.StrokeThickness = m.Size; rc.Fill = FillBrush(m.Color, m.Fill);
                ApplyDash(rc, m.Dash); Place(rc, Norm(m.A, m.B));
                break;
            case "ellipse":
                if (m.El is not Ellipse el) { m.El = el = new() { IsHitTestVisible = false }; }
                el.Stroke = brush; el.StrokeThickness = m.Size; el.Fill = FillBrush(m.Color, m.Fill);
                ApplyDash(el, m.Dash); Place(el, Norm(m.A, m.B));
                break;
            // A mosaic rectangle has no stroke. Its only paint is the pixelated bitmap that
            // ApplyMosaic maps onto it.
            case "mosaic":
                if (m.El is not Rectangle mc) { m.El = mc = new() { IsHitTestVisible = false }; }
                var mr = Norm(m.A, m.B); Place(mc, mr);
                ApplyMosaic(mc, mr, m.Size);
                break;
            case "arrow":
                RenderArrow(m, brush); break;
            // Pen and highlighter share one renderer; RenderStroke varies only opacity, caps and
            // dashes between them.
            case "pen": case "hl":
                RenderStroke(m); break;
            case "poly":
                // A polyline uses Straight rather than Smooth, so its corners stay sharp at every
                // clicked vertex.
                if (m.El is not Path pp) { m.El = pp = new() { StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false }; }
                StyleStroke(pp, m); pp.Data = Straight(m.Pts);
                break;
            case "number":
                // The badge layout is fixed: the ellipse is Children[0] and the TextBlock is
                // Children[1]. The casts below rely on this order.
                if (m.El is not Grid ng)
                {
                    // Centering the transform origin makes the spring scale-in in StartDraw grow
                    // from the badge's middle.
                    ng = new () { IsHitTestVisible = false, RenderTransformOrigin = new(.5, .5) };
                    ng.Children.Add(new Ellipse { Stroke = new SolidColorBrush(Color.FromArgb(38, 0, 0, 0)), StrokeThickness = 1 });
                    ng.Children.Add(new TextBlock { FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontFamily = (System.Windows.Media.FontFamily)FindResource("UiFont") });
                    m.El = ng;
                }
                ((Ellipse)ng.Children[0]).Fill = brush;
                // The font size is 55% of the badge diameter, floored at 8. For example, Size 24
                // gives 13.2, and Size 10 gives 8 because 5.5 is below the floor.
                var nt = (TextBlock)ng.Children[1]; nt.Text = m.Number.ToString(); nt.FontSize = Math.Max(8, m.Size * .55); nt.Foreground = BrushOf(Contrast(m.Color));
                ng.Width = m.Size; ng.Height = m.Size;
                // The badge is centered on A. For example, Size 24 at A=(100,50) puts its corner
                // at (88,38).
                Canvas.SetLeft(ng, m.A.X - m.Size / 2); Canvas.SetTop(ng, m.A.Y - m.Size / 2);
                break;
            case "text":
                RenderText(m); break;
        }
    }

    /// <summary>
    /// The highlighter gets flat caps and ignores the dash setting; every other stroke gets round
    /// caps and its dash style.
    /// </summary>
    private static void StyleStroke(Path path, Mark m)
    {
        bool hl = m.Type == "hl";
        path.StrokeLineJoin = PenLineJoin.Round;
        path.IsHitTestVisible = false;
        path.Stroke = BrushOf(m.Color);
        path.StrokeThickness = m.Size;
        path.StrokeStartLineCap = hl ? PenLineCap.Flat : PenLineCap.Round;
        path.StrokeEndLineCap = hl ? PenLineCap.Flat : PenLineCap.Round;
        if (!hl) ApplyDash(path, m.Dash);
    }

    /// <summary>
    /// Performs a full rebuild as a single Path holding Smooth geometry. If incremental drawing has
    /// split the stroke into several chunk paths, they are replaced by one.
    /// </summary>
    private void RenderStroke(Mark m)
    {
        if (m.El is not Canvas holder)
        {
            holder = new Canvas { IsHitTestVisible = false };
            m.El = holder;
        }
        // Opacity is set on the holder rather than on each path, so overlapping chunk paths are
        // composited as one group instead of darkening where they meet.
        holder.Opacity = m.Type == "hl" ? .42 : 1;
        Path path;
        if (holder.Children.Count == 1) path = (Path)holder.Children[0];
        else { holder.Children.Clear(); path = new Path(); holder.Children.Add(path); }
        StyleStroke(path, m);
        path.Data = Smooth(m.Pts);
        // For the mark being drawn, this resets the incremental state: the whole path becomes the
        // live tail, starting at control point 1.
        if (m == _drawing) { _penTail = path; _penFrom = 1; }
    }

    // While drawing, only the points added since the last mousemove need to
    // change. Everything before the last chunk is frozen geometry, so a 10 s
    // squiggle costs the same per frame as a two-second one.
    private void DrawPenIncremental(Mark m)
    {
        // Falls back to a full render when any of these hold: there is no holder, the tail belongs
        // to another holder, there are fewer than 4 points, or the pen is dashed. A dashed pen
        // would restart its pattern at each chunk boundary.
        int n = m.Pts.Count;
        if (m.El is not Canvas holder || _penTail is null || _penTail.Parent != holder || n < 4 ||
            (m.Type == "pen" && m.Dash != 0)) { RenderMark(m); return; }
        // Segment i reads p[i+1], so n-2 is the last usable control point.
        int tail = n - 2;
        // When the live tail spans more than PenChunk control points, its first PenChunk segments
        // are frozen into the current path and a fresh path takes over. With _penFrom 1, the
        // frozen part covers i=1..PenChunk and ends at the midpoint of p[PenChunk] and
        // p[PenChunk+1]. The new tail starts from that same midpoint, at _penFrom=PenChunk, so the
        // chunks join without a gap.
        if (tail - _penFrom + 1 > PenChunk)
        {
            int next = _penFrom + PenChunk;
            _penTail.Data = SmoothRange(m.Pts, _penFrom, next, false);
            var seg = new Path();
            StyleStroke(seg, m);
            holder.Children.Add(seg);
            _penTail = seg;
            _penFrom = next - 1;
        }
        // The live tail is rebuilt on each move and ends with a straight line to the newest point,
        // just as Smooth does.
        _penTail.Data = SmoothRange(m.Pts, _penFrom, tail + 1, true);
    }

    // Quadratic segments from 'from' to 'to' with shared midpoints - the same
    // curve Smooth produces, computed for part of the point list.
    private static Geometry SmoothRange(List<System.Windows.Point> p, int from, int to, bool tail)
    {
        // The callers must keep to ≤ p.Count-1, because each step reads p[i+1].
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // A range starting past the first control point begins where the previous range's last
            // curve ended: the midpoint of p[from-1] and p[from].
            var start = from <= 1 ? p[0] : new System.Windows.Point((p[from - 1].X + p[from].X) / 2, (p[from - 1].Y + p[from].Y) / 2);
            c.BeginFigure(start, false, false);
            for (int i = Math.Max(1, from); i < to; i++)
            {
                var mid = new System.Windows.Point((p[i].X + p[i + 1].X) / 2, (p[i].Y + p[i + 1].Y) / 2);
                c.QuadraticBezierTo(p[i], mid, true, true);
            }
            // Frozen chunks omit the closing line because the next chunk continues from their last
            // midpoint.
            if (tail) c.LineTo(p[^1], true, true);
        }
        g.Freeze();
        return g;
    }

    // Mosaic fills are small bitmaps, one per block size. The projected rect
    // changes with window moves/resizes but the block size almost never does,
    // so first draw + resizes are a viewbox edit, not a rebuild.
    private void ApplyMosaic(Rectangle rc, Rect rr, double block)
    {
        // Nearest-neighbor scaling keeps the stretched blocks hard-edged instead of blurring them
        // together.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(rc, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        if (rr.Width < 1 || rr.Height < 1) { rc.Fill = null; return; }

        // The bitmap cache key is the block size times _s, rounded and at least 1. For example,
        // block 12 with _s 1.5 gives 18. PrefetchMosaic computes the same key.
        int bpx = Math.Max(1, (int)Math.Round(block * _s));
        var src = MosaicSource(bpx);
        if (src is null) { rc.Fill = null; return; }
        // A brush already showing this bitmap is kept, and only its viewbox changes below.
        if (rc.Fill is not ImageBrush brush || brush.ImageSource != src)
        {
            brush = new ImageBrush(src)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = System.Windows.Media.Stretch.Fill
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(brush, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
            rc.Fill = brush;
        }
        double scale = _s / bpx; // base pixels per projected DIP
        // The viewbox selects the part of the bitmap under the rectangle. For example, _s 1.5 with
        // bpx 18 gives a scale of 1/12, so a rect at X 120 and width 240 maps to viewbox X 10 and
        // width 20.
        var vb = new Rect(rr.X * scale, rr.Y * scale, rr.Width * scale, rr.Height * scale);
        if (brush.Viewbox != vb) brush.Viewbox = vb;
    }

    /// <summary>
    /// A cached entry is returned even while a prefetch is still running; GetResult blocks until it
    /// finishes. On a miss, the bitmap is built synchronously, timed, and stored as a completed
    /// task. Any exception yields null, and ApplyMosaic then clears the fill.
    /// </summary>
    private BitmapSource? MosaicSource(int bpx)
    {
        try
        {
            if (_mosaics!.TryGetValue(bpx, out var prep)) return prep.GetAwaiter().GetResult();
            var frozen = _session?.Frozen;
            if (frozen is null) return null;
            long t0 = Stopwatch.GetTimestamp();
            var src = PixelOps.Mosaic(frozen, _mon, bpx);
            OldSnap.Core.PerfAsync.Log($"mosaic base {bpx}px built on UI thread in {OldSnap.Core.Gpu.Perf.Ms(t0):0.0} ms");
            _mosaics[bpx] = Task.FromResult<BitmapSource?>(src);
            return src;
        }
        catch { return null; }
    }

    /// <summary>
    /// Starts building the bitmap for the configured mosaic size before any mosaic is drawn. It
    /// does nothing without a frozen capture or when that key is already cached.
    /// </summary>
    private void PrefetchMosaic()
    {
        var frozen = _session?.Frozen;
        if (frozen is null) return;
        int block = App.Settings.SizeOf("mosaic");
        int bpx = Math.Max(1, (int)Math.Round(block * _s));
        if (_mosaics!.ContainsKey(bpx)) return;
        // Copying _mon into a local makes the background task use the value from the moment the
        // prefetch started.
        var mon = _mon;
        _mosaics[bpx] = Task.Run(() => PixelOps.Mosaic(frozen, mon, bpx));
    }

    /// <summary>
    /// The arrow Grid holds the shaft at Children[0] and the head at Children[1]. It sits at the
    /// canvas origin, so all points are in canvas coordinates.
    /// </summary>
    private void RenderArrow(Mark m, System.Windows.Media.Brush brush)
    {
        if (m.El is not Grid wrap)
        {
            wrap = new Grid { IsHitTestVisible = false };
            wrap.Children.Add(new Path { StrokeLineJoin = PenLineJoin.Round });
            wrap.Children.Add(new Path { StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            m.El = wrap;
            Canvas.SetLeft(wrap, 0); Canvas.SetTop(wrap, 0);
        }
        var shaft = (Path)wrap.Children[0];
        var head = (Path)wrap.Children[1];
        var a = m.A; var b = m.B;
        double dx = b.X - a.X, dy = b.Y - a.Y;
        // The length floor avoids dividing by zero on a zero-length drag. u is the unit direction
        // and v is its perpendicular.
        double len = Math.Max(.001, Math.Sqrt(dx * dx + dy * dy));
        var u = new System.Windows.Vector(dx / len, dy / len);
        var v = new System.Windows.Vector(-u.Y, u.X);
        double w = m.Size;

        // Head size grows gently with the stroke; it always fits inside short
        // drags so a quick gesture still produces a complete arrow.
        double hl = Math.Min(len * .45, Math.Max(10, w * 3.2));
        double hw = Math.Max(9, w * 3);

        // Head 0 draws a tapered one-piece polygon. The head path is cleared so that switching
        // from another head style leaves nothing behind.
        if (m.Head == 0)
        {
            // Single filled polygon for shaft and head.
            var pts = ArrowPoints(a, b, w);
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(pts[0], true, true);
                for (int i = 1; i < pts.Count; i++) c.LineTo(pts[i], true, true);
            }
            g.Freeze();
            shaft.Data = g;
            shaft.Fill = brush; shaft.Stroke = brush; shaft.StrokeThickness = 1;
            shaft.StrokeDashArray = null;
            head.Data = null;
            return;
        }

        // Heads 1 and 3 are solid and heads 3 and 4 are double. Solid heads pull the shaft end
        // 0.7·hl back inside the filled triangle, so the round cap does not poke past the tip.
        // Open heads run the shaft to the tip.
        bool dbl = m.Head is 3 or 4;
        bool solid = m.Head is 1 or 3;
        var shaftStart = dbl && solid ? a + u * hl * .7 : a;
        var shaftEnd = solid ? b - u * hl * .7 : b;
        var sg = new StreamGeometry();
        using (var c = sg.Open())
        {
            c.BeginFigure(shaftStart, false, false);
            c.LineTo(shaftEnd, true, true);
        }
        sg.Freeze();
        shaft.Data = sg;
        shaft.Fill = null; shaft.Stroke = brush; shaft.StrokeThickness = w;
        shaft.StrokeStartLineCap = PenLineCap.Round; shaft.StrokeEndLineCap = PenLineCap.Round;
        ApplyDash(shaft, m.Dash);

        var hg = new StreamGeometry();
        using (var c = hg.Open())
        {
            // Each head's base corners sit hl behind the tip and hw/2 to either side. A solid head
            // is a closed filled triangle. An open head is an unclosed chevron from one corner
            // through the tip to the other, stroked at the arrow width.
            void Tip(System.Windows.Point tip, System.Windows.Vector dir)
            {
                var bc = tip - dir * hl + v * hw / 2;
                var bb = tip - dir * hl - v * hw / 2;
                if (solid)
                {
                    c.BeginFigure(tip, true, true);
                    c.LineTo(bc, true, true);
                    c.LineTo(bb, true, true);
                }
                else
                {
                    c.BeginFigure(bc, false, false);
                    c.LineTo(tip, true, true);
                    c.LineTo(bb, true, true);
                }
            }
            Tip(b, u);
            if (dbl) Tip(a, -u);
        }
        hg.Freeze();
        head.Data = hg;
        head.Fill = solid ? brush : null;
        head.Stroke = brush;
        head.StrokeThickness = solid ? 1 : w;
    }

    /// <summary>
    /// These accessors assume the shell layout that RenderText builds: a Border around a Grid with
    /// the OutlinedText at index 0 and the TextBox at index 1.
    /// </summary>
    private static Border TextShell(Mark m) => (Border)m.El!;
    private static OutlinedText TextView(Mark m) => (OutlinedText)((Grid)((Border)m.El!).Child).Children[0];
    private static TextBox TextEditor(Mark m) => (TextBox)((Grid)((Border)m.El!).Child).Children[1];

    /// <summary>
    /// A TStyle outside 1 to 3 falls through with plain colored text: no outline and no chip.
    /// </summary>
    private void RenderText(Mark m)
    {
        // The editor (inside the shell) is created once; later renders only
        // touch attributes, so toggling a style or picking a different color
        // never rebuilds the TextBox or its selection.
        if (m.El is not Border)
        {
            var tv = new OutlinedText { FontFamily = (System.Windows.Media.FontFamily)FindResource("UiFont"), IsHitTestVisible = false };
            var tb = new TextBox
            {
                Background = System.Windows.Media.Brushes.Transparent, FontFamily = (System.Windows.Media.FontFamily)FindResource("UiFont"),
                BorderThickness = new Thickness(0), Padding = new Thickness(0),
                MinWidth = 12, AcceptsReturn = true, Visibility = Visibility.Collapsed,
                SelectionBrush = (System.Windows.Media.Brush)FindResource("AccentBrush")
            };
            InputMethod.SetIsInputMethodEnabled(tb, true);
            var g = new Grid();
            g.Children.Add(tv); g.Children.Add(tb);
            m.El = new Border { Child = g, IsHitTestVisible = false, BorderThickness = new Thickness(1), BorderBrush = System.Windows.Media.Brushes.Transparent };
        }

        var sh = TextShell(m);
        var v = TextView(m);
        var ed = TextEditor(m);

        var c = m.Color;
        var contra = Contrast(c);
        // Clean: the color, outlined in the contrast color so it reads on any
        // background. Box: a chip in the color with contrast-colored text.
        // Dark: the color on a dark chip with a dark outline.
        Color fill = c;
        Color? stroke = null;
        System.Windows.Media.Brush? bg = null;
        // For example, Size 20 gives an outline of max(1.6, 1.8) = 1.8, while Size 10 gets the 1.6
        // floor.
        double sw = Math.Max(1.6, m.Size * .09);
        switch (m.TStyle)
        {
            case 1: // clean - pure color, outlined in contrast
                stroke = contra;
                break;
            case 2: // box - color chip, contrast text
                bg = BrushOf(c);
                fill = contra;
                break;
            case 3: // dark - dark chip, dark outline
                bg = BrushOf(Color.FromArgb(208, 16, 18, 20));
                stroke = Color.FromRgb(16, 18, 20); sw = Math.Max(1.2, m.Size * .06);
                break;
        }
        sh.Background = bg;
        // Corner radius and padding appear only with a chip and scale with size. For example, Size
        // 20 gives radius 4.4 and padding 7, 2.4, 7, 3.2.
        sh.CornerRadius = new CornerRadius(bg != null ? Math.Max(3, m.Size * .22) : 0);
        sh.Padding = bg != null ? new Thickness(m.Size * .35, m.Size * .12, m.Size * .35, m.Size * .16) : new Thickness(0);

        v.Text = m.Text;
        v.FontSize = m.Size;
        v.Bold = m.Bold;
        v.Italic = m.Italic;
        // Align 1 is center, 2 is right, and any other value is left.
        v.Align = m.Align == 1 ? System.Windows.TextAlignment.Center : m.Align == 2 ? System.Windows.TextAlignment.Right : System.Windows.TextAlignment.Left;
        v.Fill = BrushOf(fill);
        v.Stroke = stroke == null ? null : BrushOf(stroke.Value);
        v.StrokeWidth = stroke == null ? 0 : sw;
        v.Refresh();

        ed.FontSize = m.Size;
        ed.FontWeight = m.Bold ? FontWeights.Bold : FontWeights.SemiBold;
        ed.FontStyle = m.Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
        ed.TextAlignment = v.Align;
        ed.Foreground = BrushOf(fill);
        ed.CaretBrush = ed.Foreground;
        ed.Margin = new Thickness(v.StrokeWidth);
        // The TextBox being edited is never overwritten, because setting Text would reset its
        // caret and selection mid-typing. Other editors are synced only when their text differs.
        if (ed != _editing && ed.Text != m.Text) ed.Text = m.Text;

        Canvas.SetLeft(sh, m.A.X);
        Canvas.SetTop(sh, m.A.Y);
    }

    /// <summary>
    /// Builds a seven-point outline. It starts at a width of sw at the tail, widens to hwW at a
    /// joint 20% of hl ahead of the head base, then steps back out to the head corners, giving a
    /// swept-back head. For example, s=4 gives hw 18.2, hwW 4.6 and sw 1.38.
    /// </summary>
    private static System.Windows.Media.PointCollection ArrowPoints(System.Windows.Point a, System.Windows.Point b, double s)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len = Math.Max(.001, Math.Sqrt(dx * dx + dy * dy));
        double ux = dx / len, uy = dy / len;
        double upx = -uy, upy = ux;
        double hl = Math.Min(len * .6, 10 + s * 3.4);
        double hw = 7 + s * 2.8;
        double hwW = Math.Max(1.8, s * 1.15);
        double sw = hwW * .3;
        double jx = b.X - ux * hl;
        double jy = b.Y - uy * hl;
        double joint = hl * .2;
        return
        [
            new System.Windows.Point(a.X + upx * sw / 2, a.Y + upy * sw / 2),
            new System.Windows.Point(jx + ux * joint + upx * hwW / 2, jy + uy * joint + upy * hwW / 2),
            new System.Windows.Point(jx + upx * hw / 2, jy + upy * hw / 2),
            new System.Windows.Point(b.X, b.Y),
            new System.Windows.Point(jx - upx * hw / 2, jy - upy * hw / 2),
            new System.Windows.Point(jx + ux * joint - upx * hwW / 2, jy + uy * joint - upy * hwW / 2),
            new System.Windows.Point(a.X - upx * sw / 2, a.Y - upy * sw / 2)
        ];
    }

    // Quadratic-bezier smoothing through point midpoints.
    private static Geometry Smooth(List<System.Windows.Point> p)
    {
        // Each interior point acts as a control point, and the curve passes through the midpoints
        // between neighbors. This requires at least one point.
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(p[0], false, false);
            // With one point, or two identical ones, the line is nudged by .01 so that a single
            // click still leaves a visible round-capped dot.
            if (p.Count < 3) { var o = p[^1]; if (o == p[0]) o = new System.Windows.Point(o.X + .01, o.Y); c.LineTo(o, true, true); }
            else
            {
                for (int i = 1; i < p.Count - 1; i++)
                {
                    var mid = new System.Windows.Point((p[i].X + p[i + 1].X) / 2, (p[i].Y + p[i + 1].Y) / 2);
                    c.QuadraticBezierTo(p[i], mid, true, true);
                }
                c.LineTo(p[^1], true, true);
            }
        }
        g.Freeze();
        return g;
    }

    // Straight segments through every point; a single point gets a tiny
    // segment so it still shows up.
    private static Geometry Straight(List<System.Windows.Point> p)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(p[0], false, false);
            for (int i = 1; i < p.Count; i++) c.LineTo(p[i], true, true);
            if (p.Count == 1) c.LineTo(new System.Windows.Point(p[0].X + .01, p[0].Y), true, true);
        }
        g.Freeze();
        return g;
    }

    // A straight segment pulled onto the nearest 45-degree ray from 'from'.
    private static System.Windows.Point Snap45(System.Windows.Point from, System.Windows.Point to)
    {
        // Length is kept and only the angle is rounded. For example, from (0,0) to (10,4), the
        // angle of about 0.38 rad rounds to 0, giving (10.77, 0).
        double ang = Math.Atan2(to.Y - from.Y, to.X - from.X);
        double len = (to - from).Length;
        ang = Math.Round(ang / (Math.PI / 4)) * (Math.PI / 4);
        return new System.Windows.Point(from.X + Math.Cos(ang) * len, from.Y + Math.Sin(ang) * len);
    }

    // Force a square/circle.
    private static System.Windows.Point Square(System.Windows.Point from, System.Windows.Point to)
    {
        // The larger extent becomes the side, and the drag direction is kept. For example, from
        // (0,0) to (-3,8) the side is 8, giving (-8,8).
        double side = Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y));
        return new System.Windows.Point(from.X + (to.X >= from.X ? side : -side),
            from.Y + (to.Y >= from.Y ? side : -side));
    }

    /// <summary>
    /// Dash and fill preferences are stored per tool type under these keys.
    /// </summary>
    private static string DashKey(string type) => "dash." + type;
    private static string FillKey(string type) => "fill." + type;

    /// <summary>
    /// A and B both start at the press point. Every style value comes from settings with a default
    /// of 0, except TStyle, which defaults to 1 (clean).
    /// </summary>
    private Mark NewMark(string type, System.Windows.Point a)
    {
        var s = App.Settings;
        return new Mark
        {
            Type = type, Color = Palette[_color], Size = s.SizeOf(type), A = a, B = a,
            Dash = s.StyleOf(DashKey(type), 0),
            Fill = s.StyleOf(FillKey(type), 0),
            Head = s.StyleOf("head", 0),
            Bold = s.StyleOf("t.bold", 0) == 1,
            Italic = s.StyleOf("t.italic", 0) == 1,
            Align = s.StyleOf("t.align", 0),
            TStyle = s.StyleOf("t.style", 1)
        };
    }

    private void StartDraw(System.Windows.Point p)
    {
        switch (_tool)
        {
            case "text":
                StartText(p, null);
                break;

            case "eraser":
                _erased = new();
                BeginDrag(Drag.Erase, p); EraseAt(p);
                break;

            // A number badge is committed on the click itself: it is added, recorded for undo with
            // its snapshot and list index, renumbered, animated in from 30% scale, and selected.
            case "number":
                var n = NewMark("number", p);
                RenderMark(n); Ann.Children.Add(n.El!); _marks.Add(n);
                PushOp(new Op { M = n, After = n.Snapshot(), Index = _marks.Count - 1 });
                Renumber();
                var ns = new ScaleTransform(.3, .3);
                n.El!.RenderTransform = ns;
                OldSnap.Core.Anim.To(ns, ScaleTransform.ScaleXProperty, 1, 300, OldSnap.Core.Anim.Spring);
                OldSnap.Core.Anim.To(ns, ScaleTransform.ScaleYProperty, 1, 300, OldSnap.Core.Anim.Spring);
                SelectMark(n);
                break;

            case "poly":
                if (_drawing != null && _drawing.Type == "poly")
                {
                    // The last point of a polyline is a rubber-band preview. A click fixes it at
                    // PolyPoint(p) and appends a new preview point after it.
                    _drawing.Pts[^1] = PolyPoint(p);
                    _drawing.Pts.Add(PolyPoint(p));
                    RenderMark(_drawing);
                }
                else
                {
                    // The first click adds two points: the anchor and the preview that later
                    // moves.
                    _drawing = NewMark("poly", p); _drawing.Pts.Add(p); _drawing.Pts.Add(p);
                    RenderMark(_drawing); Ann.Children.Add(_drawing.El!);
                }
                break;

            // Every other tool starts a drag-drawn mark, which is shown at once and grows as the
            // drag proceeds.
            default:
                _drawing = NewMark(_tool, p);
                _drawing.Pts.Add(p);
                RenderMark(_drawing); Ann.Children.Add(_drawing.El!);
                BeginDrag(Drag.Draw, p);
                break;
        }
    }
}
