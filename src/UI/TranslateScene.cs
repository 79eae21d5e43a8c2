// 分屏译文：选中文字 → 点工具条翻译 → 扫光后原行模糊淡出、译文浮现（逐行错开）→ 弹出胶囊，原文/译文来回切换。
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using OldSnap.Core;
using static OldSnap.UI.Ob;
using static OldSnap.UI.ObPal;

namespace OldSnap.UI;

internal sealed class TranslateScene : Scene
{
    /// <summary>
    /// The 6.4 s timeline ends 1.5 s after the final switch back to the translation at 4.9 s.
    /// </summary>
    public override double Length => 6.4;

    private readonly DimLayer _dim = new();
    private readonly SelFrame _sel = new();
    private readonly FakeBar _bar;
    private readonly MatrixTransform _barMt;
    private readonly Matrix _m;

    private readonly Rect _s;
    private readonly Rectangle _sweep;
    private readonly Canvas _sweepHost;
    /// <summary>
    /// These five lists run in parallel: index i (0–3) refers to the same paragraph line in each.
    /// </summary>
    private readonly List<TextBlock> _en = new();
    private readonly List<Border> _zh = new();
    private readonly List<BlurEffect> _enBlur = new();
    private readonly List<BlurEffect> _zhBlur = new();
    private readonly List<TranslateTransform> _zhMove = new();
    private readonly Border _origBtn, _transBtn;
    /// <summary>
    /// The chip's size is measured once and reused, both for locating the buttons and for popping
    /// the chip each frame.
    /// </summary>
    private readonly Size _chipSize;
    private readonly GlassTag _chip = new(10, new Thickness(8, 4, 5, 4));
    /// <summary>
    /// Three ripples, one for each click: Translate, Original, Translated.
    /// </summary>
    private readonly Ripple _rip = new(), _r2 = new(), _r3 = new();
    private readonly ObPTrack _cur;
    private readonly Point _trBtn;
    /// <summary>
    /// Scene coordinates of the centres of the two chip buttons, computed once in the constructor.
    /// </summary>
    private Point _origPt, _transPt;
    private static readonly Brush BtnOn = F("#26FFFFFF");

