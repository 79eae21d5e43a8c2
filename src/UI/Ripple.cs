/*
 * Ripple draws a click effect from a progress value k: Set centres a ring and a dot on c, grows
 * both with an eased k and fades them out. DimLayer covers the desk with one path and cuts a
 * rectangle out of it with even-odd fill. Neither takes mouse input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OldSnap.UI;

/// <summary>Click ripple: expanding ring + fading accent dot.</summary>
internal sealed class Ripple
{
    public readonly System.Windows.Controls.Canvas Root;
    private readonly Ellipse _ring;
    private readonly Ellipse _dot;

    public Ripple()
    {
        Root = new System.Windows.Controls.Canvas { IsHitTestVisible = false };
        _ring = new Ellipse { StrokeThickness = 2 };
        _dot = new Ellipse();
        // The brushes are looked up by key from the resource tree and follow later changes to
        // those resources.
        _ring.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
        _dot.SetResourceReference(Shape.FillProperty, "AccentSoftBrush");
        // The dot is added first so the ring draws over it.
        Root.Children.Add(_dot);
        Root.Children.Add(_ring);
    }

    public void Set(Point c, double k)
    {
        // Only the open range (0,1) draws, so both k 0 and k 1 hide the ripple.
        if (k <= 0 || k >= 1) { Root.Visibility = Visibility.Hidden; return; }
        Root.Visibility = Visibility.Visible;
        var e = ObEase.Out3(k);
        // Example: e 0 gives ring radius 5 and dot radius 4; e 1 gives 25 and 14, with both fully
        // faded.
        var r = 5 + 20 * e;
        _ring.Width = _ring.Height = r * 2;
        Canvas.SetLeft(_ring, c.X - r); Canvas.SetTop(_ring, c.Y - r);
        _ring.Opacity = 1 - e;
        var d = 4 + 10 * e;
        _dot.Width = _dot.Height = d * 2;
        Canvas.SetLeft(_dot, c.X - d); Canvas.SetTop(_dot, c.Y - d);
        _dot.Opacity = (1 - e) * 0.9;
    }
}

/// <summary>Dim layer with a rounded popup hole.</summary>
internal sealed class DimLayer
{
    public readonly Path Root;
    /// <summary>
    /// The hole starts empty, and with opacity 0 the layer starts invisible.
    /// </summary>
    private readonly RectangleGeometry _hole = new(Rect.Empty);

    public DimLayer()
    {
        const double w = Desk.W, h = Desk.H;
        // With even-odd fill, the area inside both the full rectangle and the hole is left
        // unpainted.
        var g = new GeometryGroup { FillRule = FillRule.EvenOdd };
        g.Children.Add(new RectangleGeometry(new Rect(0, 0, w, h)));
        g.Children.Add(_hole);
        Root = new Path { Data = g, Fill = ObPal.Dim, Opacity = 0, IsHitTestVisible = false };
    }

    public void Set(Rect hole, double opacity)
    {
        // Holes under half a pixel wide or tall are dropped, so the whole desk is dimmed.
        if (hole.IsEmpty || hole.Width < 0.5 || hole.Height < 0.5)
            _hole.Rect = Rect.Empty;
        else
            _hole.Rect = hole;
        Root.Opacity = opacity;
    }
}
