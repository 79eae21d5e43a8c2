/*
 * Draws an arrow cursor as a zero-size canvas holding a shadow path and an outlined body path
 * built from one geometry, and Set moves, squashes and fades it. The root's transform group scales
 * before translating, so the squash shrinks the arrow about its tip and then moves the tip to the
 * given point.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OldSnap.UI;

/// <summary>Arrow cursor (shadow + body + border) with squash feedback on press.</summary>
internal sealed class FakeCursor
{
    public readonly Canvas Root;
    private readonly ScaleTransform _scale = new();
    private readonly TranslateTransform _move = new();

    public FakeCursor()
    {
        // The tip is at 0,0, so the transform origin and the point passed to Set both refer to the
        // tip.
        const string geom = "M0,0 L0,17 L4.2,13.2 L7,19.5 L9.6,18.4 L6.9,12.2 L12.2,12.2 Z";
        var shadow = new Path { Data = Geometry.Parse(geom), Fill = ObPal.F("#40000000"),
            RenderTransform = new TranslateTransform(1.2, 2) };
        var body = new Path
        {
            Data = Geometry.Parse(geom),
            Fill = Brushes.White,
            Stroke = ObPal.F("#1A1C1F"),
            StrokeThickness = 1.1,
            StrokeLineJoin = PenLineJoin.Round,
        };
        // Zero size is fine because the paths draw past the canvas bounds; only the transform
        // places them.
        var root = new Canvas { Width = 0, Height = 0, IsHitTestVisible = false };
        root.Children.Add(shadow);
        root.Children.Add(body);
        // Scale must come before move: in the other order the scale would also shrink the tip's
        // position toward 0,0.
        var tg = new TransformGroup();
        tg.Children.Add(_scale);
        tg.Children.Add(_move);
        root.RenderTransform = tg;
        Root = root;
    }

    /// <param name="p">tip position</param>
    /// <param name="press">0..1 squash</param>
    public void Set(Point p, double press = 0, double opacity = 1)
    {
        _move.X = p.X; _move.Y = p.Y;
        // Example: press 1 gives scale 0.86 and press 0 gives 1; press is not clamped to 0..1.
        _scale.ScaleX = _scale.ScaleY = 1 - 0.14 * press;
        Root.Opacity = opacity;
    }
}