    public TranslateScene() : base(false)
    {
        var en = new[] { "Quarterly review", "Revenue grew 12% this quarter.", "Most of it came from new users.", "Next: make onboarding shorter." };
        var zh = new[] { "季度复盘", "本季度收入增长了 12%。", "大部分来自新用户。", "下一步：把新手引导做短一点。" };
        // Vertical offsets of the four lines inside the window; they share index i with the en and
        // zh arrays.
        var ys = new double[] { 40, 66, 84, 102 };

        // 段后静态文字
        for (int i = 0; i < 4; i++)
            Desk.Body.Children.Add(Bar(108, 134 + i * 14, new[] { 236, 200, 220, 120 }[i]));

        // The selection covers y +32 to +124 of the window, enclosing all four lines at +40…+102.
        _s = new Rect(Desk.Win.X + 98, Desk.Win.Y + 32, 266, 92);

        Fx.Children.Add(_dim.Root);
        for (int i = 0; i < 4; i++)
        {
            double fs = i == 0 ? 14 : 11.5;
            var bk = F(i == 0 ? "#22262B" : "#4A4F57");
            var t1 = new TextBlock { Text = en[i], FontSize = fs, Foreground = bk };
            if (i == 0) t1.FontWeight = FontWeights.SemiBold;
            // English lines sit at x +108. Each Chinese box sits at +106 with a left padding of 2,
            // so both texts start at the same x. Each box is added after its English line, so it
            // draws on top of it.
            Place(t1, Desk.Win.X + 108.0, Desk.Win.Y + ys[i]);
            Fx.Children.Add(t1);
            // Blur effects are created here but attached only through SetBlur.
            _en.Add(t1); _enBlur.Add(new BlurEffect { Radius = 0, RenderingBias = RenderingBias.Performance });

            var t2 = new TextBlock { Text = zh[i], FontSize = fs, Foreground = bk };
            if (i == 0) t2.FontWeight = FontWeights.SemiBold;
            var mv = new TranslateTransform();
            var box = new Border { Background = F("#F7F8FA"), Padding = new Thickness(2, 0, 6, 0), Opacity = 0, RenderTransform = mv, Child = t2 };
            Place(box, Desk.Win.X + 106.0, Desk.Win.Y + ys[i]);
            Fx.Children.Add(box);
            _zh.Add(box); _zhMove.Add(mv); _zhBlur.Add(new BlurEffect { Radius = 0, RenderingBias = RenderingBias.Performance });
        }

        // 横向扫光（裁剪在选区内）
        _sweepHost = new Canvas { Width = _s.Width, Height = _s.Height, ClipToBounds = true };
        Place(_sweepHost, _s.X, _s.Y);
        var ac = Ob.Accent;
        var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        // The gradient runs from transparent on the left to strongest at the right edge, so the
        // bright edge leads as the band moves right.
        g.GradientStops.Add(new GradientStop(ac.WithAlpha(0), 0));
        g.GradientStops.Add(new GradientStop(ac.WithAlpha(0.32), 0.8));
        g.GradientStops.Add(new GradientStop(ac.WithAlpha(0.85), 1));
        g.Freeze();
        // The 70 px width matches the −70 starting Left set in Frame, so the band begins entirely
        // outside the clip.
        _sweep = new Rectangle { Width = 70, Height = _s.Height, Fill = g, Opacity = 0 };
        _sweepHost.Children.Add(_sweep);
        Fx.Children.Add(_sweepHost);

        // The selection frame is added after the sweep host so that it draws above the sweep.
        Fx.Children.Add(_sel.Root);

        _bar = AddBar(out _barMt);
        Fx.Children.Add(_rip.Root); Fx.Children.Add(_r2.Root); Fx.Children.Add(_r3.Root);
        _m = BarMatrix(_bar, _s, 1, 0.6);
        _trBtn = BarPoint(_bar, _m, "I.Translate");

        _chip.AddIcon("I.Translate");
        _chip.AddText("English → 中文", 11, null, semibold: true).Margin = new Thickness(0, 0, 8, 0);
        _origBtn = MiniBtn(Lang.T("原文", "Original"));
        _transBtn = MiniBtn(Lang.T("译文", "Translated"));
        _chip.Row.Children.Add(_origBtn); _chip.Row.Children.Add(_transBtn);
        Top.Children.Add(_chip.Root);
        _chipSize = _chip.Measure();
        double cx = _s.Right - _chipSize.Width, cy = _s.Top - _chipSize.Height - 8;
        // The chip is arranged once so that ActualWidth/Height and TranslatePoint give real
        // values. The button centres come out chip-local, and then the chip's target corner (cx,
        // cy) is added. That corner uses the same formula as the Pop call in Frame, so the two
        // must stay in sync.
        _chip.Root.Arrange(new Rect(_chipSize));
        _origPt = _origBtn.TranslatePoint(new Point(_origBtn.ActualWidth / 2, _origBtn.ActualHeight / 2), _chip.Root);
        _transPt = _transBtn.TranslatePoint(new Point(_transBtn.ActualWidth / 2, _transBtn.ActualHeight / 2), _chip.Root);
        _origPt = new Point(_origPt.X + cx, _origPt.Y + cy);
        _transPt = new Point(_transPt.X + cx, _transPt.Y + cy);

        // Cursor path: it clicks Translate (0.45–1.0 s), waits below the selection's right side
        // (2.0–3.3 s), moves to Original by 3.85 s (press at 3.9 s), holds there until 4.55 s,
        // then moves to Translated by 4.85 s (press at 4.9 s).
        _cur = new ObPTrack(_trBtn.X + 40, _trBtn.Y + 30)
            .K(0.45, _trBtn.X, _trBtn.Y, ObEase.Out, 0.1)
            .K(1.0, _trBtn.X, _trBtn.Y, null, 0.1)
            .K(2.0, _s.Right - 30, _s.Bottom + 40, ObEase.InOut, 0.1)
            .K(3.3, _s.Right - 30, _s.Bottom + 40, null, 0.1)
            .K(3.85, _origPt.X, _origPt.Y, ObEase.Out, -0.12)
            .K(4.55, _origPt.X, _origPt.Y, null, 0.1)
            .K(4.85, _transPt.X, _transPt.Y, ObEase.Out, 0.1);
    }

