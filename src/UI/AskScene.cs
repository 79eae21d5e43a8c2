// AI 问答（Flash）：选中→bar→点 AI → 浮窗滑进来 → 问这张图 → 三点跳动后逐字吐回答 → 流式游标。
// 高光：AI 图标呼吸；游标闪。
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using OldSnap.Core;
using static OldSnap.UI.Ob;
using static OldSnap.UI.ObPal;

namespace OldSnap.UI;

internal sealed class AskScene : Scene
{
    /// <summary>
    /// The 7.0 s timeline covers every keyframe used below: the cursor arrives at 1.6 s, the answer
    /// streams from 2 to 5 s, and the caret finishes fading at 6.3 s.
    /// </summary>
    public override double Length => 7.0;

    private readonly DimLayer _dim = new();
    private readonly SelFrame _sel = new();
    private readonly FakeBar _bar;
    private readonly MatrixTransform _barMt;
    private readonly Matrix _m;

    /// <summary>
    /// The selection rect spans x 60–360; the dim layer, the selection frame and the bar matrix are
    /// all built from it, and the panel placed at x 374 sits just to its right.
    /// </summary>
    private readonly Rect _s = new(60, 40, 300, 232);
    private readonly Border _panel, _q, _caret;
    private readonly StackPanel _dots;
    private readonly TextBlock _answer;
    /// <summary>
    /// The streamed text lives in its own Run, kept apart from the caret inline, so each update
    /// replaces only the text and the caret stays after the last character.
    /// </summary>
    private readonly Run _run = new();
    /// <summary>
    /// Answer chunks are precomputed once; each frame shows a prefix of this list.
    /// </summary>
    private readonly List<string> _tokens = new();
    private readonly TranslateTransform _panelMove = new();
    private readonly ScaleTransform _orbScale = new(), _qScale = new();
    private readonly Ellipse _orbEl;
    private readonly Ripple _rip = new();
    private readonly ObPTrack _cur;
    private readonly Point _aiBtn;
    /// <summary>
    /// Holds the number of tokens currently in _run. Starting at -1 forces the first Frame call to
    /// write the run even when n is 0.
    /// </summary>
    private int _shown = -1;

