/*
 * Builds the shared pieces of a borderless setup window. SetupUi supplies static helpers that
 * create text, runs, buttons and pills tied to dynamic resource keys, along with easing curves and
 * staggered child entrances. SetupShell is an abstract Window that wraps subclass content in a
 * rounded card with a separate shadow plate, and it animates entry, exit and page swaps.
 * Subclasses fill Root, switch pages with Swap, and override OnEscape, OnEnter and OnShellClosed.
 * While Busy is set, close requests are cancelled without starting the exit, and a real Close only
 * passes once CloseAnimated has set _closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OldSnap.Core;

namespace OldSnap.Setup
{
    /// <summary>
    /// 引导层的共享构件 —— 入场/转场动画走统一的动画层（时长·曲线要统一，
    /// 不能每页各写各的 TranslateTransform），颜色一律动态资源。
    /// </summary>
    internal static class SetupUi
    {
        /// <summary>动态资源读取，找不到返回 null（调用方兜底）。</summary>
        public static object? Res(string key) => System.Windows.Application.Current?.TryFindResource(key);

        /// <summary>
        /// Falls back to Consolas when MonoFont is missing or is not a FontFamily; each such read
        /// creates a new FontFamily instance.
        /// </summary>
        public static FontFamily Mono => (Res("MonoFont") as FontFamily) ?? new FontFamily("Consolas");
        public static FontFamily UiFont => (Res("UiFont") as FontFamily) ?? new FontFamily("Segoe UI");
        public static Style? St(string key) => Res(key) as Style;
        /// <summary>
        /// Falls back to a fixed hex colour when AccentColor is absent or holds something other
        /// than a Color.
        /// </summary>
        public static Color Accent => Res("AccentColor") is Color c ? c : Anim.Hex("#FFB547");

        /// <summary>两色线性混合（t=0→a，t=1→b）。</summary>
        public static Color Mix(Color a, Color b, double t)
        {
            // Clamping t keeps every channel between the two inputs. For example, Mix(black,
            // white, 0.5) gives round(0 + 255 × 0.5) = round(127.5) = 128 per colour channel.
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromArgb(
                (byte)Math.Round(a.A + (b.A - a.A) * t),
                (byte)Math.Round(a.R + (b.R - a.R) * t),
                (byte)Math.Round(a.G + (b.G - a.G) * t),
                (byte)Math.Round(a.B + (b.B - a.B) * t));
        }

        /// <summary>文本构件。</summary>
        public static TextBlock Txt(string text, double size, string? brushKey, FontWeight weight, bool wrap = false, bool segoe = false)
        {
            // Null text becomes empty; the font is only overridden when segoe is set, otherwise it
            // is inherited from the window's UiFont.
            var t = new TextBlock { Text = text ?? "", FontSize = size, FontWeight = weight };
            if (segoe) t.FontFamily = new FontFamily("Segoe UI");
            // A resource reference rather than a fixed brush lets the text recolour when the theme
            // dictionary swaps its brushes.
            t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            if (wrap) t.TextWrapping = TextWrapping.Wrap;
            return t;
        }

        public static Run RunOf(string text, string brushKey, bool mono = false)
        {
            var r = new Run(text ?? "");
            r.SetResourceReference(TextElement.ForegroundProperty, brushKey);
            // Only runs marked mono switch to the Mono family; others inherit the surrounding
            // font.
            if (mono) r.FontFamily = Mono;
            return r;
        }

        public static Button Btn(string text, string styleKey, double fontSize = 13, Thickness? padding = null)
        {
            // St returns null for an unknown key, which leaves the button on its default style;
            // padding is only overridden when a value is passed, so otherwise the style's padding
            // applies.
            var b = new Button { Content = text, Style = St(styleKey), FontSize = fontSize };
            if (padding.HasValue) b.Padding = padding.Value;
            return b;
        }

        /// <summary>关闭按钮（向量 ×，任意主题可见）。</summary>
        public static Button CloseButton()
        {
            // Uses the themed I.Close geometry when present, otherwise an inline diagonal-cross
            // path.
            var x = new Path
            {
                Data = Res("I.Close") as Geometry ?? Geometry.Parse("M6.5,6.5 L17.5,17.5 M17.5,6.5 L6.5,17.5"),
                Style = St("IconPath")
            };
            return new Button
            {
                Style = St("W.Icon"), Content = x, ToolTip = Lang.T("关闭", "Close"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
        }

        /// <summary>限制到 [0, 1]。</summary>
        public static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
        /// <summary>入场曲线。</summary>
        public static double OutQuint(double x) { x = Clamp01(x); return 1 - Math.Pow(1 - x, 5); }
        /// <summary>收尾曲线。</summary>
        public static double OutCubic(double x) { x = Clamp01(x); return 1 - Math.Pow(1 - x, 3); }
        /// <summary>带回弹的曲线。</summary>
        public static double OutBack(double x, double s = 1.4) { x = Clamp01(x); double a = s + 1, b = x - 1; return 1 + a * b * b * b + s * b * b; }

        /// <summary>元素的位移变换（复用已有的即可）。</summary>
        public static TranslateTransform EnsureTranslate(UIElement el)
        {
            // Reusing an existing TranslateTransform lets repeated calls animate the same object;
            // any other kind of RenderTransform is replaced, not combined.
            if (el.RenderTransform is TranslateTransform t) return t;
            t = new TranslateTransform();
            el.RenderTransform = t;
            return t;
        }

        /// <summary>面板中可见的子元素依次入场。</summary>
        public static void Stagger(Panel p, double delayMs, double stepMs = 45, double dy = 12)
        {
            // i counts visible children only, so collapsed ones leave no gap in timing. With delay
            // 140 and step 45, the third visible child starts at 140 + 2 × 45 = 230 ms.
            int i = 0;
            foreach (UIElement ch in p.Children)
            {
                if (ch.Visibility != Visibility.Visible) continue;
                var tt = EnsureTranslate(ch);
                double at = delayMs + i * stepMs;
                // Opacity is zeroed at once so the child does not show at full opacity while its
                // delayed fade is still waiting.
                ch.Opacity = 0;
                Anim.To(ch, UIElement.OpacityProperty, 1, 360, Anim.Out, from: 0, delayMs: at);
                // The slide runs 560 ms from dy down to 0, longer than the 360 ms fade, so
                // movement finishes after the element is already opaque.
                Anim.To(tt, TranslateTransform.YProperty, 0, 560, Anim.Out, from: dy, delayMs: at);
                i++;
            }
        }

        /// <summary>「已确认」药丸。</summary>
        public static Border DonePill(string text)
        {
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The check mark is a stroked path; its colour comes from the W.AccentText resource
            // below.
            var check = new Path
            {
                Data = Geometry.Parse("M2,6.2 L4.8,9 L10,3.2"), Width = 12, Height = 12,
                StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            check.SetResourceReference(Shape.StrokeProperty, "W.AccentText");
            sp.Children.Add(check);
            var t = Txt(text, 11.5, "W.Mut", FontWeights.Normal);
            t.Margin = new Thickness(6, 0, 0, 0);
            t.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            sp.Children.Add(t);
            // The right and bottom margins of 8 space out several pills placed side by side or
            // wrapped.
            var b = new Border
            {
                CornerRadius = new CornerRadius(11), Padding = new Thickness(9, 4, 11, 4),
                Margin = new Thickness(0, 0, 8, 8), Child = sp
            };
            b.SetResourceReference(Border.BackgroundProperty, "W.Pill");
            return b;
        }
    }

    /// <summary>引导/向导的无边框外壳骨架。</summary>
    internal abstract class SetupShell : Window
    {
        /// <summary>
        /// Subclasses place all page content in Root; it is clipped to a rounded rectangle kept in
        /// sync with its size.
        /// </summary>
        protected readonly Grid Root;
        private readonly Grid _frame;
        private readonly System.Windows.Controls.Border _card;
        private readonly System.Windows.Controls.Border _plate;
        private readonly System.Windows.Media.Effects.DropShadowEffect _shadow;

        /// <summary>
        /// While true, Escape and window close requests are ignored.
        /// </summary>
        protected bool Busy { get; set; }          // 工作进行中 —— 禁止在意外处关闭

        /// <summary>
        /// Entry starts slightly shrunk and lowered; Loaded animates these to scale 1 and offset 0.
        /// </summary>
        private readonly ScaleTransform _scale = new(0.94, 0.94);
        private readonly TranslateTransform _lift = new(0, 10);
        private readonly RectangleGeometry _clip = new();
        /// <summary>
        /// Set once by CloseAnimated; lets the final Close pass through OnClosingShell and stops a
        /// second exit animation.
        /// </summary>
        private bool _closing;

        protected SetupShell(double cardWidth, double cardHeight, string title)
        {
            // AllowsTransparency needs WindowStyle None; the transparent background makes the
            // frame margin invisible except for the shadow.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            // The window sizes to the card plus frame margin. For example, a 480×360 card yields a
            // 560×444 window (40 + 40 horizontally, 30 + 54 vertically).
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = true;
            Title = title;
            FontFamily = SetupUi.UiFont;
            UseLayoutRounding = true;
            // A failure to load the icon is swallowed and the window keeps its default icon.
            try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/oldsnap.ico")); } catch { }

            _shadow = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 48, ShadowDepth = 14, Direction = 270, Color = Colors.Black,
                Opacity = UiTheme.ShadowOpacity,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
            };
            // 阴影垫片独立于窗口外墙做成元素，可以做合成位图缓存（动画期间不重绘）。
            _plate = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(16), Effect = _shadow,
                                                          IsHitTestVisible = false, CacheMode = new BitmapCache() };
            // The plate shares the card's background, so its shadow follows the card's rounded
            // shape.
            _plate.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "W.Bg");

            Root = new Grid { Clip = _clip };
            // Recomputes the clip on every resize with radius 15, just inside the card's 16 corner
            // radius.
            Root.SizeChanged += (_, _) =>
            { _clip.Rect = new Rect(0, 0, Root.ActualWidth, Root.ActualHeight); _clip.RadiusX = 15; _clip.RadiusY = 15; };

            _card = new System.Windows.Controls.Border { Width = cardWidth, Height = cardHeight, CornerRadius = new CornerRadius(16),
                                                         BorderThickness = new Thickness(1), Child = Root };
            _card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "W.Bg");
            _card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "W.Line");

            // Scale is applied before lift, both around the frame centre set by
            // RenderTransformOrigin.
            var tg = new TransformGroup();
            tg.Children.Add(_scale); tg.Children.Add(_lift);
            _frame = new Grid
            {
                Margin = new Thickness(40, 30, 40, 54),   // 给阴影留出空间
                Opacity = 0, RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = tg
            };
            // Adding the plate first draws it beneath the card.
            _frame.Children.Add(_plate);
            _frame.Children.Add(_card);

            Content = _frame;

            // Dragging works from anywhere on the window; an exception from DragMove is swallowed.
            MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };
            // Escape is always marked handled; Enter is only consumed when OnEnter returns true,
            // otherwise it reaches the focused control.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; OnEscape(); }
                else if (e.Key == System.Windows.Input.Key.Enter) e.Handled = OnEnter();
            };
            Loaded += (_, _) =>
            {
                Anim.To(_frame, OpacityProperty, 1, 240, Anim.Out);
                Anim.To(_scale, ScaleTransform.ScaleXProperty, 1, 560, Anim.Spring);
                Anim.To(_scale, ScaleTransform.ScaleYProperty, 1, 560, Anim.Spring);
                Anim.To(_lift, TranslateTransform.YProperty, 0, 560, Anim.Out);
            };
            Closing += OnClosingShell;
            // The static event is unsubscribed in Closed so UiTheme no longer holds this window
            // after it closes.
            UiTheme.Changed += OnThemeChanged;
            Closed += (_, _) => { UiTheme.Changed -= OnThemeChanged; OnShellClosed(); };
        }

        private void OnThemeChanged()
        {
            // Queues the shadow fade on the window's dispatcher so it runs on the UI thread
            // whichever thread raises Changed.
            Dispatcher.BeginInvoke(() =>
            {
                Anim.To(_shadow, System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, UiTheme.ShadowOpacity, 280);
            });
        }

        /// <summary>
        /// Cancels every close until _closing is set; when Busy, the request is simply dropped and
        /// the window stays open.
        /// </summary>
        private void OnClosingShell(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_closing) return;
            e.Cancel = true;
            if (!Busy) CloseAnimated();
        }

        /// <summary>
        /// The base Escape behaviour mirrors the close button: animated close unless Busy.
        /// </summary>
        protected virtual void OnEscape() { if (!Busy) CloseAnimated(); }
        /// <returns>true 表示已处理</returns>
        protected virtual bool OnEnter() => false;

        /// <summary>关闭真正发生时（外壳退场动画之后）。</summary>
        protected virtual void OnShellClosed() { }

        public void CloseAnimated()
        {
            if (_closing) return;
            _closing = true;
            // Disabling hit testing stops clicks or drags during the 180 ms exit.
            IsHitTestVisible = false;
            Anim.To(_scale, ScaleTransform.ScaleXProperty, 0.96, 180, Anim.In);
            Anim.To(_scale, ScaleTransform.ScaleYProperty, 0.96, 180, Anim.In);
            Anim.To(_lift, TranslateTransform.YProperty, 6, 180, Anim.In);
            // The real Close runs only after the fade ends; any exception from it is swallowed.
            Anim.To(_frame, OpacityProperty, 0, 180, Anim.In, onDone: () => { try { Close(); } catch { } });
        }

        // ── 切页转场 ──
        protected static void Swap(System.Windows.FrameworkElement? from, System.Windows.FrameworkElement to)
        {
            // Passing the same element as from and to skips the fade-out and just replays the
            // fade-in.
            if (from != null && !ReferenceEquals(from, to))
            {
                from.IsHitTestVisible = false;
                var tt = SetupUi.EnsureTranslate(from);
                Anim.To(from, OpacityProperty, 0, 200, Anim.In);
                Anim.To(tt, TranslateTransform.XProperty, -24, 240, Anim.In, onDone: () =>
                {
                    // If this page was swapped back in before the 240 ms slide ended, Swap has
                    // made it hit-testable again, so it is not collapsed.
                    if (!from.IsHitTestVisible) from.Visibility = Visibility.Collapsed;
                });
            }
            to.Visibility = Visibility.Visible;
            to.IsHitTestVisible = true;
            // Resets X at once so a page that earlier slid to −24 returns at its rest position.
            Anim.Set(SetupUi.EnsureTranslate(to), TranslateTransform.XProperty, 0);
            Anim.To(to, OpacityProperty, 1, 200, Anim.Out, delayMs: 120);
            // Panel pages also stagger their visible children, starting 20 ms after the page fade
            // begins.
            if (to is Panel p) SetupUi.Stagger(p, delayMs: 140, stepMs: 45, dy: 12);
        }
    }
}