    /// <summary>
    /// Creates a 6 px rounded filler bar placed at (x, y) with width w.
    /// </summary>
    private static Rectangle Bar(double x, double y, double w)
    {
        var r = new Rectangle { Width = w, Height = 6, RadiusX = 3, RadiusY = 3, Fill = F("#D3D7DD") };
        Place(r, x, y); return r;
    }

    /// <summary>
    /// The mini buttons have no background of their own; Frame sets it on every frame to mark the
    /// active one.
    /// </summary>
    private static Border MiniBtn(string s) => new()
    {
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(8, 3, 8, 3),
        Margin = new Thickness(2, 0, 0, 0),
        Child = new TextBlock { Text = s, FontSize = 10.5, Foreground = GlassFg },
    };

    protected override void Frame(double t)
    {
        _dim.Set(_s, 0.5);
        _sel.Set(_s, 1, 1, SizeText(_s), 1);
        _barMt.Matrix = _m;

        // The bar fades out from 1.9 s, just before the chip pops at 2.0 s.
        _bar.Root.Opacity = 1 - ObEase.Seg(t, 1.9, 0.25);
        _bar.SetTool("I.Translate", _bar.ToolX("I.Translate"), ObEase.Seg(t, 0.5, 0.15));

        var p = _cur.At(t);
        // The three press curves are summed into one press value; their windows are about a second
        // apart, so they do not overlap.
        Cursor.Set(p, ObEase.Press(t, 0.5, 0.12) + ObEase.Press(t, 3.9, 0.12) + ObEase.Press(t, 4.9, 0.12), 1);
        _rip.Set(_trBtn, ObEase.Seg(t, 0.52, 0.5));
        _r2.Set(_origPt, ObEase.Seg(t, 3.92, 0.5));
        _r3.Set(_transPt, ObEase.Seg(t, 4.92, 0.5));

        double sw = ObEase.Seg(t, 0.75, 1.0);
        _sweep.Opacity = ObEase.Bump(sw) * 1.1;
        // The band travels from −70, fully hidden, to width + 10, past the right edge; its opacity
        // peaks mid-sweep.
        Canvas.SetLeft(_sweep, ObEase.Lerp(-70, _s.Width + 10, ObEase.InOut(sw)));

        for (int i = 0; i < 4; i++)
        {
            // 三次切换：原行模糊淡出、译文浮现（首次逐行错开 0.16s，之后 0.05s）
            double a = ObEase.Out3(ObEase.Seg(t, 1.0 + 0.16 * i, 0.5));
            double b = ObEase.Out3(ObEase.Seg(t, 3.95 + 0.05 * i, 0.4));
            double c = ObEase.Out3(ObEase.Seg(t, 4.95 + 0.05 * i, 0.4));
            double u = ObEase.C(a - b + c);
            _zh[i].Opacity = u;
            // The incoming Chinese line rises 3 px into place as it fades in.
            _zhMove[i].Y = (1 - u) * 3;
            _en[i].Opacity = 1 - u;
            // The blurs cross over: the outgoing line blurs to a radius of 6 while the incoming
            // line sharpens to 0.
            SetBlur(_zh[i], _zhBlur[i], 6 * (1 - u));
            SetBlur(_en[i], _enBlur[i], 6 * u);
        }
        // The chip pops at the same corner that the constructor used to compute _origPt and
        // _transPt.
        _chip.Pop(_s.Right - _chipSize.Width, _s.Top - _chipSize.Height - 8, ObEase.Spring(ObEase.Seg(t, 2.0, 0.45)));
        // The Original button is highlighted exactly while b has taken effect and c has not yet
        // started.
        bool showOrig = t >= 3.95 && t < 4.95;
        _origBtn.Background = showOrig ? BtnOn : System.Windows.Media.Brushes.Transparent;
        _transBtn.Background = showOrig ? System.Windows.Media.Brushes.Transparent : BtnOn;
    }

    // 半径 < 0.3 时摘掉 Effect，静止时不留离屏模糊的开销；否则复用同一个 BlurEffect。
    private static void SetBlur(UIElement el, BlurEffect fx, double r)
    {
        if (r < 0.3) { if (el.Effect != null) el.Effect = null; return; }
        fx.Radius = r;
        // The effect is reassigned only when a different one is attached, so an effect already in
        // place is not reset on every frame.
        if (!ReferenceEquals(el.Effect, fx)) el.Effect = fx;
    }
}
