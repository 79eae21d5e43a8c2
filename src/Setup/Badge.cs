using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OldSnap.Core;

namespace OldSnap.Setup;

/// <summary>
/// 完成 / 出错页顶上的圆形徽章：圆片弹出来，再一笔一笔画出里面的符号。
/// Play 之前什么都不显示。
/// </summary>
internal abstract class Badge : Decorator
{
    private readonly double _size;
    private readonly Grid _root;
    private readonly ScaleTransform _pop = new(0, 0);
    private readonly Brush? _ink;
    private readonly string? _inkKey;
    private readonly List<(Path Path, double Len)> _strokes = new();

    protected Badge(double size, string discKey, string? inkKey, Brush? ink = null)
    {
        _size = size; _inkKey = inkKey; _ink = ink;
        Width = size; Height = size;
        HorizontalAlignment = HorizontalAlignment.Left;
        // The transform sits on an inner grid: the step's entrance stagger owns this element's own RenderTransform.
        _root = new Grid { RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _pop };
        var disc = new Ellipse();
        disc.SetResourceReference(Shape.FillProperty, discKey);
        _root.Children.Add(disc);
        Child = _root;
    }

    /// <summary>加一笔折线，点按徽章边长的 0..1 比例给。</summary>
    protected void Stroke(params Point[] pts)
    {
        double th = _size * 0.075, len = 0;
        var at = new Point(pts[0].X * _size, pts[0].Y * _size);
        var fig = new PathFigure { StartPoint = at };
        foreach (var p in pts.Skip(1))
        {
            var next = new Point(p.X * _size, p.Y * _size);
            len += (next - at).Length;
            fig.Segments.Add(new LineSegment(next, true));
            at = next;
        }
        // Dash lengths count in stroke thicknesses: one dash as long as the line, then a gap as long again.
        double units = len / th;
        var path = new Path
        {
            Data = new PathGeometry(new[] { fig }), StrokeThickness = th, Opacity = 0,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            StrokeDashCap = PenLineCap.Round, StrokeDashArray = new DoubleCollection { units, units }, StrokeDashOffset = units
        };
        if (_inkKey != null) path.SetResourceReference(Shape.StrokeProperty, _inkKey);
        else path.Stroke = _ink;
        _root.Children.Add(path);
        _strokes.Add((path, units));
    }

    public void Play(double delayMs)
    {
        Anim.To(_pop, ScaleTransform.ScaleXProperty, 1, 560, Anim.Spring, from: 0, delayMs: delayMs);
        Anim.To(_pop, ScaleTransform.ScaleYProperty, 1, 560, Anim.Spring, from: 0, delayMs: delayMs);
        // Each stroke draws once the disc has mostly popped, one after another.
        double at = delayMs + 200;
        foreach (var (path, units) in _strokes)
        {
            // The stroke stays hidden until its turn, so its round caps do not show as dots before it draws.
            Anim.To(path, UIElement.OpacityProperty, 1, 40, null, from: 0, delayMs: at);
            Anim.To(path, Shape.StrokeDashOffsetProperty, 0, 300, Anim.Out, from: units, delayMs: at);
            at += 160;
        }
    }
}