    public AskScene() : base(true)
    {
        // The order of these Fx.Children.Add calls sets the stacking: dim, then selection frame,
        // then bar, then ripple on top.
        Fx.Children.Add(_dim.Root);
        Fx.Children.Add(_sel.Root);
        _bar = AddBar(out _barMt);
        Fx.Children.Add(_rip.Root);
        // The bar placement relative to _s is computed once and reassigned to _barMt on every
        // frame.
        _m = BarMatrix(_bar, _s, 1, 0.6);
        // The spark tool's point under _m serves as both the cursor target and the ripple centre.
        _aiBtn = BarPoint(_bar, _m, "I.Spark");

        // 浮窗内容
        _orbEl = new Ellipse { Width = 24, Height = 24, RenderTransformOrigin = new Point(.5, .5), RenderTransform = _orbScale };
        _orbEl.SetResourceReference(Shape.FillProperty, "AccentSoftBrush");
        var sp = Ob.IconFixed("I.Spark", 13, null);
        sp.SetResourceReference(Shape.FillProperty, "AccentBrush");
        sp.HorizontalAlignment = HorizontalAlignment.Center;
        var icon = new Grid { Width = 24, Height = 24, Children = { _orbEl, sp } };

        var head = new StackPanel { Orientation = Orientation.Horizontal, Children =
        {
            icon,
            new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Children =
            {
                new TextBlock { Text = "AI", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = GlassFg },
                new TextBlock { Text = "Flash", FontSize = 9.5, FontFamily = Mono, Foreground = GlassMut },
            } },
        } };
        var header = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            BorderBrush = GlassLine, BorderThickness = new Thickness(0, 0, 0, 1),
            Child = head,
        };

        _q = new Border
        {
            CornerRadius = new CornerRadius(10, 3, 10, 10),
            Padding = new Thickness(9, 6, 9, 6),
            HorizontalAlignment = HorizontalAlignment.Right,
            MaxWidth = 180,
            Child = new TextBlock { Text = Lang.T("这张图主要讲了什么？", "What's this screenshot about?"), FontSize = 11, Foreground = GlassFg, TextWrapping = TextWrapping.Wrap },
            RenderTransformOrigin = new Point(1, 0),
            RenderTransform = _qScale,
            Opacity = 0,
        };
        _q.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");

        _dots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0), Opacity = 0,
        };
        // 三个点各自一个 TranslateTransform，跳动时按相位错开。
        for (int i = 0; i < 3; i++)
            _dots.Children.Add(new Ellipse
            {
                Width = 5, Height = 5, Fill = GlassMut,
                Margin = new Thickness(0, 0, 4, 0),
                RenderTransform = new TranslateTransform(),
            });
        _caret = new Border { Width = 1.6, Height = 12 };
        _caret.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        // The negative top margin pulls the answer up toward the question bubble; the dots above
        // it collapse at 2.05 s.
        _answer = new TextBlock { FontSize = 11, Foreground = GlassFg, TextWrapping = TextWrapping.Wrap, LineHeight = 17, Margin = new Thickness(0, -6, 0, 0) };
        _answer.Inlines.Add(_run);
        // Hosting the caret as an inline keeps it directly after the last streamed character,
        // wrapping along with the text.
        _answer.Inlines.Add(new InlineUIContainer(_caret) { BaselineAlignment = BaselineAlignment.Center });

        var body = new StackPanel
        {
            Margin = new Thickness(12, 10, 12, 0),
            Children = { _q, _dots, _answer },
        };

        // 逐字流：中文按 2 字一段（像 token），英文按词。
        var ans = Lang.T("这是一个文档窗口。左边是目录，右边是正文和一张配图，右下角的蓝色按钮应该是提交或保存。",
                         "It's a document window: a table of contents on the left, body text and an image on the right, and a blue button at the bottom right, probably Submit or Save.");
        // For Chinese, the answer is cut into 2-character chunks, and the last chunk may be a
        // single character: a length of 5 gives chunks at i = 0, 2, 4 of sizes 2, 2, 1. For
        // English, words are split on spaces and each gets a space re-appended, so the full text
        // ends with a trailing space.
        if (Lang.Zh) { for (int i = 0; i < ans.Length; i += 2) _tokens.Add(ans.Substring(i, Math.Min(2, ans.Length - i))); }
        else foreach (var w in ans.Split(' ')) _tokens.Add(w + " ");

        var input = new Border
        {
            Margin = new Thickness(10), CornerRadius = new CornerRadius(8),
            Background = F("#14FFFFFF"), BorderBrush = GlassLine, BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 7, 10, 7),
            Child = new TextBlock { Text = Lang.T("问点别的，回车发送", "Ask anything, Enter to send"), FontSize = 10.5, Foreground = GlassMut },
        };

        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(input, Dock.Bottom);
        // With LastChildFill, the body must be added last so that it takes the space between the
        // top-docked header and the bottom-docked input.
        dock.Children.Add(header); dock.Children.Add(input); dock.Children.Add(body);

        _panel = new Border
        {
            Width = 230, Height = 262,
            Background = GlassBg, BorderBrush = GlassLine, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13),
            Opacity = 0, RenderTransform = _panelMove,
            ClipToBounds = true,
            Child = dock,
        };
        Place(_panel, 374, 30);
        Top.Children.Add(_panel);

        // The cursor starts 50 px left of and 24 px below the AI button and reaches it at 0.4 s.
        // It holds there until 0.9 s, covering the press at 0.45 s, then glides to (470, 312) by
        // 1.6 s.
        _cur = new ObPTrack(_aiBtn.X - 50, _aiBtn.Y + 24)
            .K(0.4, _aiBtn.X, _aiBtn.Y, ObEase.Out, 0.1)
            .K(0.9, _aiBtn.X, _aiBtn.Y, null, 0.1)
            .K(1.6, 470, 312, ObEase.InOut, 0.12);
    }

    protected override void Frame(double t)
    {
        _dim.Set(_s, 0.5);
        _sel.Set(_s, 1, 1, SizeText(_s), 1);
        _barMt.Matrix = _m;
        // The bar fades out from 0.8 s, after the click, while the panel slides in.
        _bar.Root.Opacity = 1 - ObEase.Seg(t, 0.8, 0.25);
        _bar.SetTool("I.Spark", _bar.ToolX("I.Spark"), ObEase.Seg(t, 0.45, 0.15));

        var p = _cur.At(t);
        Cursor.Set(p, ObEase.Press(t, 0.45, 0.12), 1);
        // The ripple starts at 0.47 s, 0.02 s after the press begins.
        _rip.Set(_aiBtn, ObEase.Seg(t, 0.47, 0.5));

        // Multiplying the panel's opacity by 1.5 lets it run ahead of the slide: at fo = 0.5 the
        // opacity factor is already 0.75, while X is still offset by 30 px of its 60 px.
        double fo = ObEase.Out(ObEase.Seg(t, 0.6, 0.6));
        _panel.Opacity = ObEase.C(fo * 1.5);
        _panelMove.X = (1 - fo) * 60;

        // AI 图标呼吸
        bool streaming = t > 1.9 && t < 5.2;
        // While streaming, the orb pulses with a larger amplitude (±16% instead of ±8%) and a
        // higher angular rate (7 instead of 3 rad/s).
        _orbScale.ScaleX = _orbScale.ScaleY = 1 + (streaming ? 0.16 : 0.08) * Math.Sin(t * (streaming ? 7 : 3));
        // The orb's opacity swings between 0.5 and 1.0 regardless of streaming.
        _orbEl.Opacity = 0.75 + 0.25 * Math.Sin(t * 3);

        // 气泡进场
        double q = ObEase.Spring(ObEase.Seg(t, 1.25, 0.4));
        _q.Opacity = ObEase.C(q * 1.6);
        // The bubble grows from 85% to full size about its top-right corner, which is set as
        // RenderTransformOrigin (1, 0).
        _qScale.ScaleX = _qScale.ScaleY = 0.85 + 0.15 * q;

        // 三个小点：按相位差 0.9 错开上下跳。
        var wave = ObEase.Seg(t, 1.5, 0.15) * (1 - ObEase.Seg(t, 1.95, 0.1));
        _dots.Opacity = wave;
        // Collapsing the dots from 2.05 s removes their 12 px margin and height from the layout,
        // so the answer moves up.
        _dots.Visibility = t < 2.05 ? Visibility.Visible : Visibility.Collapsed;
        // Math.Max clips the negative half of each sine, so each dot rests on the baseline for
        // half of each cycle and lifts by up to 2.5 px. The 0.9 rad phase step makes the three
        // dots hop in turn.
        for (int i = 0; i < _dots.Children.Count; i++)
            ((TranslateTransform)_dots.Children[i].RenderTransform).Y
                = -2.5 * Math.Max(0, Math.Sin(t * 9 - i * 0.9));

        // 逐字
        int n = t < 2 ? 0 : (int)Math.Floor(ObEase.Seg(t, 2, 3) * _tokens.Count);
        // The run is rebuilt only when the count changes, avoiding a new concatenated string on
        // every frame.
        if (n != _shown)
        {
            _shown = n;
            _run.Text = n == 0 ? "" : string.Concat((_tokens.GetRange(0, n)));
        }
        _answer.Visibility = t >= 2 ? Visibility.Visible : Visibility.Collapsed;
        // 游标：输出时常亮，结束后闪烁并淡出
        double cb = (t * 2.2) % 1.0 < 0.55 ? 1.0 : 0.1;
        // Before 5.0 s the caret stays solid. After that it blinks, and from 6.0 s it fades over
        // 0.3 s.
        _caret.Opacity = t < 5.0 ? 1.0 : cb * (1 - ObEase.Seg(t, 6, 0.3));
    }
}
