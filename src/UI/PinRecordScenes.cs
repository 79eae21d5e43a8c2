/*
 * Two timed demo scenes whose frames come only from the elapsed time t passed to Frame. Each
 * constructor builds its visuals once, adds them to the Fx and Top layers, and precomputes
 * positions and a cursor keyframe track. Frame then only sets opacities, transforms, brushes and
 * text from eased segments of t. PinScene lifts, drags, zooms and fades a copy of the screenshot.
 * RecordScene shows a hotkey pill, a growing dashed region, a recording badge with a stop button,
 * clicks with ripples, and a saved badge with format chips.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace OldSnap.UI;

/// <summary>钉图 —— 整张复印件回到屏幕上（主卡左下）：截图条浮出 → 点钉 → 捏住复印件抬起 → 放下
/// → 滚轮缩放 → Ctrl 切不透明度。复印件的影子在空中加深，那就是「钉住了」。</summary>
internal sealed class PinScene : Scene
{
    public override double Length => 6.8;

    private readonly DimLayer _dim = new();
    private readonly SelFrame _sel = new();
    private readonly MatrixTransform _cardMt = new();
    private readonly MatrixTransform _hoverMt = new();
    /// <summary>
    /// The shadow starts invisible. Frame raises its opacity with the arrival progress and widens
    /// its blur while the card is being dragged.
    /// </summary>
    private readonly DropShadowEffect _shadow = new()
    {
        BlurRadius = 22, ShadowDepth = 7, Direction = 270,
        Color = Colors.Black, Opacity = 0, RenderingBias = RenderingBias.Performance
    };
    private readonly FakeBar _bar;
    private readonly MatrixTransform _barMt;
    private readonly Matrix _m;
    /// <summary>
    /// The screenshot area is Desk.Image grown by 6 px on every side. For example, a 400x200 image
    /// at (50,40) gives (44,34,412,212). It serves as the selection, the card size and the brush
    /// viewbox.
    /// </summary>
    private readonly Rect _s;
    private readonly Border _card, _hover;
    private readonly WheelGlyph _wheel = new(OldSnap.Core.Lang.T("滚轮缩放", "Scroll to zoom"));
    private readonly GlassTag _chip = new(8, new Thickness(8, 3, 8, 3));
    private readonly TextBlock _chipText;
    private readonly GlassTag _ctrl;
    private readonly List<Keycap> _ctrlCaps = new();
    private readonly Size _ctrlSize;
    private readonly Ripple _rip = new();
    private readonly ObPTrack _cur;
    private readonly Point _pinBtn, _grab, _drop;

    public PinScene() : base(true)
    {
        _s = new(Desk.Image.X - 6, Desk.Image.Y - 6, Desk.Image.Width + 12, Desk.Image.Height + 12);
        Fx.Children.Add(_dim.Root); Fx.Children.Add(_sel.Root);
        _bar = AddBar(out _barMt);
        // The pin button point is computed from the same matrix that Frame assigns to _barMt, so
        // the cursor aims exactly where the pin tool is drawn.
        _m = BarMatrix(_bar, _s, 1, 0.6);
        _pinBtn = BarPoint(_bar, _m, "I.Pin");

        // 整张复印件 = 桌面镜头看见的截图原样
        var vb = new VisualBrush(Desk.Root) { Viewbox = _s, ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
        // The brush copies Desk.Root inside _s using absolute units and Fill stretch. At scale 1
        // and centred on _s, the card therefore overlays the original pixels exactly.
        _card = new Border
        {
            Width = _s.Width, Height = _s.Height, Background = vb, CornerRadius = new CornerRadius(4),
            Effect = _shadow, RenderTransform = _cardMt, Opacity = 0
        };
        // The accent outline has the card's size and is given the same matrix every frame, so it
        // stays locked to the card.
        _hover = new Border
        {
            Width = _s.Width, Height = _s.Height, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1.5),
            RenderTransform = _hoverMt, Opacity = 0
        };
        _hover.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        Fx.Children.Add(_card); Fx.Children.Add(_hover); Fx.Children.Add(_rip.Root);

        _chipText = _chip.AddText("100%", 10.5, semibold: true);
        Top.Children.Add(_chip.Root); Top.Children.Add(_wheel.Root);
        // The pill size is cached so Frame can centre the pill horizontally without measuring
        // again.
        _ctrl = KeyPill(new[] { "Ctrl" }, _ctrlCaps); _ctrlSize = _ctrl.Measure();

        // The grab point is offset from the card centre. Frame moves the card by the pointer minus
        // _grab, so the card keeps this offset under the pointer while dragged.
        _grab = new(_s.X + _s.Width / 2 + 10, _s.Y + _s.Height / 2 + 6);
        _drop = new(450, 196);
        // The cursor starts 40 px left of and 20 px below the pin button. It reaches the button at
        // 0.4 and holds until 0.95. It then moves to the grab point by 1.5, holds until 1.7, and
        // drags to _drop by 2.9.
        _cur = new ObPTrack(_pinBtn.X - 40, _pinBtn.Y + 20)
            .K(0.4, _pinBtn.X, _pinBtn.Y, ObEase.Out, 0.1).K(0.95, _pinBtn.X, _pinBtn.Y, null, 0.1)   // 点钉
            .K(1.5, _grab.X, _grab.Y, ObEase.Out, -0.12).K(1.7, _grab.X, _grab.Y, null, 0.1)          // 按住
            .K(2.9, _drop.X, _drop.Y, ObEase.InOut, 0.1);                                              // 拖到落点
    }

    protected override void Frame(double t)
    {
        // The arrival progress a starts at aw. As a rises, the dim layer, selection and bar fade
        // out while the shadow fades in, handing the screen over to the card.
        const double aw = 0.7;
        double a = ObEase.Out3(ObEase.Seg(t, aw, 0.35));
        _dim.Set(_s, 0.5 * (1 - a));
        _sel.Set(_s, 1 - a, 1, SizeText(_s, 2), 1 - a);
        _barMt.Matrix = _m; _bar.Root.Opacity = 1 - a;
        _bar.SetTool("I.Pin", _bar.ToolX("I.Pin"), ObEase.Seg(t, 0.45, 0.15));

        Point c = _cur.At(t);
        // drag is held at 1 between the press at 1.72 and the release at 2.95. It is added to the
        // click press and capped at 1 by Math.Min.
        double drag = ObEase.Seg(t, 1.72, 0.06) * (1 - ObEase.Seg(t, 2.95, 0.08));
        Cursor.Set(c, Math.Min(1, ObEase.Press(t, 0.45, 0.12) + drag), 1);
        _rip.Set(_pinBtn, ObEase.Seg(t, 0.47, 0.5));

        // 复印件的视觉中心：钉住时在原位放大，跟手时跟着指针，落下时停在落点
        var card = new Point(_s.X + _s.Width / 2, _s.Y + _s.Height / 2);
        // Before 1.7 the card stays centred on _s. Between 1.7 and 2.9 it follows the pointer, and
        // after that it uses _drop. The cursor track reaches _drop at 2.9, so the switch causes no
        // jump.
        if (t >= 1.7) card += (t < 2.9 ? c : _drop) - _grab;

        // The scale factors multiply: a 4% bump, then 1.25, then 0.72. The final scale is 1.25 ×
        // 0.72 = 0.9, which the chip shows as 90%.
        double sc = 1 + 0.04 * ObEase.Bump(ObEase.Seg(t, 0.7, 0.5));   // 钉住：立起来
        sc *= ObEase.Lerp(1, 1.25, ObEase.Out(ObEase.Seg(t, 3.4, 0.45)));  // 滚轮放大
        sc *= ObEase.Lerp(1, 0.72, ObEase.Out(ObEase.Seg(t, 4.0, 0.45))); // 滚轮缩小
        double op = ObEase.Lerp(1, 0.45, ObEase.InOut(ObEase.Seg(t, 5.0, 0.8)));

        double w = _s.Width, h = _s.Height;
        // The matrix scales about the card centre: the translation equals the centre minus half
        // the scaled size. For example, with sc 1.25 and w 412, X is card.X − 257.5.
        var mt = new Matrix(sc, 0, 0, sc, card.X - sc * w / 2, card.Y - sc * h / 2);
        _cardMt.Matrix = mt; _hoverMt.Matrix = mt;
        // Before aw the card stays hidden while the selection is still on screen.
        _card.Opacity = t >= aw ? op : 0;
        // The shadow dims with op but keeps 40% of its strength. At op 0.45 the factor is 0.4 +
        // 0.27 = 0.67.
        _shadow.Opacity = 0.5 * a * (0.4 + 0.6 * op);
        // The blur is 28 while dragging; otherwise it grows from 14 to 28 with a.
        _shadow.BlurRadius = 14 + 14 * (drag > 0 ? 1 : a);
        _hover.Opacity = ObEase.Seg(t, 1.45, 0.15) * (1 - ObEase.Seg(t, 6.2, 0.3)) * (0.6 + 0.4 * op);

        // From 4.75 on, both the wheel label and the chip switch from zoom to opacity.
        bool altMode = t >= 4.75;
        _wheel.SetLabel(altMode ? OldSnap.Core.Lang.T("Ctrl + 滚轮", "Ctrl + scroll") : OldSnap.Core.Lang.T("滚轮缩放", "Scroll to zoom"));
        double wOp = ObEase.Seg(t, 3.2, 0.2) * (1 - ObEase.Seg(t, 6.0, 0.25));
        // The wheel direction is 1 while zooming in, −1 while zooming out and while changing
        // opacity, and 0 in the gaps.
        int wDir = t is > 3.35 and < 3.9 ? 1 : t is > 3.95 and < 4.5 ? -1 : t is > 4.95 and < 5.8 ? -1 : 0;
        _wheel.Set(new Point(c.X + 18, c.Y + 14), wOp, t * 2.4, wDir);

        // In opacity mode, at t = 6 the chip reads 45%.
        string pct = altMode ? OldSnap.Core.Lang.T($"不透明度 {Math.Round(op * 100)}%", $"Opacity {Math.Round(op * 100)}%")
                             : $"{Math.Round(sc * 100)}%";
        // The text is reassigned only when it changes, which avoids a relayout on every frame.
        if (_chipText.Text != pct) _chipText.Text = pct;
        // The chip sits 8 px below the scaled bottom edge of the card, so it follows both the drag
        // and the zoom.
        _chip.Pop(card.X - 30, card.Y + sc * h / 2 + 8, ObEase.Spring(ObEase.Seg(t, 3.3, 0.4)), 1 - ObEase.Seg(t, 6.1, 0.3));

        _ctrl.Pop((SW - _ctrlSize.Width) / 2, 18, ObEase.Spring(ObEase.Seg(t, 4.6, 0.4)), 1 - ObEase.Seg(t, 6.0, 0.3));
        // The key press rises over 0.07 from 4.8, holds until 5.85, then releases over 0.16.
        double kp = t < 4.8 ? 0 : t < 4.87 ? ObEase.Out3((t - 4.8) / 0.07) : t < 5.85 ? 1 : 1 - ObEase.Out3((t - 5.85) / 0.16);
        _ctrlCaps[0].SetPress(kp);
    }
}

/// <summary>录屏 —— 先告诉你快捷键，再「正在录制」，点停止后「已保存」出 MP4 / GIF。</summary>
internal sealed class RecordScene : Scene
{
    public override double Length => 6.8;

    /// <summary>
    /// The recording region at full size. The badge position and the stop point are derived from
    /// its top-right corner.
    /// </summary>
    private static readonly Rect R = new(116, 56, 336, 216);

    private readonly DimLayer _dim = new();
    private readonly Rectangle _frame;
    private readonly GlassTag _keys;
    private readonly List<Keycap> _caps = new();
    private readonly Size _keysSize;
    private readonly GlassTag _rec;
    private readonly Ellipse _dot;
    private readonly TextBlock _timer;
    private readonly Border _stop;
    private readonly Size _recSize;
    private readonly GlassTag _done;
    private readonly Border _mp4, _gif;
    private readonly ScaleTransform _mp4S, _gifS;
    private readonly Size _doneSize;
    /// <summary>
    /// The ripples, _clicks and _clickAt pair by index. The fourth click, at 4.95, lands on the
    /// stop button.
    /// </summary>
    private readonly Ripple[] _rips = { new(), new(), new(), new() };
    private readonly Point[] _clicks;
    private readonly double[] _clickAt = { 2.2, 3.05, 3.75, 4.95 };
    private readonly ObPTrack _cur;
    private readonly Point _stopPt;
    /// <summary>
    /// Both brushes are created once and swapped in Frame rather than allocated on every frame.
    /// </summary>
    private static readonly Brush StopHot = ObPal.F("#33FFFFFF"), StopIdle = ObPal.F("#1FFFFFFF");

    public RecordScene() : base(true)
    {
        _frame = new Rectangle { StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 4, 3 } };
        _frame.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
        Fx.Children.Add(_dim.Root); Fx.Children.Add(_frame);
        foreach (var rp in _rips) Fx.Children.Add(rp.Root);
        // The number of keycaps follows the configured record hotkey, so the pill width and the
        // press stagger vary with it.
        _keys = KeyPill(Ob.KeysOf(App.Settings?.RecordHotkey), _caps); _keysSize = _keys.Measure();

        // GlassTag 外框是水平的，所以把红点和停止键压进卡内一行里
        _rec = new GlassTag(10, new Thickness(9, 5, 5, 5));
        _dot = new Ellipse { Width = 8, Height = 8, Fill = ObPal.Red, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
        _rec.Row.Children.Add(_dot);
        _timer = _rec.AddText("00:00", 11, semibold: true);
        _timer.Margin = new Thickness(0, 0, 8, 0);
        _stop = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(6), Background = ObPal.F("#1FFFFFFF"),
            Child = new Rectangle { Width = 8, Height = 8, RadiusX = 1.5, RadiusY = 1.5, Fill = ObPal.GlassFg }
        };
        _rec.Row.Children.Add(_stop);
        Top.Children.Add(_rec.Root); _recSize = _rec.Measure();
        // These lines repeat the badge position used by Frame's _rec.Pop. The stop point is the
        // badge's right edge, minus the 5 px right padding, minus half the 22 px stop width.
        double x = R.Right - _recSize.Width, y = R.Top - _recSize.Height - 8;
        _stopPt = new(x + _recSize.Width - 5 - 11, y + _recSize.Height / 2);

        _done = new GlassTag(10, new Thickness(10, 6, 6, 6));
        _done.AddIcon("I.Check", 14, accent: true);
        _done.AddText(OldSnap.Core.Lang.T("已保存 · 00:03", "Saved · 00:03"), 11).Margin = new Thickness(0, 0, 10, 0);
        _mp4 = Chip("MP4", true, _mp4S = new ScaleTransform());
        _gif = Chip("GIF", false, _gifS = new ScaleTransform());
        _done.Row.Children.Add(_mp4); _done.Row.Children.Add(_gif);
        Top.Children.Add(_done.Root); _doneSize = _done.Measure();

        _clicks = new[] { new Point(126, 112), new Point(232, 170), new Point(372, 256), _stopPt };
        // The cursor waits at (520,300) until 1.3, then visits each click point, pausing while it
        // is pressed.
        _cur = new ObPTrack(520, 300)
            .K(1.3, 520, 300, null, 0.1).K(2.1, _clicks[0].X, _clicks[0].Y, ObEase.Out, 0.12).K(2.4, _clicks[0].X, _clicks[0].Y, null, 0.1)
            .K(2.95, _clicks[1].X, _clicks[1].Y, ObEase.InOut, -0.10).K(3.2, _clicks[1].X, _clicks[1].Y, null, 0.1)
            .K(3.65, _clicks[2].X, _clicks[2].Y, ObEase.InOut, 0.1).K(4.3, _clicks[2].X, _clicks[2].Y, null, 0.1)
            .K(4.85, _stopPt.X, _stopPt.Y, ObEase.Out, -0.1);
    }

    /// <summary>
    /// An on chip uses accent resources, while an off chip is translucent. The centred origin makes
    /// the scale pop out from the middle.
    /// </summary>
    private static Border Chip(string s, bool on, ScaleTransform st)
    {
        var b = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0) };
        b.RenderTransformOrigin = new Point(0.5, 0.5); b.RenderTransform = st;
        var t = new TextBlock { Text = s, FontSize = 10.5, FontFamily = Ob.Mono, FontWeight = FontWeights.SemiBold };
        if (on)
        {
            b.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            t.SetResourceReference(TextBlock.ForegroundProperty, "OnAccentBrush");
        }
        else
        {
            b.Background = ObPal.F("#1FFFFFFF"); t.Foreground = ObPal.GlassFg;
        }
        b.Child = t;
        return b;
    }

    protected override void Frame(double t)
    {
        _keys.Pop((SW - _keysSize.Width) / 2, 22, ObEase.Spring(ObEase.Seg(t, 0.12, 0.42)), 1 - ObEase.Seg(t, 1.2, 0.3));
        for (int i = 0; i < _caps.Count; i++)
        {
            double at = 0.45 + i * 0.12;
            // Caps go down 0.12 apart starting at 0.45, for example at 0.45 and 0.57 for two keys.
            // All of them release together from 0.95.
            double press = t < at ? 0 : t < at + 0.07 ? ObEase.Out3((t - at) / 0.07) : t < 0.95 ? 1 : 1 - ObEase.Out3((t - 0.95) / 0.16);
            _caps[i].SetPress(press);
        }

        double fade = ObEase.Out3(ObEase.Seg(t, 5.0, 0.35));
        double sp = ObEase.Spring(ObEase.Seg(t, 0.9, 0.5));
        var c = new Point((R.X + R.Width / 2), R.Y + R.Height / 2);
        double k = 0.6 + 0.4 * sp;                       // 0.6 → 1.0，从中心长出来
        // The region rectangle grows about the centre c by the factor k.
        var r = new Rect(c.X - R.Width * k / 2, c.Y - R.Height * k / 2, R.Width * k, R.Height * k);
        bool inP = t >= 0.9;
        // Before 0.9 an empty rectangle is passed, with zero opacity as well.
        _dim.Set(inP ? r : Rect.Empty, 0.38 * ObEase.Seg(t, 0.9, 0.3) * (1 - fade));
        // The frame is inflated 3 px so the dashed stroke sits outside the region.
        var f = r; f.Inflate(3, 3);
        _frame.Width = f.Width; _frame.Height = f.Height;
        Place(_frame, f.X, f.Y);
        _frame.Opacity = inP ? (0.55 + 0.45 * ObEase.Breathe(t, 1.6)) * ObEase.Seg(t, 0.9, 0.2) * (1 - fade) : 0;
        _frame.StrokeDashOffset = -t * 9;                 // 蚂蚁线流动

        double rs = ObEase.Spring(ObEase.Seg(t, 1.3, 0.45));
        _rec.Pop(R.Right - _recSize.Width, R.Top - _recSize.Height - 8, rs, 1 - fade);
        _dot.Opacity = 0.45 + 0.55 * ObEase.Breathe(t, 1.0);
        // The timer shows whole seconds since 1.4, so at t = 3.9 it reads 00:02. From 5.0 it is
        // pinned to 3 to match the saved label. Math.Min keeps the value to a single digit so the
        // "00:0" format holds.
        int sec = (int)Math.Max(0, Math.Floor(t - 1.4));
        if (t >= 5.0) sec = 3;
        string ts = $"00:0{Math.Min(9, sec)}";
        if (_timer.Text != ts) _timer.Text = ts;
        // The stop button is highlighted from 4.75 to 5.1, around the stop click at 4.95.
        _stop.Background = t > 4.75 && t < 5.1 ? StopHot : StopIdle;

        var p = _cur.At(t); double pr = 0;
        for (int i = 0; i < _clickAt.Length; i++)
        {
            // Presses are summed across clicks and capped at 1 when the cursor is set.
            pr += ObEase.Press(t, _clickAt[i], 0.12);
            _rips[i].Set(_clicks[i], ObEase.Seg(t, _clickAt[i] + 0.02, 0.55));
        }
        Cursor.Set(p, Math.Min(1, pr), 1);

        double rsd = ObEase.Spring(ObEase.Seg(t, 5.3, 0.45));
        // The saved badge is centred horizontally with its bottom at y = 316. It is never faded
        // out.
        _done.Pop((SW - _doneSize.Width) / 2, 316 - _doneSize.Height, rsd, 1);
        double sa = ObEase.Spring(ObEase.Seg(t, 5.45, 0.4)), sb = ObEase.Spring(ObEase.Seg(t, 5.6, 0.4));
        // Math.Max keeps the scale non-negative. The GIF chip follows the MP4 chip 0.15 later.
        _mp4S.ScaleX = _mp4S.ScaleY = Math.Max(0, sa);
        _gifS.ScaleX = _gifS.ScaleY = Math.Max(0, sb);
    }
}
