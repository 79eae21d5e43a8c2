/*
 * Draws an animated side panel for the setup window: a tiled dot field, two radial glows, drifting
 * pixels, the app logo with a floor shadow, and a looping selection rectangle with handles and a
 * size tag, all stacked on one canvas. The constructor builds every visual once. After that,
 * OnFrame rewrites transform, opacity and geometry values from a single Stopwatch time, attached
 * to CompositionTarget.Rendering through SyncFrame. Start, Stop, Burst and Dissolve are the public
 * entry points: Start runs one-time entrance animations and hooks the frame loop, Burst adds
 * short-lived pixels, and Dissolve switches OnFrame and several animations into a fade-out.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OldSnap.Core;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using MediaColor = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace OldSnap.Setup;

// The setup's left side, a small drawing of the thing the app does. At the centre is the app's own logo, alive: a slow
// breath of glow behind it, a drifting second light, and a bob against a soft floor shadow. Around it a quiet field of
// pale pixels drifts upward, each blinking on its own. On a loop a selection draws itself from its top-left corner, with
// marching ants, eight handles and a size tag, holds, and fades out before the next one. The dressing is the same the
// capture overlay uses, scaled down.
internal sealed class HeroPanel : Grid
{
    private readonly Random _rng = new();
    /// <summary>
    /// Holds both the ambient pixels and the burst pixels; OnFrame removes burst pixels from this
    /// list when their life ends.
    /// </summary>
    private readonly List<Dot> _dots = new();
    /// <summary>
    /// All frame motion is computed from this clock's elapsed time, so stopping it in SyncFrame
    /// freezes the scene exactly where it was.
    /// </summary>
    private readonly Stopwatch _clock = new();
    private readonly double _w, _h, _logo;
    /// <summary>
    /// The centre of the composition, horizontally centred and 42% of the way down; the glows,
    /// logo, floor shadow, bursts and selection are all placed relative to it.
    /// </summary>
    private readonly Point _c;
    private readonly Canvas _canvas, _dotLayer, _selLayer;
    private readonly Ellipse _orb, _orb2, _floor;
    private readonly RadialGradientBrush _orbBrush, _orb2Brush, _floorBrush;
    /// <summary>
    /// Breath and shrink are kept separate so OnFrame can keep writing the breath while Dissolve
    /// animates the shrink without either overwriting the other.
    /// </summary>
    private readonly ScaleTransform _orbBreath = new(1, 1), _orbShrink = new(1, 1);
    private readonly TranslateTransform _orb2Move = new();
    private readonly ScaleTransform _floorScale = new(1, 1);
    private readonly ScaleTransform _logoScale = new(0.86, 0.86);
    private readonly TranslateTransform _logoFloat = new(), _logoDrift = new();
    private readonly Image _logoImg;
    /// <summary>
    /// Starts at a 1×1 rectangle; OnFrame replaces its Rect on every visible frame.
    /// </summary>
    private readonly RectangleGeometry _selGeo = new(new Rect(0, 0, 1, 1));
    private readonly Rectangle[] _handles = new Rectangle[8];
    private readonly ScaleTransform[] _hScale = new ScaleTransform[8];
    private readonly TranslateTransform[] _hMove = new TranslateTransform[8];
    private readonly Path _sel;
    private readonly Border _tag;
    private readonly TextBlock _tagText;
    private readonly TranslateTransform _tagMove = new();
    private readonly StackPanel _caption;

    /// <summary>
    /// Selection timings in seconds: the first cycle starts 0.7 s in, a cycle lasts 7.2 s, the
    /// rectangle grows over 0.9 s, holds until 5.4 s and fades over 0.5 s, leaving it hidden from
    /// 5.9 s to 7.2 s.
    /// </summary>
    private const double SelStart = 0.7;
    private const double SelPeriod = 7.2;
    private const double SelDraw = 0.9;
    private const double SelHoldEnd = 5.4;
    private const double SelFade = 0.5;

    /// <summary>
    /// Time of the previous frame, used to derive the per-frame step dt.
    /// </summary>
    private double _lastT;
    /// <summary>
    /// Starts at -1 so the first cycle index of 0 differs and picks a selection target.
    /// </summary>
    private int _cycle = -1;
    private Rect _selTarget;
    private string _lastTag = "";
    /// <summary>
    /// _hooked records whether Start or Stop was called last, _started keeps the entrance
    /// animations to a single run, and _dissolving gates the fade-out branches in OnFrame.
    /// </summary>
    private bool _hooked, _started, _dissolving;
    private double _dissolveT;
    /// <summary>
    /// _watching keeps the owner-visibility callback registered only once even if Loaded fires
    /// again; _frameOn records whether OnFrame is currently attached.
    /// </summary>
    private bool _watching, _frameOn;
    private Window? _owner;

    public HeroPanel(double width, double height, double logoSize, int particles = 34)
    {
        _w = width; _h = height; _logo = logoSize;
        // For example a 300×480 panel puts the centre at (150, 201.6).
        _c = new Point(width / 2, height * 0.42);
        SetResourceReference(BackgroundProperty, "W.Side");
        ClipToBounds = true;

        // A tiled dot field, faded out towards the edges, under the glow, the pixels, the logo and the selection.
        _canvas = new Canvas { Width = width, Height = height, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        var dots = SetupUi.Res("W.Track") as Brush ?? Brushes.Gray;
        var ground = new DrawingBrush(new GeometryDrawing(dots, null, new EllipseGeometry(new Point(1, 1), 0.9, 0.9)))
        { TileMode = TileMode.Tile, Stretch = Stretch.None, Viewport = new Rect(0, 0, 14, 14), ViewportUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, 14, 14), ViewboxUnits = BrushMappingMode.Absolute };
        // The mask is 200/255 opaque at the same centre as the logo and fully clear at its rim, so
        // the tiled dots fade towards the edges, more quickly vertically because RadiusY is
        // smaller.
        var fade = new RadialGradientBrush { Center = new Point(0.5, 0.42), GradientOrigin = new Point(0.5, 0.42), RadiusX = 0.75, RadiusY = 0.6 };
        fade.GradientStops.Add(new GradientStop(MediaColor.FromArgb(200, 0, 0, 0), 0));
        fade.GradientStops.Add(new GradientStop(MediaColor.FromArgb(0, 0, 0, 0), 1));
        // BitmapCache renders the static tiled field once instead of re-rasterising it every frame
        // while the layers above it move.
        var field = new Rectangle { Width = width, Height = height, Fill = ground, OpacityMask = fade, Opacity = 0.7, CacheMode = new BitmapCache() };
        _canvas.Children.Add(field);

        _orb2Brush = new RadialGradientBrush();
        _orb2 = Orb(_logo * 1.9, _orb2Brush);
        _orb2.RenderTransform = _orb2Move;
        _canvas.Children.Add(_orb2);

        _orbBrush = new RadialGradientBrush();
        _orb = Orb(_logo * 2.9, _orbBrush);
        var breath = new TransformGroup(); breath.Children.Add(_orbBreath); breath.Children.Add(_orbShrink);
        _orb.RenderTransform = breath;
        _orb.RenderTransformOrigin = new Point(0.5, 0.5);
        _canvas.Children.Add(_orb);

        _dotLayer = new Canvas { Width = width, Height = height };
        _canvas.Children.Add(_dotLayer);
        // Ambient pixels are scattered over the whole panel at the start, so the field is already
        // full rather than rising in from the bottom.
        for (int i = 0; i < particles; i++) { var d = NewDot(false); d.X = _rng.NextDouble() * _w; d.Y = _rng.NextDouble() * _h; _dots.Add(d); _dotLayer.Children.Add(d.E); }

        _floorBrush = new RadialGradientBrush();
        // Added after the pixel layer, so the shadow is drawn over the pixels and under the logo.
        _floor = new Ellipse { Width = _logo * 0.9, Height = _logo * 0.18, Fill = _floorBrush, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _floorScale };
        Canvas.SetLeft(_floor, _c.X - _floor.Width / 2);
        // The shadow sits 10 pixels below the logo's bottom edge.
        Canvas.SetTop(_floor, _c.Y + _logo / 2 + 10);
        _canvas.Children.Add(_floor);

        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = new Uri("pack://application:,,,/Assets/oldsnap-256.png");
        bmp.DecodePixelWidth = 256;
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.EndInit();
        // The logo starts invisible at 86% scale; Start fades it in and springs it to full size.
        _logoImg = new Image { Source = bmp, Width = _logo, Height = _logo, Opacity = 0, RenderTransformOrigin = new Point(0.5, 0.5) };
        RenderOptions.SetBitmapScalingMode(_logoImg, BitmapScalingMode.Fant);
        var lt = new TransformGroup();
        lt.Children.Add(_logoScale); lt.Children.Add(_logoFloat); lt.Children.Add(_logoDrift);
        _logoImg.RenderTransform = lt;
        Canvas.SetLeft(_logoImg, _c.X - _logo / 2);
        Canvas.SetTop(_logoImg, _c.Y - _logo / 2);
        _canvas.Children.Add(_logoImg);

        _selLayer = new Canvas { Width = width, Height = height, Opacity = 0 };
        _sel = new Path { Data = _selGeo, StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 4, 3 }, SnapsToDevicePixels = true };
        _sel.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
        _selLayer.Children.Add(_sel);
        for (int i = 0; i < 8; i++)
        {
            // Handles start at scale 0, hidden until OnFrame scales them up partway through each
            // draw.
            _hScale[i] = new ScaleTransform(0, 0); _hMove[i] = new TranslateTransform();
            var t = new TransformGroup(); t.Children.Add(_hScale[i]); t.Children.Add(_hMove[i]);
            var h = new Rectangle { Width = 7, Height = 7, RadiusX = 1.5, RadiusY = 1.5, StrokeThickness = 1.3, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = t };
            h.SetResourceReference(Shape.FillProperty, "W.Bg");
            h.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            _handles[i] = h; _selLayer.Children.Add(h);
        }
        _tagText = new TextBlock { FontFamily = SetupUi.Mono, FontSize = 10, FontWeight = FontWeights.SemiBold };
        System.Windows.Documents.Typography.SetNumeralAlignment(_tagText, System.Windows.FontNumeralAlignment.Tabular);
        _tagText.SetResourceReference(TextBlock.ForegroundProperty, "OnAccentBrush");
        _tag = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1, 5, 1), Child = _tagText, RenderTransform = _tagMove, Opacity = 0 };
        _tag.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        _selLayer.Children.Add(_tag);
        _canvas.Children.Add(_selLayer);
        Children.Add(_canvas);

        // Caption: the wordmark and the version, at the bottom centre. A one pixel line down the right edge is the seam
        // against the detail column.
        _caption = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, height > 440 ? 40 : 30) };
        var name = SetupUi.Txt("OldSnap", 17, "W.Fg", FontWeights.SemiBold); name.HorizontalAlignment = HorizontalAlignment.Center;
        var ver = SetupUi.Txt("v" + Cloud.Version, 11, "W.Mut", FontWeights.Normal); ver.FontFamily = SetupUi.Mono; ver.HorizontalAlignment = HorizontalAlignment.Center; ver.Margin = new Thickness(0, 3, 0, 0);
        _caption.Children.Add(name); _caption.Children.Add(ver);
        Children.Add(_caption);
        var seam = new Border { Width = 1, HorizontalAlignment = HorizontalAlignment.Right };
        seam.SetResourceReference(Border.BackgroundProperty, "W.Line");
        Children.Add(seam);

        UpdateColors();
        // The frame loop runs only while the owner window is showing.
        Loaded += (_, _) => { if (!_watching && Window.GetWindow(this) is { } owner) { _watching = true; _owner = owner; Anim.WhenActive(owner, _ => SyncFrame()); } Start(); };
        Unloaded += (_, _) => Stop();
    }

    /// <summary>
    /// The frame handler is attached while Start is in effect and the owner is showing, or when no
    /// owner was found. Comparing against _frameOn keeps Rendering from being subscribed twice or
    /// removed when it was never added, and the clock is paused alongside it.
    /// </summary>
    private void SyncFrame() { var on = _hooked && (_owner == null || Anim.IsShowing(_owner)); if (on == _frameOn) return; _frameOn = on; if (on) { _clock.Start(); CompositionTarget.Rendering += OnFrame; } else { _clock.Stop(); CompositionTarget.Rendering -= OnFrame; } }

    private Ellipse Orb(double size, Brush fill)
    {
        // Every glow begins fully transparent; Start fades the two orbs in.
        var e = new Ellipse { Width = size, Height = size, Fill = fill, Opacity = 0, CacheMode = new BitmapCache() };
        Canvas.SetLeft(e, _c.X - size / 2);
        Canvas.SetTop(e, _c.Y - size / 2);
        return e;
    }

    private void UpdateColors()
    {
        // Recomputes all three gradient brushes from the accent and theme; called once from the
        // constructor and again after each theme change.
        var a = SetupUi.Accent;
        // The glow is weaker against a light window; the floor shadow follows the theme's shadow strength.
        var power = UiTheme.IsDark ? 1.0 : 0.8;
        SetStops(_orbBrush, a, new[] { 0.50 * power, 0.20 * power, 0.0 }, new[] { 0.0, 0.42, 1.0 });
        var glow = SetupUi.Mix(a, Colors.White, UiTheme.IsDark ? 0.25 : 0.0);
        SetStops(_orb2Brush, glow, new[] { 0.32 * power, 0.0 }, new[] { 0.0, 1.0 });
        // The shadow alpha is capped at 0.5; for example a theme shadow opacity of 0.3 gives 0.3 ×
        // 0.9 + 0.1 = 0.37.
        var shadow = Math.Min(0.5, UiTheme.ShadowOpacity * 0.9 + 0.1);
        SetStops(_floorBrush, Colors.Black, new[] { shadow, 0.0 }, new[] { 0.0, 1.0 });
    }

    /// <summary>
    /// Rebuilds a brush's stops from matching alpha and offset arrays, clamping each alpha into 0
    /// to 1; offset must have at least as many entries as alpha.
    /// </summary>
    private static void SetStops(RadialGradientBrush b, MediaColor c, double[] alpha, double[] offset)
    {
        b.GradientStops.Clear();
        for (int i = 0; i < alpha.Length; i++) b.GradientStops.Add(new GradientStop(Anim.WithAlpha(c, Math.Max(0, Math.Min(1, alpha[i]))), offset[i]));
    }
    /// <summary>
    /// Queues the colour update on the panel's dispatcher instead of running it inside the Changed
    /// event.
    /// </summary>
    private void OnThemeChanged() => Dispatcher.BeginInvoke(UpdateColors);

    // Pale and accent-tinted pixels; burst ones are short lived and drawn over the rest.
    private Dot NewDot(bool burst)
    {
        // Ambient pixels are 1.3 to 3.4 pixels wide, burst pixels 2 to 4.6.
        double diam = burst ? 2 + _rng.NextDouble() * 2.6 : 1.3 + _rng.NextDouble() * 2.1;
        bool tinted = burst || _rng.NextDouble() < 0.55;
        var tr = new TranslateTransform();
        var e = new Ellipse { Width = diam, Height = diam, RenderTransform = tr, Opacity = 0 };
        e.SetResourceReference(Shape.FillProperty, tinted ? "AccentBrush" : "W.Fg");
        // Ambient pixels drift sideways at up to 3 pixels a second and rise at 5 to 17; Burst
        // overwrites these velocities. Tw is the twinkle rate in radians per second and Phase
        // offsets both the twinkle and the sideways sway.
        return new Dot { E = e, T = tr, Burst = burst,
            Vx = -3 + _rng.NextDouble() * 6, Vy = -(5 + _rng.NextDouble() * 12),
            Base = tinted ? 0.22 + _rng.NextDouble() * 0.45 : 0.10 + _rng.NextDouble() * 0.22,
            Phase = _rng.NextDouble() * Math.PI * 2, Tw = 0.6 + _rng.NextDouble() * 1.4 };
    }

    /// <summary>
    /// Safe to call repeatedly: the entrance animations run once per panel, and the frame hook and
    /// theme subscription are added only when Stop was the last call.
    /// </summary>
    public void Start()
    {
        if (!_started)
        {
            _started = true;
            _clock.Start();
            Anim.To(_logoImg, UIElement.OpacityProperty, 1, 520, Anim.Out, from: 0, delayMs: 120);
            Anim.To(_logoScale, ScaleTransform.ScaleXProperty, 1, 820, Anim.Spring, from: 0.86, delayMs: 120);
            Anim.To(_logoScale, ScaleTransform.ScaleYProperty, 1, 820, Anim.Spring, from: 0.86, delayMs: 120);
            Anim.To(_orb, UIElement.OpacityProperty, 1, 1100, Anim.Out, from: 0, delayMs: 40);
            Anim.To(_orb2, UIElement.OpacityProperty, 1, 1400, Anim.Out, from: 0, delayMs: 200);
            SetupUi.Stagger(_caption, 360, 70, 8);
        }
        if (_hooked) return;
        _hooked = true; SyncFrame();
        UiTheme.Changed += OnThemeChanged;
    }
    /// <summary>
    /// Detaches the frame loop and theme handler; the clock pauses with the loop, so a later Start
    /// continues the same timeline.
    /// </summary>
    public void Stop()
    {
        if (!_hooked) return;
        _hooked = false; SyncFrame();
        UiTheme.Changed -= OnThemeChanged;
    }

    // A small burst of pixels out of the logo, and the logo puffs.
    public void Burst(int count = 26)
    {
        // Burst pixels start on a ring of radius 0.3 × logo size around the centre and fly
        // straight outward at 70 to 180 pixels a second.
        for (int i = 0; i < count; i++)
        {
            var d = NewDot(true);
            double ang = _rng.NextDouble() * Math.PI * 2, sp = 70 + _rng.NextDouble() * 110;
            d.X = _c.X + Math.Cos(ang) * _logo * 0.3; d.Y = _c.Y + Math.Sin(ang) * _logo * 0.3;
            d.Vx = Math.Cos(ang) * sp; d.Vy = Math.Sin(ang) * sp;
            // A life of 0.75 to 1.25 seconds; OnFrame removes the pixel when its age reaches it.
            d.Life = 0.75 + _rng.NextDouble() * 0.5; d.Base = 0.9;
            _dots.Add(d); _dotLayer.Children.Add(d.E);
        }
        // The logo jumps to 108% and springs back to full size.
        Anim.To(_logoScale, ScaleTransform.ScaleXProperty, 1, 620, Anim.Spring, from: 1.08);
        Anim.To(_logoScale, ScaleTransform.ScaleYProperty, 1, 620, Anim.Spring, from: 1.08);
    }

    // The window is leaving. The pixels rise and fade, the logo blurs, fades and drifts up, the glow shrinks and dims,
    // and the floor shadow fades with it.
    public void Dissolve()
    {
        // Only the first call takes effect, so the fade-out reference time and the random delays
        // are fixed once.
        if (_dissolving) return;
        _dissolving = true;
        _dissolveT = _clock.Elapsed.TotalSeconds;
        // Each ambient pixel gets its own delay of up to 1.1 s, so they leave in a staggered order
        // instead of together.
        foreach (var d in _dots) d.FadeDelay = _rng.NextDouble() * 1.1;
        var blur = new System.Windows.Media.Effects.BlurEffect { Radius = 0, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
        _logoImg.Effect = blur;
        Anim.To(blur, System.Windows.Media.Effects.BlurEffect.RadiusProperty, 14, 1500, Anim.Out);
        Anim.To(_logoImg, UIElement.OpacityProperty, 0, 1400, Anim.Out, delayMs: 80);
        Anim.To(_logoDrift, TranslateTransform.YProperty, -30, 1700, Anim.Out);
        Anim.To(_floor, UIElement.OpacityProperty, 0, 700, Anim.Out);
        Anim.To(_orbShrink, ScaleTransform.ScaleXProperty, 0.62, 1900, Anim.Out);
        Anim.To(_orbShrink, ScaleTransform.ScaleYProperty, 0.62, 1900, Anim.Out);
        Anim.To(_orb, UIElement.OpacityProperty, 0.35, 1900, Anim.Out);
        Anim.To(_orb2, UIElement.OpacityProperty, 0, 1400, Anim.Out);
    }

    // ---------------------------------------------------------------- the apparition

    // The selection the demo will draw next: a rectangle a little larger than the logo around the centre, jittered in size
    // and position, snapped to whole pixels plus a half so the one pixel stroke stays crisp.
    private void NewSelectionTarget()
    {
        // For a 100-pixel logo the half-extent is 65, so the width is 130 plus -8 to 10 and the
        // height 130 plus -10 to 8, then the whole rectangle is shifted by up to 3 pixels each
        // way.
        double hx = _logo / 2 + 15;
        double w = hx * 2 + (_rng.NextDouble() * 18 - 8);
        double hgt = hx * 2 + (_rng.NextDouble() * 18 - 10);
        double jx = _rng.NextDouble() * 6 - 3, jy = _rng.NextDouble() * 6 - 3;
        // For example a centre X of 150 and width 130 with no jitter gives a left edge of 85.5.
        _selTarget = new Rect(Math.Round(_c.X - w / 2 + jx) + 0.5, Math.Round(_c.Y - hgt / 2 + jy) + 0.5, Math.Round(w), Math.Round(hgt));
    }

    private void OnFrame(object? s, EventArgs e)
    {
        double t = _clock.Elapsed.TotalSeconds;
        // The step is capped at 50 ms, so a long gap between frames moves pixels by at most 50 ms
        // of motion, and it never goes negative.
        double dt = Math.Min(0.05, Math.Max(0, t - _lastT)); _lastT = t;
        // Ramps from 0 to 1 over the first 1.2 seconds of clock time; the pixels and the floor
        // shadow fade in with it.
        double alive = SetupUi.Clamp01(t / 1.2);
        // Seconds since Dissolve was called, or -1 when it hasn't been.
        double dis = _dissolving ? t - _dissolveT : -1;

        // ---- the logo alive: a breath, a slow drift of light across it, a bob against the floor
        double breath = 1 + 0.05 * Math.Sin(t * 0.9);
        _orbBreath.ScaleX = breath; _orbBreath.ScaleY = breath;
        _orb2Move.X = Math.Cos(t * 0.33) * _logo * 0.3; _orb2Move.Y = Math.Sin(t * 0.47) * _logo * 0.2;
        double bob = Math.Sin(t * 1.25) * 4.5;
        _logoFloat.Y = bob;
        // bob runs from -4.5 to 4.5. At 4.5, the logo's lowest point, near is 0 and the shadow is
        // full size at opacity alive; at -4.5 near is 1, giving scale 0.84 and opacity 0.6 ×
        // alive.
        double near = (4.5 - bob) / 9.0;
        _floorScale.ScaleX = 1 - 0.16 * near; _floorScale.ScaleY = 1 - 0.16 * near;
        // During a dissolve this is skipped, so the opacity animation started by Dissolve isn't
        // overwritten.
        if (!_dissolving) _floor.Opacity = (1 - 0.4 * near) * alive;

        // ---- the pixels
        for (int i = _dots.Count - 1; i >= 0; i--)
        {
            var d = _dots[i];
            if (d.Burst)
            {
                d.Age += dt;
                // Velocity decays by e^(-2.8) per second, to about 6% after one second, so burst
                // pixels slow down as they fade.
                double damp = Math.Exp(-2.8 * dt); d.Vx *= damp; d.Vy *= damp;
                d.X += d.Vx * dt; d.Y += d.Vy * dt;
                double lt = SetupUi.Clamp01(d.Age / d.Life);
                if (lt >= 1) { _dotLayer.Children.Remove(d.E); _dots.RemoveAt(i); continue; }
                // For example halfway through its life a burst pixel is at 0.9 × 0.5^1.6, about
                // 0.30 opacity.
                d.E.Opacity = d.Base * Math.Pow(1 - lt, 1.6);
            }
            else
            {
                double vy = d.Vy;
                double fade = 1.0;
                if (dis >= 0)
                {
                    // Once its delay has passed, a pixel fades out over 0.9 s while its upward
                    // speed grows by up to 60 pixels a second; by 2 s after the dissolve every
                    // ambient pixel is invisible.
                    double k = SetupUi.Clamp01((dis - d.FadeDelay) / 0.9);
                    fade = 1 - k; vy -= 60 * k;
                }
                d.X += (d.Vx + Math.Sin(t * 0.6 + d.Phase) * 4) * dt;
                d.Y += vy * dt;
                // A pixel that rises past the top reappears below the bottom at a random X, and
                // horizontal drift wraps around, so the ambient count stays constant.
                if (d.Y < -8) { d.Y = _h + 8; d.X = _rng.NextDouble() * _w; }
                if (d.X < -8) d.X = _w + 8; else if (d.X > _w + 8) d.X = -8;
                // The twinkle swings opacity between 10% and 100% of the pixel's base.
                d.E.Opacity = d.Base * (0.55 + 0.45 * Math.Sin(t * d.Tw + d.Phase)) * alive * fade;
            }
            d.T.X = d.X; d.T.Y = d.Y;
        }

        // ---- the apparition
        double local = (t - SelStart) / Anim.Scale;
        // Before the first cycle the layer is hidden and the handles and tag are left untouched.
        if (local < 0) { _selLayer.Opacity = 0; return; }
        int cyc = (int)(local / SelPeriod);
        double ct = local - cyc * SelPeriod;
        // A new random target is picked once, at the first frame of each cycle.
        if (cyc != _cycle) { _cycle = cyc; NewSelectionTarget(); }

        // Every selection draws in the same time, so the bigger ones sweep faster.
        double draw = SetupUi.OutQuint(ct / SelDraw);
        // The size is kept above zero so that at ct = 0 the geometry still has a valid rectangle.
        var rect = new Rect(_selTarget.X, _selTarget.Y, Math.Max(0.01, _selTarget.Width * draw), Math.Max(0.01, _selTarget.Height * draw));
        _selGeo.Rect = rect;
        // The dash pattern slides five units a second.
        _sel.StrokeDashOffset = -t * 5;   // marching ants
        // Fades in quickly, holds, then fades out before the next cycle starts; a dissolve fades it too.
        double held = ct < SelHoldEnd ? SetupUi.Clamp01(ct / 0.12) : 1 - SetupUi.Clamp01((ct - SelHoldEnd) / SelFade);
        // A dissolve fades the selection out over 0.5 s, on top of its own cycle fade.
        if (dis >= 0) held *= 1 - SetupUi.Clamp01(dis / 0.5);
        _selLayer.Opacity = held;
        // While the layer is invisible, the handle, tag and label updates are skipped for the
        // frame.
        if (held <= 0.001) return;

        // Handles pop in between ct 0.675 and 1.075, while the rectangle is finishing its growth.
        double hs = SetupUi.OutBack((ct - 0.675) / 0.4, 1.8);
        double left = rect.X, top = rect.Y, right = rect.Right, bottom = rect.Bottom;
        double mx = (left + right) / 2, my = (top + bottom) / 2;
        // Handles are numbered clockwise from the top-left corner: corners at even indices, edge
        // midpoints at odd ones.
        SetHandle(0, left, top, hs); SetHandle(1, mx, top, hs); SetHandle(2, right, top, hs); SetHandle(3, right, my, hs);
        SetHandle(4, right, bottom, hs); SetHandle(5, mx, bottom, hs); SetHandle(6, left, bottom, hs); SetHandle(7, left, my, hs);

        // The size tag above the top-left corner.
        string label = $"{(int)Math.Round(rect.Width)} × {(int)Math.Round(rect.Height)}";
        // The TextBlock is written only when the rounded size changes, which stops once the
        // rectangle reaches full size.
        if (label != _lastTag) { _lastTag = label; _tagText.Text = label; }
        // The tag fades in between ct 0.08 and 0.28.
        _tag.Opacity = SetupUi.Clamp01((ct - 0.08) / 0.2);   // fades in while it draws
        // Subtracting 0.5 cancels the half-pixel offset of the stroke, and the tag sits 22 pixels
        // above the top edge.
        _tagMove.X = left - 0.5; _tagMove.Y = top - 22;
    }

    /// <summary>
    /// 3.5 is half of the 7-pixel handle, so each handle is centred on its point.
    /// </summary>
    private void SetHandle(int i, double x, double y, double s) { _hMove[i].X = x - 3.5; _hMove[i].Y = y - 3.5; _hScale[i].ScaleX = s; _hScale[i].ScaleY = s; }

    /// <summary>
    /// One pixel's state. X and Y are mirrored into T every frame. Age and Life are used only by
    /// burst pixels, and FadeDelay only by ambient pixels during a dissolve.
    /// </summary>
    private sealed class Dot
    {
        public Ellipse E = null!;
        public TranslateTransform T = null!;
        public double X, Y, Vx, Vy, Base, Phase, Tw, FadeDelay;
        public bool Burst;
        public double Age, Life;
    }
}
