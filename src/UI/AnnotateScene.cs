/*
 * Plays a scripted seven-second demo: the cursor picks the rectangle tool, drags a red box,
 * switches to the arrow tool, drags an arrow, scrolls to thicken it, then clicks the box, which
 * gets a dashed outline and fades out as a Del key pill is pressed. The constructor builds every
 * shape once, reads the tool button positions from the placed toolbar, and keyframes the cursor
 * path through them. Frame(t) sets each visual from t and this constructor state alone. While a
 * drag is running, the cursor position from _cur becomes the box's moving corner or the arrow's
 * tip.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OldSnap.UI;

internal sealed class AnnotateScene : Scene
{
    /// <summary>
    /// S is the captured region. A0 and A1 are where the box drag starts and ends, and B0 and B1
    /// are the arrow's tail and tip.
    /// </summary>
    static readonly Rect S = new(120, 60, 320, 196);
    static readonly Point A0 = new(162, 96), A1 = new(300, 170);     // rect
    static readonly Point B0 = new(408, 236), B1 = new(318, 158);     // arrow

    readonly DimLayer _dim = new();
    readonly SelFrame _sel = new();
    readonly FakeBar _bar;
    readonly MatrixTransform _barMt;
    readonly Matrix _m;
    readonly Rectangle _box, _pick;
    readonly ScaleTransform _boxScale = new();
    readonly Line _shaft;
    readonly Polygon _head;
    readonly WheelGlyph _wheel;
    readonly GlassTag _val;
    readonly System.Windows.Controls.TextBlock _valText;
    readonly GlassTag _del;
    readonly System.Collections.Generic.List<Keycap> _delCaps = new();
    readonly Size _delSize;
    readonly Ripple _r1 = new(), _r2 = new(), _r3 = new();
    readonly Point _rectTool, _arrowTool;
    readonly ObPTrack _cur;

    public override double Length => 7;

    public AnnotateScene() : base(true)
    {
        _box = new Rectangle { Stroke = ObPal.Red, StrokeThickness = 2.4, RadiusX = 1.5, RadiusY = 1.5 };
        _pick = new Rectangle { StrokeThickness = 1.2, StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 } };
        _shaft = new Line { Stroke = ObPal.Red, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Flat };
        _head = new Polygon { Fill = ObPal.Red, StrokeLineJoin = PenLineJoin.Round, Stroke = ObPal.Red, StrokeThickness = 1 };
        _wheel = new WheelGlyph(Core.Lang.T("滚轮", "Scroll"));
        _val = new GlassTag(7, new Thickness(8, 4, 8, 4));
        _val.AddText(Core.Lang.T("粗细 ", "Size "), 10.5, ObPal.GlassMut);
        _valText = _val.AddText("4", 10.5, null, semibold: true);

        Fx.Children.Add(_dim.Root);
        Fx.Children.Add(_box);
        Fx.Children.Add(_pick);
        Fx.Children.Add(_shaft);
        Fx.Children.Add(_head);
        Fx.Children.Add(_sel.Root);
        _bar = AddBar(out _barMt);
        Fx.Children.Add(_r1.Root); Fx.Children.Add(_r2.Root); Fx.Children.Add(_r3.Root);
        _pick.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
        _box.RenderTransformOrigin = new Point(0.5, 0.5);
        _box.RenderTransform = _boxScale;
        Top.Children.Add(_val.Root);
        Top.Children.Add(_wheel.Root);
        _del = KeyPill(new[] { "Del" }, _delCaps);
        _delSize = _del.Measure();

        // The tool points are read from the bar after it is placed relative to S, so the cursor
        // keyframes land on the buttons.
        _m = Scene.BarMatrix(_bar, S, 1, .6);
        _rectTool = Scene.BarPoint(_bar, _m, "I.Rect");
        _arrowTool = Scene.BarPoint(_bar, _m, "I.Arrow");

        // x = 300 is the box's right edge, and y = 128 lies between 96 and 170, so the final click
        // lands on the box's border.
        var from = new Point(A1.X, 128);
        // These keyframe times line up with the press windows in Frame: click at .22, drag from
        // .98 to 1.82, click at 2.55, drag from 3.03 to 3.72, and click at 5.38.
        _cur = new ObPTrack(_rectTool.X + 30, _rectTool.Y + 30)
            .K(.2, _rectTool.X, _rectTool.Y, ObEase.Out, .1).K(.35, _rectTool.X, _rectTool.Y, null, .1)
            .K(.95, A0.X, A0.Y, ObEase.Out, .12).K(1.05, A0.X, A0.Y, null, .1)
            .K(1.8, A1.X, A1.Y, ObEase.InOut, .02).K(2, A1.X, A1.Y, null, .1)
            .K(2.5, _arrowTool.X, _arrowTool.Y, ObEase.Out, -.1).K(2.62, _arrowTool.X, _arrowTool.Y, null, .1)
            .K(3.0, B0.X, B0.Y, ObEase.Out, .1).K(3.1, B0.X, B0.Y, null, .1)
            .K(3.7, B1.X, B1.Y, ObEase.InOut, -.04).K(4.95, B1.X, B1.Y, null, .1)
            .K(5.35, from.X, from.Y, ObEase.Out, .1);
    }

    void DrawArrow(Point a, Point b, double th)
    {
        var d = b - a;
        double len = d.Length;
        // Frame passes B0 twice before 3.1, which gives a zero length, so this branch is what
        // keeps the arrow hidden until its drag starts.
        if (len < 3) { _shaft.Visibility = _head.Visibility = Visibility.Hidden; return; }
        _shaft.Visibility = _head.Visibility = Visibility.Visible;
        d /= len;
        double hl = 5 + th * 2.3, hh = 3.2 + th * 1.4;
        // The head is shrunk to at most 60% of the length. For example, th = 6 gives hl = 18.8;
        // with len = 20 the limit is 12, so k ≈ 0.64 and hh drops from 11.6 to about 7.4.
        if (hl > len * .6) { double k = len * .6 / hl; hl *= k; hh *= k; }
        Point base0 = b - d * hl;
        var n = new Vector(-d.Y, d.X);
        _shaft.X1 = a.X; _shaft.Y1 = a.Y;
        // The shaft runs 1.5 past the head's base, into the polygon, so no gap shows at its flat
        // cap.
        var end = base0 + d * 1.5; _shaft.X2 = end.X; _shaft.Y2 = end.Y;
        _shaft.StrokeThickness = th;
        _head.Points = new System.Windows.Media.PointCollection { b, base0 + n * hh, base0 - n * hh };
    }

    protected override void Frame(double t)
    {
        _dim.Set(S, .5);
        _sel.Set(S, 1, 1, Scene.SizeText(S, 2), 1);
        _barMt.Matrix = _m; _bar.Root.Opacity = 1;
        double kk = ObEase.Spring(ObEase.Seg(t, 2.6, .42));
        // The highlight springs from the rectangle button to the arrow button starting at 2.6,
        // while the tool name flips at 2.62.
        _bar.SetTool(t < 2.62 ? "I.Rect" : "I.Arrow", ObEase.Lerp(_bar.ToolX("I.Rect"), _bar.ToolX("I.Arrow"), kk), 1);
        var p = _cur.At(t);
        // Clicks add short pulses, and each drag holds the value at 1 between button-down and
        // button-up; Math.Min clamps any overlap to 1.
        double press = ObEase.Press(t, .22, .12) + ObEase.Seg(t, .98, .06) * (1 - ObEase.Seg(t, 1.82, .08))
                     + ObEase.Press(t, 2.55, .12) + ObEase.Seg(t, 3.03, .06) * (1 - ObEase.Seg(t, 3.72, .08))
                     + ObEase.Press(t, 5.38, .12);
        Cursor.Set(p, Math.Min(1, press));
        _r1.Set(_rectTool, ObEase.Seg(t, .24, .5));
        _r2.Set(_arrowTool, ObEase.Seg(t, 2.57, .5));
        _r3.Set(p, ObEase.Seg(t, 5.4, .5));
        double fb = ObEase.Out3(ObEase.Seg(t, 5.92, .32));
        if (t < 1.05)
        {
            _box.Visibility = Visibility.Hidden;
        }
        else
        {
            // Until 1.8 the box's far corner follows the cursor, then it stays at A1; Rect(Point,
            // Point) normalizes either drag direction.
            var r = new Rect(A0, t < 1.8 ? p : A1);
            _box.Visibility = Visibility.Visible;
            _box.Width = r.Width; _box.Height = r.Height;
            Scene.Place(_box, r.X, r.Y);
            _box.Opacity = 1 - fb;
            _boxScale.ScaleX = _boxScale.ScaleY = 1 - .06 * fb;
        }
        // The dashed outline appears after the click at 5.42 and fades out along with the box once
        // fb starts rising at 5.92.
        double rr = ObEase.Seg(t, 5.42, .25) * (1 - fb);
        var pk = new Rect(A0, A1); pk.Inflate(5, 5);
        _pick.Width = pk.Width; _pick.Height = pk.Height;
        Scene.Place(_pick, pk.X, pk.Y); _pick.Opacity = rr;
        // A negative offset that grows with t makes the dashes march.
        _pick.StrokeDashOffset = -t * 6;
        // th eases from 4 to 10 between 4 and 4.7. The arrow is drawn at 60% of th, while the
        // label shows th rounded, for example "4 → 7" at the midpoint.
        double th = ObEase.Lerp(4, 10, ObEase.InOut(ObEase.Seg(t, 4, .7)));
        int sz = (int)Math.Round(th);
        if (t < 3.1) DrawArrow(B0, B0, 1);
        else DrawArrow(B0, t < 3.7 ? p : B1, th * .6);
        string v = sz == 4 ? "4" : "4 → " + sz;
        if (_valText.Text != v) _valText.Text = v;
        // The label and the wheel fade in at 3.9 and out from 4.95, and the wheel's active flag is
        // set only between 4 and 4.7, while th is changing.
        double va = ObEase.Seg(t, 3.9, .2) * (1 - ObEase.Seg(t, 4.95, .25));
        _val.Pop(p.X + 18, p.Y - 30, ObEase.Spring(ObEase.Seg(t, 3.9, .4)), va);
        _wheel.Set(new Point(p.X + 18, p.Y + 12), va, t * 2.4, t is > 4 and < 4.7 ? 1 : 0);
        // The pill is centred using the size measured once in the constructor. It pops at 5.55,
        // its key is pressed at 5.85, and it fades from 6.5.
        _del.Pop((SW - _delSize.Width) / 2, 18, ObEase.Spring(ObEase.Seg(t, 5.55, .4)), 1 - ObEase.Seg(t, 6.5, .3));
        _delCaps[0].SetPress(ObEase.Press(t, 5.85, .14));
    }
}
