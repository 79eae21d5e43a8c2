/*
 * Builds the app's WPF visuals in code and animates them. The static helpers in Ob create themed
 * text, boxes, icons, buttons and hotkey rows, and run staggered entrance and slide transitions
 * through Anim. ObPal holds fixed frozen brushes for dark "stage" surfaces, and Keycap and ObSeg
 * use both. Theme-bound colours are attached with SetResourceReference, so they follow later
 * changes to the application resources. Fixed brushes stay as they are.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OldSnap.Core;

namespace OldSnap.UI;
internal static class Ob
{
    public static Style S(string key) => (Style)Application.Current.FindResource(key);
    public static FontFamily UiFont => (FontFamily)Application.Current.FindResource("UiFont");
    public static FontFamily Mono => (FontFamily)Application.Current.FindResource("MonoFont");
    public static Geometry G(string key) => (Geometry)Application.Current.FindResource(key);
    /// <summary>
    /// Falls back to a built-in colour when the resource is missing or is not a Color.
    /// </summary>
    public static Color Accent => Application.Current.Resources["AccentColor"] is Color c ? c : Color.FromRgb(255, 181, 71);

    public static TextBlock Text(string text, double size, string brushKey = "W.Fg", bool semibold = false, bool wrap = true)
    {
        var t = new TextBlock { Text = text, FontSize = size, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };
        // A resource reference rather than a lookup, so the brush updates when the theme's
        // resource for brushKey is replaced.
        t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        if (semibold) t.FontWeight = FontWeights.SemiBold;
        return t;
    }
    public static TextBlock Title(string text, double size = 26)
    {var t = Text(text, size, "W.Fg", true); t.LineHeight = Math.Round(size * 1.30); return t; }
    public static TextBlock Body(string text, double size = 13.5)
    { var t = Text(text, size, "W.Mut"); t.LineHeight = Math.Round(size * 1.6); return t; }

    public static Border Box(string bgKey, string lineKey, double radius, Thickness pad, UIElement child = null)
    {
        var b = new Border { CornerRadius = new CornerRadius(radius), Padding = pad, Child = child };
        if (bgKey != null) b.SetResourceReference(Border.BackgroundProperty, bgKey);
        // A 1px border is set only when a line brush key is given, so a null lineKey yields a
        // borderless box.
        if (lineKey != null) { b.SetResourceReference(Border.BorderBrushProperty, lineKey); b.BorderThickness = new Thickness(1); }
        return b;
    }
    public static Border Line(double height = 1)
    { var b = new Border { Height = height }; b.SetResourceReference(Border.BackgroundProperty, "W.Line"); return b; }

    public static System.Windows.Shapes.Path Icon(string geometryKey, double size = 18, string strokeKey = "W.Mut", double thickness = 2.2)
    {
        // Geometries are drawn in a 24×24 box and scaled with a LayoutTransform, so layout sees
        // the scaled size, e.g. size 18 gives a factor of 0.75 and takes 18×18.
        var p = new System.Windows.Shapes.Path
        {
            Data = G(geometryKey), Width = 24, Height = 24, Stretch = Stretch.None,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            LayoutTransform = new ScaleTransform(size / 24.0, size / 24.0),
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = false
        };
        // A null strokeKey leaves Stroke unset so that IconFixed can assign a plain brush without
        // a resource reference overriding it.
        if (strokeKey != null) p.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, strokeKey);
        return p;
    }
    public static System.Windows.Shapes.Path IconFixed(string geometryKey, double size, Brush stroke, double thickness = 2.2)
    { var p = Icon(geometryKey, size, null, thickness); p.Stroke = stroke; return p; }

    public static Button Btn(string text, string style, Action click, Thickness? pad = null)
    {
        var b = new Button { Content = text, Style = S(style) };
        if (pad != null) b.Padding = pad.Value;
        // The handler drops the event arguments, and a null action adds no handler at all.
        if (click != null) b.Click += (_, _) => click();
        return b;
    }

    public static System.Windows.Controls.Image Logo(double size, bool large = true)
    {
        var img = new System.Windows.Controls.Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(large ? "pack://application:,,,/Assets/oldsnap-256.png" : "pack://application:,,,/Assets/oldsnap-64.png")),
            Width = size, Height = size
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        return img;
    }

    // ---- 测量 ----
    public static double TextWidth(string s, double size, FontFamily font = null, bool semibold = false)
    {
        var t = new TextBlock { Text = s, FontSize = size, FontFamily = font ?? UiFont };
        if (semibold) t.FontWeight = FontWeights.SemiBold;
        // Measuring against infinite space gives the natural single-line width, which ObSeg uses
        // to size its equal-width segments.
        t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return t.DesiredSize.Width;
    }

    // ---- 动效 ----
    /// <summary>子元素依次上浮淡入（step 毫秒一个）。</summary>
    public static void Stagger(Panel p, double delay = 80, double step = 55, double dy = 12)
    {
        int i = 0;
        foreach (UIElement el in p.Children)
        {
            // Hidden children are skipped without using an index, so visible ones with defaults
            // start at 80, 135, 190 ms… with no gaps.
            if (el.Visibility != Visibility.Visible) continue;
            double d = delay + step * i++;
            el.Opacity = 0;
            Anim.To(el, UIElement.OpacityProperty, 1, 340, Anim.Out, 0, d);
            // Only an element with no transform of its own gets the upward offset; an existing
            // transform is left alone and that element only fades.
            if (el.RenderTransform == null || el.RenderTransform == Transform.Identity)
            {
                var translate = new TranslateTransform(0, dy);
                el.RenderTransform = translate;
                Anim.To(translate, TranslateTransform.YProperty, 0, 520, Anim.Out, null, d);
            }
        }
    }

    /// <summary>host 里旧内容与新内容横向滑动切换（dir：1 向左切到下一个，-1 向右）。</summary>
    public static void Slide(Grid host, UIElement next, int dir, double dist, Action oldGone = null)
    {
        bool called = false;
        // Every old element's fade-out ends by calling this, so the flag lets oldGone run at most
        // once; exceptions from the callback are swallowed.
        void OldGone() { if (called) return; called = true; try { oldGone?.Invoke(); } catch { } }

        // Children are copied first because the completion handlers remove them from
        // host.Children.
        var olds = new System.Collections.Generic.List<UIElement>();
        foreach (UIElement c in host.Children) olds.Add(c);
        foreach (UIElement el in olds)
        {
            el.IsHitTestVisible = false;
            var tr = el.RenderTransform as TranslateTransform;
            // A frozen transform cannot be animated, so it is swapped for a fresh one.
            if (tr == null || tr.IsFrozen) { tr = new TranslateTransform(); el.RenderTransform = tr; }
            // With dir 1 and dist 300 the old content moves to −300 while the new content starts
            // at +300 and settles at 0; dir 0 only cross-fades the old content.
            if (dir != 0) Anim.To(tr, TranslateTransform.XProperty, -dir * dist, 240, Anim.In);
            Anim.To(el, UIElement.OpacityProperty, 0, 190, Anim.In, null, 0, () =>
            {
                host.Children.Remove(el);
                OldGone();
            });
        }
        // With nothing to remove, no fade completes, so the callback is raised here instead.
        if (olds.Count == 0) OldGone();

        // A null next only clears the host.
        if (next == null) return;
        var ntr = new TranslateTransform(dir * dist, 0);
        next.RenderTransform = ntr;
        next.Opacity = 0;
        host.Children.Add(next);
        Anim.To(next, UIElement.OpacityProperty, 1, 320, Anim.Out, 0, 70);
        Anim.To(ntr, TranslateTransform.XProperty, 0, 560, Anim.Out, dir * dist, 50);
    }

    // ---- 键盘 ----
    public static string[] KeysOf(HotkeyDef d)
    {
        // Null or empty definitions yield a single localised placeholder rather than an empty
        // array.
        if (d == null || d.IsEmpty) return new[] { Lang.T("未设置", "Not set") };
        var list = new System.Collections.Generic.List<string>();
        // Modifiers always come out in the order Ctrl, Alt, Shift, Win, followed by the key name.
        if (d.Ctrl) list.Add("Ctrl");
        if (d.Alt) list.Add("Alt");
        if (d.Shift) list.Add("Shift");
        if (d.Win) list.Add("Win");
        list.Add(HotkeyDef.KeyName(d.ParsedKey));
        return list.ToArray();
    }

    public static StackPanel KeyRow(string[] keys, double h, bool stage, System.Collections.Generic.List<Keycap> caps = null, double gap = 8)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < keys.Length; i++)
        {
            if (i > 0)
            {
                // The separator scales with the cap height, e.g. h 22 with gap 4 gives font size
                // 8.8 and side margins of 2.4.
                var plus = new TextBlock { Text = "+", FontSize = h * 0.40, Margin = new Thickness(gap * 0.6, 0, gap * 0.6, h * 0.08), VerticalAlignment = VerticalAlignment.Center };
                if (stage) plus.Foreground = ObPal.GlassMut; else plus.SetResourceReference(TextBlock.ForegroundProperty, "W.Faint");
                sp.Children.Add(plus);
            }
            var cap = new Keycap(keys[i], h, stage);
            // When supplied, caps collects each created Keycap so callers can drive SetPress or
            // Press on them later.
            caps?.Add(cap);
            sp.Children.Add(cap);
        }
        return sp;
    }

    public static StackPanel KeyHint(string[] keys, string label)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 18, 6) };
        row.Children.Add(KeyRow(keys, 22, false, null, 4));
        var txt = Text(label, 12, "W.Mut", false, false);
        txt.VerticalAlignment = VerticalAlignment.Center;
        txt.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(txt);
        return row;
    }
}

/// <summary>舞台上的玻璃面板画刷。</summary>
internal static class ObPal
{
    /// <summary>
    /// Frozen brushes are immutable and can be shared by every element that uses these statics.
    /// </summary>
    public static SolidColorBrush F(string hex) { var b = new SolidColorBrush(Anim.Hex(hex)); b.Freeze(); return b; }
    public static readonly SolidColorBrush GlassBg = F("#EE1A1C1F");
    public static readonly SolidColorBrush GlassLine = F("#1FFFFFFF");
    public static readonly SolidColorBrush GlassFg = F("#ECEEF0");
    public static readonly SolidColorBrush GlassMut = F("#9AA1A7");
    public static readonly SolidColorBrush Tag = F("#E00E1012");
    public static readonly SolidColorBrush Dim = F("#080A0C");
    public static readonly SolidColorBrush Red = F("#FF4D4F");
    public static readonly SolidColorBrush Blue = F("#2F6FED");
    public static readonly SolidColorBrush Ink = F("#22262B");
}

/// <summary>一个 keycap：纯代码按压。</summary>
internal sealed class Keycap : Grid
{
    /// <summary>
    /// The glow overlays the front face; its opacity signals a press.
    /// </summary>
    private readonly Border _glow;
    private readonly double _depth;
    /// <summary>
    /// Shared by the front stack and the glow, so both sink together by the same Y offset.
    /// </summary>
    private readonly TranslateTransform _move = new TranslateTransform();

    public Keycap(string label, double h = 34, bool stage = false)
    {
        // MinWidth equal to the height keeps single-character caps at least square.
        Height = h; MinWidth = h;
        // For h 34 the depth is max(2, round(3.06)) = 3 and the corner radius is round(8.16) = 8.
        _depth = Math.Max(2, Math.Round(h * 0.09));
        double r = Math.Round(h * 0.24);

        // The sizing layer is pushed down by depth and the face is lifted by depth, so the lower
        // layer shows as a lip that the face covers when it moves down by depth.
        var sizing = new Border { CornerRadius = new CornerRadius(r), Margin = new Thickness(0, _depth, 0, 0) };
        var bottom = new Border { CornerRadius = new CornerRadius(r), Margin = new Thickness(0, 0, 0, _depth) };
        bottom.RenderTransform = _move;
        var front = new Border { CornerRadius = new CornerRadius(r), BorderThickness = new Thickness(1),
            Padding = new Thickness(Math.Round(h * 0.30), 0, Math.Round(h * 0.30), 0) };
        // Font size is rounded to the nearest half point: 34 × 0.36 = 12.24 becomes 12.
        var text = new TextBlock { Text = label, FontFamily = Ob.Mono, FontSize = Math.Round(h * 0.36 * 2) / 2,
            FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        if (stage)
        {
            // Stage caps use fixed colours for the dark stage instead of theme resources.
            sizing.Background = ObPal.F("#08090B"); bottom.Background = ObPal.F("#2A2D32");
            front.BorderBrush = ObPal.F("#2EFFFFFF"); text.Foreground = ObPal.F("#F2F3F4");
        }
        else
        {
            sizing.SetResourceReference(Border.BackgroundProperty, "W.BtnLine");
            bottom.SetResourceReference(Border.BackgroundProperty, "W.Bg");
            front.SetResourceReference(Border.BackgroundProperty, "W.Btn");
            front.SetResourceReference(Border.BorderBrushProperty, "W.BtnLine");
            text.SetResourceReference(TextBlock.ForegroundProperty, "W.Fg");
        }
        front.Child = text;
        bottom.Child = front;
        _glow = new Border { CornerRadius = new CornerRadius(r), Margin = new Thickness(0, 0, 0, _depth),
            BorderThickness = new Thickness(1.5), Opacity = 0, IsHitTestVisible = false };
        _glow.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        _glow.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
        _glow.RenderTransform = _move;

        Children.Add(sizing);
        Children.Add(bottom);
        Children.Add(_glow);
    }

    /// <summary>按住时的进度 p∈[0,1]（直接设置，不起动画）。</summary>
    public void SetPress(double p)
    {
        // Clearing any running animation is needed, otherwise the animated value would hide these
        // local values.
        _move.BeginAnimation(TranslateTransform.YProperty, null);
        _glow.BeginAnimation(UIElement.OpacityProperty, null);
        _move.Y = _depth * p;
        // The glow saturates before full travel, e.g. p 0.5 with depth 3 gives Y 1.5 and opacity
        // 0.6, and opacity reaches 1 at about p 0.83.
        _glow.Opacity = Math.Min(1, p * 1.2);
    }

    /// <summary>松手：下弹 → 回弹 → 停留后亮灯渐灭。</summary>
    public void Press(double delayMs = 0, double holdMs = 110)
    {
        // The face bottoms out in 80 ms after delayMs, then springs back to 0 after holdMs; the
        // glow lights over the same 80 ms and starts fading 60 ms later than the spring.
        Anim.To(_move, TranslateTransform.YProperty, _depth, 80, Anim.Out, null, delayMs, () =>
            Anim.To(_move, TranslateTransform.YProperty, 0, 320, Anim.Spring, null, holdMs));
        Anim.To(_glow, UIElement.OpacityProperty, 1, 80, Anim.Out, null, delayMs, () =>
            Anim.To(_glow, UIElement.OpacityProperty, 0, 620, Anim.Out, null, holdMs + 60));
    }
}

/// <summary>分段控件：滑动的药丸指示（回弹）+ 文字。</summary>
internal sealed class ObSeg : Border
{
    public event Action<int> Changed;
    private readonly TranslateTransform _move = new TranslateTransform();
    private readonly System.Collections.Generic.List<TextBlock> _labels = new System.Collections.Generic.List<TextBlock>();
    private readonly double _itemW;
    private int _sel;
    public int Selected => _sel;

    public ObSeg(string[] labels, int selected, double minItem = 72)
    {
        // The initial index is clamped into the label range before it positions the pill.
        _sel = Math.Max(0, Math.Min(labels.Length - 1, selected));
        double m = minItem;
        // Every segment gets the same width (the widest label plus 30, rounded up, and at least
        // minItem), so segment i starts at i × _itemW.
        foreach (string l in labels) m = Math.Max(m, Math.Ceiling(Ob.TextWidth(l, 12.5) + 30));
        _itemW = m;

        CornerRadius = new CornerRadius(10); Padding = new Thickness(3);
        SetResourceReference(BackgroundProperty, "W.Field");
        HorizontalAlignment = HorizontalAlignment.Left;

        var pill = new Border { Width = _itemW, CornerRadius = new CornerRadius(7.5), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left, RenderTransform = _move, IsHitTestVisible = false };
        pill.SetResourceReference(Border.BackgroundProperty, "W.Btn");
        pill.SetResourceReference(Border.BorderBrushProperty, "W.BtnLine");
        _move.X = _sel * _itemW;

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < labels.Length; i++)
        {
            int idx = i;
            var tb = new TextBlock { Text = labels[i], FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _labels.Add(tb);
            // A transparent background makes the whole cell clickable, not only the text glyphs.
            var cell = new Border { Width = _itemW, Height = 30, Background = System.Windows.Media.Brushes.Transparent, Child = tb, Cursor = System.Windows.Input.Cursors.Hand };
            // Both button events are marked handled so that the enclosing elements do not act on
            // clicks inside the control.
            cell.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
            cell.MouseLeftButtonUp += (_, e) => { e.Handled = true; Select(idx, true); };
            row.Children.Add(cell);
        }
        var g = new Grid();
        g.Children.Add(pill);
        g.Children.Add(row);
        Child = g;
        Paint();
    }

    private void Paint()
    {
        for (int i = 0; i < _labels.Count; i++)
        {
            // Colours stay as resource references so selected and unselected labels still follow
            // theme changes.
            _labels[i].SetResourceReference(TextBlock.ForegroundProperty, i == _sel ? "W.Fg" : "W.Mut");
            _labels[i].FontWeight = i == _sel ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    /// <summary>选中第 i 项，指示带弹性滑移。</summary>
    public void Select(int i, bool fire)
    {
        // Re-selecting the current segment does nothing and raises no event; fire false moves the
        // pill without notifying Changed.
        if (i == _sel) return;
        _sel = i;
        Anim.To(_move, TranslateTransform.XProperty, i * _itemW, 380, Anim.Spring);
        Paint();
        if (fire) Changed?.Invoke(i);
    }
}
