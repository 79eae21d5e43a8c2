/*
 * A 6.8-second scripted animation of reading text from a screen selection. The constructor builds
 * every visual once: the source text, the highlight marks, a scan beam clipped to the selection,
 * the toolbar, and a result panel whose first line holds the misread-to-corrected words.
 * BuildDiffLine fills _diffs and puts its line at the front of _lines, and Frame later reads both.
 * Frame(t) sets opacity, position, width and text from t alone, so any frame can be drawn on its
 * own. The only state carried between calls is _flagged, which keeps the word colour from being
 * reassigned on every frame.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OldSnap.Core;

namespace OldSnap.UI;

// 认字：选区 → 工具条里的 OCR 钮 → 识别光扫过选区 → 识别结果浮面板（逐行浮现）
// → 读错的词标红后逐个校对为正确的词，角标由「校对中」变为「已校对」

internal sealed class OcrScene : Scene
{
	/// <summary>
	/// Long enough to hold the last timed step, the highlight dimming that starts at 5.5 and runs
	/// for 0.6.
	/// </summary>
	public override double Length => 6.8;

	private readonly FakeBar _bar;
	private readonly MatrixTransform _barMt;
	private readonly Matrix _m;
	private readonly DimLayer _dim = new();
	private readonly SelFrame _sel = new();
	/// <summary>
	/// The selection, in Fx coordinates: Desk.Win offset by (98, 32), 266 by 80. It covers the
	/// three source lines placed at y 40 to about 100 inside the window.
	/// </summary>
	private readonly Rect _s;
	private readonly Point _ocrBtn;
	/// <summary>
	/// One soft accent block per source line, lit one after another to show each line being
	/// recognized.
	/// </summary>
	private readonly List<Border> _marks = new();
	private readonly Canvas _beamHost;
	private readonly Rectangle _beam;

	private readonly Border _panel, _badge;
	private readonly ScaleTransform _panelScale = new(), _badgeScale = new();
	private readonly TranslateTransform _panelMove = new();
	private readonly RotateTransform _spin = new(0, 12, 12);
	private readonly TextBlock _badgeText;
	private readonly List<FrameworkElement> _lines = new();                 // 打印行（逐行 300ms 浮现）
	private readonly List<Diff> _diffs = new();                             // 读错→校对的词
	private readonly Rectangle _shimmer;
	private readonly TranslateTransform _shimmerMove = new();
	private readonly Ripple _rip = new();
	private readonly ObPTrack _cur;

	public OcrScene() : base(false)
	{
		var body = Desk.Body;
		// 原图（截图的样子）
		var src = Lang.Zh ? new[] { "OldSnap 识别文字", "选中一块区域，按 O 就能拿到文字。", "表格、代码、聊天记录都可以。" }
			: new[] { "OldSnap reads text", "Select an area and press O.", "Works on tables, code and chats." };
		// Top edges of the heading and the two body lines. The highlight marks reuse them, shifted
		// up 1px.
		var srcY = new[] { 40.0, 66, 85 };
		for (int i = 0; i < 3; i++)
		{
			var l = new TextBlock { Text = src[i], FontSize = i == 0 ? 14 : 11.5,
				Foreground = ObPal.F(i == 0 ? "#22262B" : "#4A4F57") };
			if (i == 0) l.FontWeight = FontWeights.SemiBold;
			Place(l, 108, srcY[i]);
			body.Children.Add(l);
			// Measured with the same size and weight as the line above, so each mark can be 6px
			// wider than its text.
			var lw = Ob.TextWidth(src[i], i == 0 ? 14 : 11.5, null, i == 0);
			var bg = new Border { Width = lw + 6, Height = i == 0 ? 21 : 17, CornerRadius = new(3), Opacity = 0 };
			bg.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
			// The text is placed in body coordinates but the mark sits on Fx, so Desk.Win is
			// added. The x of 105 is 3px left of the text, which centres the extra 6px.
			Place(bg, Desk.Win.X + 105, Desk.Win.Y + srcY[i] - 1);
			_marks.Add(bg);
		}
		body.Children.Add(Bar(108, 116, 230)); body.Children.Add(Bar(108, 130, 200));
		body.Children.Add(Bar(108, 144, 240)); body.Children.Add(Bar(108, 158, 150));

		_s = new Rect(Desk.Win.X + 98, Desk.Win.Y + 32, 266, 80);
		Fx.Children.Add(_dim.Root);
		foreach (var m in _marks) Fx.Children.Add(m);

		// 识别光：沿选区自上而下扫过一道强调色渐变
		_beamHost = new Canvas { Width = _s.Width, Height = _s.Height, ClipToBounds = true };
		Place(_beamHost, _s.X, _s.Y);
		var ac = Ob.Accent;
		var g = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
		g.GradientStops.Add(new(ac.WithAlpha(0), 0));
		g.GradientStops.Add(new(ac.WithAlpha(0.38), 0.85));
		g.GradientStops.Add(new(ac.WithAlpha(0.9), 1));
		g.Freeze();
		// The height of 34 matches the -34 start in Frame, so the beam begins fully above the
		// clipped canvas.
		_beam = new Rectangle { Width = _s.Width, Height = 34, Fill = g, Opacity = 0 };
		_beamHost.Children.Add(_beam);
		Fx.Children.Add(_beamHost);
		Fx.Children.Add(_sel.Root);

		// 工具条 + OCR 钮
		_bar = AddBar(out _barMt);
		Fx.Children.Add(_rip.Root);
		// _m is fixed here and reapplied every frame, so the toolbar never moves during the scene.
		_m = Scene.BarMatrix(_bar, _s, 1, 0.60);
		_ocrBtn = Scene.BarPoint(_bar, _m, "I.Ocr");

		// 面板：识别结果浮面板（选区下方 12px），带校对角标与扫光
		var head = new Grid { Margin = new(0, 0, 0, 8) };
		head.Children.Add(new TextBlock { Text = Lang.T("识别结果", "Recognized text"), FontSize = 10.5,
			Foreground = ObPal.GlassMut, VerticalAlignment = VerticalAlignment.Center });
		var spark = Ob.IconFixed("I.Spark", 11, null);
		spark.SetResourceReference(Shape.FillProperty, "AccentBrush");
		spark.RenderTransform = _spin;
		_badgeText = new TextBlock { FontSize = 10, Margin = new(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
		_badgeText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
		var bsp = new StackPanel { Orientation = Orientation.Horizontal };
		bsp.Children.Add(spark); bsp.Children.Add(_badgeText);
		_badge = new Border { CornerRadius = new(8), Padding = new(6, 2, 8, 2), Child = bsp,
			HorizontalAlignment = HorizontalAlignment.Right, Opacity = 0,
			RenderTransformOrigin = new(1, 0.5), RenderTransform = _badgeScale };
		_badge.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
		head.Children.Add(_badge);

		var ap = new StackPanel { Margin = new(9, 7, 9, 7) };
		ap.Children.Add(BuildDiffLine(Lang.Zh ? new[]
		{
			("0", "O", 3.2),
			("ldSnap 识", null, 0),
			("另", "别", 3.45),
			("lj", "", 3.7),
			("文字", null, 0),
		} : new[]
		{
			("0", "O", 3.2),
			("ldSnap r", null, 0),
			("c", "e", 3.45),
			("ads t", null, 0),
			("c", "e", 3.70),
			("xt", null, 0),
		}));
		// 两行静止文字（逐行浮现）
		for (int i = 1; i < 3; i++)
		{
			var l = new TextBlock { Text = src[i], FontSize = 12, Foreground = ObPal.GlassFg, Height = 18 };
			ap.Children.Add(l); _lines.Add(l);
		}
		// 纸面扫光：一道半透明白色亮带自左向右掠过
		var glare = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 0) };
		glare.GradientStops.Add(new(Color.FromArgb(0, 255, 255, 255), 0));
		glare.GradientStops.Add(new(Color.FromArgb(48, 255, 255, 255), 0.5));
		glare.GradientStops.Add(new(Color.FromArgb(0, 255, 255, 255), 1));
		glare.Freeze();
		// The width of 90 matches the -90 start in Frame, and the sweep ends at 290, the panel
		// width. The glare therefore enters and leaves fully out of view.
		_shimmer = new Rectangle { Width = 90, Fill = glare, HorizontalAlignment = HorizontalAlignment.Left,
			RenderTransform = _shimmerMove, Opacity = 0 };
		var glareBox = new Grid { ClipToBounds = true };   // 行容器裁剪扫光
		glareBox.Children.Add(ap); glareBox.Children.Add(_shimmer);
		var card = new Border { BorderBrush = ObPal.GlassLine, BorderThickness = new(1), CornerRadius = new(7),
			Child = glareBox };
		var content = new StackPanel();
		content.Children.Add(head); content.Children.Add(card);

		var tg = new TransformGroup();
		tg.Children.Add(_panelScale); tg.Children.Add(_panelMove);
		_panel = new Border
		{
			Width = 290, Background = ObPal.GlassBg, BorderBrush = ObPal.GlassLine,
			BorderThickness = new(1), CornerRadius = new(11),
			Padding = new(10, 9, 10, 10), Child = content, Opacity = 0,
			RenderTransformOrigin = new(0.5, 0), RenderTransform = tg,
		};
		// Sits 12px under the selection; the top-centre transform origin makes it grow downward
		// from that edge.
		Place(_panel, _s.X, _s.Bottom + 12);
		Top.Children.Add(_panel);

		// The cursor starts 40,26 off the OCR button and reaches it by 0.45. It rests there
		// through the press at 0.5, then moves out below and right of the selection by 1.70, as
		// the panel appears.
		_cur = new ObPTrack(_ocrBtn.X + 40, _ocrBtn.Y + 26)
			.K(0.45, _ocrBtn.X, _ocrBtn.Y, ObEase.Out, 0.10)
			.K(1.0, _ocrBtn.X, _ocrBtn.Y, null, 0.10)
			.K(1.70, _s.Right + 70, _s.Bottom + 70, ObEase.InOut, 0.10);
	}

	private static Rectangle Bar(double x, double y, double w)
	{
		var r = new Rectangle { Width = w, Height = 6, RadiusX = 3, RadiusY = 3, Fill = ObPal.F("#D3D7DD") };
		Place(r, x, y);
		return r;
	}

	/// <summary>
	/// Animation state for one corrected word: the clipping box, both texts with their vertical
	/// offsets, the highlight behind them, both text widths, and the time At at which the swap
	/// starts.
	/// </summary>
	private sealed class Diff { public Grid Box = null!; public TextBlock Wrong = null!, Right = null!; public TranslateTransform WT = null!, RT = null!; public Border Hi = null!; public double Ww, Rw, At; }
	private static readonly Brush Flagged = ObPal.F("#FF8A80");
	/// <summary>
	/// Whether the misread words are currently drawn in Flagged; the foreground is changed only
	/// when this flips.
	/// </summary>
	private bool _flagged;
	// 「读错→校对」：错词上移淡出、正字自下方进入，格宽由错词宽度过渡到正字宽度
	private FrameworkElement BuildDiffLine((string Wrong, string? Right, double At)[] segs)
	{
		var sp = new StackPanel { Orientation = Orientation.Horizontal, Height = 18 };
		foreach (var sg in segs)
		{
			if (sg.Right == null)
			{
				sp.Children.Add(new TextBlock { Text = sg.Wrong, FontSize = 12, Foreground = ObPal.GlassFg });
				continue;
			}
			// Segments with a null Right are plain text. Any other segment becomes a Diff,
			// including an empty Right, which removes the misread text.
			var d = new Diff
			{
				At = sg.At, WT = new TranslateTransform(), RT = new TranslateTransform(),
				Ww = Ob.TextWidth(sg.Wrong, 12), Rw = sg.Right.Length == 0 ? 0 : Ob.TextWidth(sg.Right, 12),
				Hi = new Border { CornerRadius = new(3), Opacity = 0, Margin = new(0, 1, 0, 1) },
			};
			d.Hi.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
			d.Wrong = new TextBlock { Text = sg.Wrong, FontSize = 12, Foreground = ObPal.GlassFg, RenderTransform = d.WT };
			d.Right = new TextBlock { Text = sg.Right, FontSize = 12, Opacity = 0, RenderTransform = d.RT };
			d.Right.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
			// Starts at the misread width and is clipped, so text sliding by 6px is cut off at the
			// box edges.
			d.Box = new Grid { Width = d.Ww, ClipToBounds = true };
			d.Box.Children.Add(d.Hi); d.Box.Children.Add(d.Wrong); d.Box.Children.Add(d.Right);
			sp.Children.Add(d.Box); _diffs.Add(d);
		}
		// Index 0 makes the diff line fade in first at 1.85, before the two plain lines at 1.97
		// and 2.09.
		_lines.Insert(0, sp);
		return sp;
	}

	protected override void Frame(double t)
	{
		// Panel entrance progress, beginning at 1.70 just as the toolbar has finished fading (1.60
		// + 0.2).
		var io = ObEase.Spring(ObEase.Seg(t, 1.70, 0.5));

		_dim.Set(_s, 0.5);
		_sel.Set(_s, 1, 1, Scene.SizeText(_s), 1);
		_barMt.Matrix = _m;
		// 工具条淡出
		_bar.Root.Opacity = 1 - ObEase.Seg(t, 1.60, 0.2);
		var bh = ObEase.Seg(t, 0.5, 0.15);
		_bar.SetTool("I.Ocr", _bar.ToolX("I.Ocr"), bh);
		// The press at 0.5 falls inside the cursor's rest on the button, and the ripple follows at
		// 0.52.
		var cp = _cur.At(t); Cursor.Set(cp, ObEase.Press(t, 0.5, 0.12));
		_rip.Set(_ocrBtn, ObEase.Seg(t, 0.52, 0.5));   // 按下 OCR 钮的涟漪
		var beamAt = ObEase.InOut(ObEase.Seg(t, 0.70, 0.95));
		_beam.Opacity = ObEase.Bump(ObEase.Seg(t, 0.70, 0.95)) * 1.2;
		// Moves the beam from -34 (fully above) to height + 4 = 84, fully below the 80px canvas.
		// The same eased window drives its opacity bump.
		Canvas.SetTop(_beam, ObEase.Lerp(-34, _s.Height + 4, beamAt));
		// Mark i starts fading in at 0.95 + 0.22·i, about when the beam passes its line. From 2.4
		// all marks fall to 40% of their 0.9 peak.
		for (int i = 0; i < _marks.Count; i++)
			_marks[i].Opacity = 0.9 * ObEase.Seg(t, 0.95 + i * 0.22, 0.2) * (1 - 0.6 * ObEase.Seg(t, 2.4, 0.5));

		_panel.Opacity = ObEase.C(io * 1.6);
		_panelScale.ScaleX = _panelScale.ScaleY = 0.94 + 0.06 * io;
		_panelMove.Y = (1 - io) * -8;
		// Each entry in _lines gets its own start, 0.12 after the one before.
		for (int i = 0; i < _lines.Count; i++)
			_lines[i].Opacity = ObEase.Out3(ObEase.Seg(t, 1.85 + i * 0.12, 0.3));

		// Words turn red at 2.5, before the first correction at 3.2, so each misread word is
		// marked before it is replaced.
		var flag = t >= 2.5;
		if (flag != _flagged) { _flagged = flag; foreach (var d in _diffs) d.Wrong.Foreground = flag ? Flagged : ObPal.GlassFg; }
		var sh = ObEase.Seg(t, 2.45, 1.4);
		_shimmer.Opacity = ObEase.Bump(sh);
		_shimmerMove.X = ObEase.Lerp(-90, 290, ObEase.InOut(sh));
		// From 5.5 the correction highlights dim to 45%; the corrected text itself keeps full
		// opacity.
		var ydim = 1 - 0.55 * ObEase.Seg(t, 5.5, 0.6);
		foreach (var d in _diffs)
		{
			// Over 0.38 from d.At, the box width eases from Ww to Rw. The wrong word rises 6px and
			// fades, and the right word rises from 6px below and fades in. Example: at k = 0.5
			// both words are at half opacity, 3px off, and the box is halfway between the two
			// widths.
			var k = ObEase.Out(ObEase.Seg(t, d.At, 0.38));
			d.Box.Width = ObEase.Lerp(d.Ww, d.Rw, k);
			d.Wrong.Opacity = 1 - k; d.WT.Y = -6 * k;
			d.Right.Opacity = k; d.RT.Y = 6 * (1 - k);
			d.Hi.Opacity = k * ydim;
		}
		var inspected = t >= 4.0;
		// The finished text counts 3 fixes, which is the number of diff segments in each language.
		var txt = inspected ? Lang.T("AI 已校对 · 改了 3 处", "AI checked · 3 fixes") : Lang.T("AI 校对中…", "AI checking…");
		if (_badgeText.Text != txt) _badgeText.Text = txt;
		_badge.Opacity = ObEase.Seg(t, 2.3, 0.2);
		// At 4.0 the badge springs from 0.8 to full scale as its text switches. Until then the
		// spark turns at 260 degrees per second, and from 4.0 it is held at 0.
		var bp = inspected ? ObEase.Spring(ObEase.Seg(t, 4.0, 0.45)) : 1;
		_badgeScale.ScaleX = _badgeScale.ScaleY = inspected ? 0.8 + 0.2 * bp : 1;
		_spin.Angle = inspected ? 0 : t * 260;
	}
}
