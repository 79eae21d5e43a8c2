/*
 * Shows short notification cards in one shared window that sits on top and never takes focus. Show
 * and Progress both go through Add, which builds the window on first use, starts a new monitor
 * choice when the stack is empty and closes the oldest card at the limit. Each Card fills itself
 * and then calls Layout, which sizes and places the window in device pixels on that monitor's work
 * area, or hides it once no card is left. Cards close on their timer, on a click or from their
 * button, and fade out before they leave the stack. Callers off the UI thread reach it through
 * OnUi; Progress must already be on that thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using OldSnap.Core;

namespace OldSnap.UI;

/// <summary>「已复制」「已保存」这类小提示。一个置顶、不抢焦点的窗口，按 Settings.ToastPosition
/// 放在鼠标所在屏幕的顶部正中或右下角；提示一张张叠着，到时间自己淡出。窗口建一次一直复用，空了就藏起来。</summary>
public static class ToastHost
{
    /// <summary>窗口宽（DIP）：卡片 332，两边各留 14 给投影。</summary>
    const double W = 360;
    /// <summary>同时最多几张，再来就先收掉最早的。</summary>
    const int Max = 4;

    static Window? _win;
    /// <summary>
    /// Holds one Root per card, including cards still fading after Close, so its child count can be
    /// higher than Cards.Count.
    /// </summary>
    static StackPanel Stack = null!;
    /// <summary>
    /// Open cards, oldest first; Close removes a card here at once, before its fade ends.
    /// </summary>
    static readonly List<Card> Cards = new();
    /// <summary>
    /// Monitor for the current stack; null makes the next Layout take the one under the cursor.
    /// </summary>
    static MonitorInfo? _mon;

    /// <summary>提示窗口的句柄（还没建时为 0）；录屏和长截图把它排除在画面外。</summary>
    public static nint Hwnd { get; private set; }

    /// <summary>空闲时先把窗口建好并显示一次，头一个提示就不卡。</summary>
    public static void Prewarm()
    {
        var w = Ensure();
        // With cards on screen the window is already live, and hiding it would take them away.
        if (Cards.Count > 0) return;
        w.Show();
        w.UpdateLayout();
        w.Hide();
    }

    /// <summary>
    /// A non-positive ms means the default from DefaultMs. A non-null action makes the whole card
    /// clickable, and actionText also adds a button for it. Any thread may call this.
    /// </summary>
    public static void Show(string title, string? body = null, Action? action = null, string? actionText = null, int ms = 0, ToastKind kind = ToastKind.Auto)
        => OnUi(() => Add().Set(title, body, action, actionText, kind, ms));

    /// <summary>带进度条的提示，不会自己消失；由返回的 ToastHandle 更新、收尾。只在界面线程上调。</summary>
    public static ToastHandle Progress(string title, string? body = null, Action? cancel = null)
    {
        var card = Add();
        card.SetProgress(title, body, cancel);
        return new ToastHandle(card);
    }

    /// <summary>在界面线程上执行（后台线程来的提示也能显示）。</summary>
    internal static void OnUi(Action a)
    {
        var d = Application.Current?.Dispatcher;
        // With no application, or once shutdown has begun, the action is dropped without running.
        if (d == null || d.HasShutdownStarted) return;
        // On the UI thread it runs at once; from any other thread BeginInvoke queues it and
        // returns without waiting.
        if (d.CheckAccess()) a(); else d.BeginInvoke(a);
    }

    static Window Ensure()
    {
        if (_win != null) return _win;
        // Built here rather than in a static initializer, so it belongs to the UI thread even when
        // Hwnd is first read elsewhere.
        Stack = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize,
            // Parked off screen until the first toast places it.
            Left = -32000, Top = -32000, Width = W, Height = 1,
            Title = "OldSnap Toast", Content = Stack,
            FontFamily = (FontFamily)Application.Current.FindResource("UiFont"),
        };
        // The handler is attached before EnsureHandle on the next line, which creates the native
        // window and raises SourceInitialized.
        w.SourceInitialized += (_, _) => { Screens.MakeNoActivate(w, false); Screens.MakeToolWindow(w); };
        // The handle exists before anything is shown, so Hwnd is valid from the first call.
        Hwnd = new WindowInteropHelper(w).EnsureHandle();
        return _win = w;
    }

    static Card Add()
    {
        Ensure();
        // The monitor is picked when the stack starts; later toasts join the same stack.
        if (Cards.Count == 0) _mon = null;
        // Close takes the oldest card out of Cards at once, so the list has room again; its Root
        // stays in Stack until the fade ends.
        if (Cards.Count >= Max) Cards[0].Close();
        var c = new Card();
        Cards.Add(c);
        // Added last, so a new card shows below the older ones.
        Stack.Children.Add(c.Root);
        return c;
    }

    /// <summary>窗口高度跟着卡片走：顶部时贴着屏幕上沿往下长，右下角时贴着下沿往上长。</summary>
    static void Layout()
    {
        var w = _win!;
        // Also reached from each fade-out callback; after the last Root leaves, the window is
        // hidden, not closed, so it can be reused.
        if (Stack.Children.Count == 0) { w.Hide(); return; }
        // _mon is only filled here, so the monitor chosen at a stack's first layout holds until
        // that stack empties.
        var mon = _mon ??= Screens.AtCursor();
        double s = mon.Scale;
        Stack.Measure(new Size(W, double.PositiveInfinity));
        // Converts DIPs to device pixels; at Scale 1.5 the 360-DIP width becomes 540 px and a
        // 120-DIP stack 180 px.
        int wpx = (int)Math.Ceiling(W * s), hpx = (int)Math.Ceiling(Stack.DesiredSize.Height * s);
        var work = mon.Work;
        // Any value other than "bottom-right", including missing settings, gives top-centre.
        bool top = App.Settings?.ToastPosition != "bottom-right";
        // With a work area starting at x 0 that is 1920 wide and wpx 540, top gives x 690 and
        // bottom-right gives 1380; at the bottom, a taller stack moves y upward.
        int x = top ? work.X + (work.Width - wpx) / 2 : work.X + work.Width - wpx;
        int y = top ? work.Y + (int)Math.Round(6 * s) : work.Y + work.Height - hpx;
        if (!w.IsVisible) w.Show();
        Screens.Place(w, x, y, wpx, hpx);
    }

    /// <summary>
    /// A Warning with an action stays 5000 + 2000 = 7000 ms; an Auto toast without one stays 2200
    /// ms.
    /// </summary>
    static int DefaultMs(ToastKind kind, bool action) => kind switch
    {
        ToastKind.Error => 6000,
        ToastKind.Warning => 5000,
        ToastKind.Info or ToastKind.Success => 3000,
        _ => 2200,
    } + (action ? 2000 : 0);

    /// <summary>
    /// Auto and Info use the theme's AccentBrush instead, set by resource reference in Set.
    /// </summary>
    static readonly Brush Green = ObPal.F("#3DD68C"), Amber = ObPal.F("#FFB547"), Red = ObPal.F("#FF6B6B");

    /// <summary>一张提示卡片。</summary>
    internal sealed class Card
    {
        /// <summary>
        /// Shadow wrapper around _card; this is what goes into Stack and what fades out.
        /// </summary>
        public readonly Grid Root;
        readonly Border _card;
        readonly Ellipse _dot = new() { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 10, 0) };
        readonly TextBlock _title, _body;
        readonly Button _btn;
        /// <summary>
        /// _track is the progress bar, and its visibility marks a progress card for click handling
        /// and for Progress.
        /// </summary>
        readonly Border _track, _fill;
        readonly ScaleTransform _fillScale = new(0, 1);
        readonly TranslateTransform _move = new();
        /// <summary>
        /// Started only by Set, so a card made by SetProgress stays until it is set or closed.
        /// </summary>
        readonly DispatcherTimer _timer = new();
        Action? _click, _btnAction;
        /// <summary>
        /// Set once by Close; after that, Set, Progress and Close return early.
        /// </summary>
        bool _closed;

        public Card()
        {
            var app = Application.Current;
            _title = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)app.FindResource("GlassFg") };
            _body = new TextBlock { FontSize = 12, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap, MaxHeight = 54, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)app.FindResource("GlassMut") };
            _fill = new Border { CornerRadius = new CornerRadius(1.5), RenderTransform = _fillScale };
            _fill.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            _track = new Border { Height = 3, CornerRadius = new CornerRadius(1.5), Margin = new Thickness(0, 9, 0, 2), Background = (Brush)app.FindResource("GlassLine"), Child = _fill, Visibility = Visibility.Collapsed };
            _btn = new Button { Style = (Style)app.FindResource("BarButton"), Width = double.NaN, Height = 28, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            _btn.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
            // The action is read before Close and run after it, so the card is already leaving
            // when the action starts.
            _btn.Click += (_, _) => { var a = _btnAction; Close(); a?.Invoke(); };

            var text = new StackPanel { Children = { _title, _body, _track } };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(text, 1); Grid.SetColumn(_btn, 2);
            grid.Children.Add(_dot); grid.Children.Add(text); grid.Children.Add(_btn);

            _card = new Border
            {
                Background = (Brush)app.FindResource("GlassBg"), BorderBrush = (Brush)app.FindResource("GlassLine"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 11, 12, 11),
                Margin = new Thickness(14, 6, 14, 8), Child = grid, Opacity = 0, RenderTransform = _move,
            };
            Root = CardShadow.Wrap(_card, new DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Direction = 270, Opacity = 0.4, Color = Colors.Black }, 12, true);
            // A click runs the toast's action, or just dismisses it; a progress toast without an
            // action stays until its handle closes it.
            _card.MouseLeftButtonUp += (_, _) =>
            {
                if (_click != null) { var a = _click; Close(); a(); }
                else if (_track.Visibility != Visibility.Visible) Close();
            };
            _timer.Tick += (_, _) => Close();

            // Slides in from the edge it is anchored to.
            bool top = App.Settings?.ToastPosition != "bottom-right";
            Anim.To(Root, UIElement.OpacityProperty, 1, 200);
            Anim.To(_move, TranslateTransform.YProperty, 0, 320, Anim.Out, top ? -12 : 12);
        }

        /// <summary>普通提示（也是进度提示的收尾）：过 ms（0 为按种类的默认值）后自己消失。</summary>
        public void Set(string title, string? body, Action? action, string? actionText, ToastKind kind, int ms)
        {
            if (_closed) return;
            // The button appears only when actionText is given; without it the action is still
            // reached by clicking the card through _click.
            Fill(title, body, actionText != null ? action : null, actionText);
            _click = action;
            _card.Cursor = action != null ? Cursors.Hand : null;
            // Turns a progress card into a plain one: the bar hides and any pulse stops, so clicks
            // close it again.
            _track.Visibility = Visibility.Collapsed;
            _fill.BeginAnimation(UIElement.OpacityProperty, null);
            switch (kind)
            {
                case ToastKind.Success: _dot.Fill = Green; break;
                case ToastKind.Warning: _dot.Fill = Amber; break;
                case ToastKind.Error: _dot.Fill = Red; break;
                // Auto and Info both land here.
                default: _dot.SetResourceReference(Shape.FillProperty, "AccentBrush"); break;
            }
            // Restarting means a repeated Set on the same card counts its time from now.
            _timer.Stop();
            _timer.Interval = TimeSpan.FromMilliseconds(ms > 0 ? ms : DefaultMs(kind, action != null));
            _timer.Start();
            Layout();
        }

        /// <summary>
        /// No timer starts, and a click on the card does nothing while the bar shows. A cancel
        /// callback adds a Cancel button that closes the card, then calls it.
        /// </summary>
        public void SetProgress(string title, string? body, Action? cancel)
        {
            Fill(title, body, cancel, cancel != null ? Lang.T("取消", "Cancel") : null);
            _dot.SetResourceReference(Shape.FillProperty, "AccentBrush");
            _track.Visibility = Visibility.Visible;
            Layout();
        }

        /// <summary>fraction 为 0..1；小于 0 表示不确定进度（整条呼吸）。body 为 null 时保留原来的说明。</summary>
        public void Progress(double fraction, string? body)
        {
            // Ignored once the card is closed, or after Set has turned it into a plain toast.
            if (_closed || _track.Visibility != Visibility.Visible) return;
            // New body text can change the height, so the window is laid out again.
            if (body != null) { SetBody(body); Layout(); }
            if (fraction < 0)
            {
                // Unknown progress: a full-width bar whose opacity pulses between 1 and 0.35 every
                // 700 ms until it is replaced.
                Anim.Set(_fillScale, ScaleTransform.ScaleXProperty, 1);
                _fill.BeginAnimation(UIElement.OpacityProperty, Anim.Decor(new DoubleAnimation(1, 0.35, Anim.D(700)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }));
            }
            else
            {
                _fill.BeginAnimation(UIElement.OpacityProperty, null);
                // Values above 1 are capped, so 1.3 draws a full bar.
                Anim.To(_fillScale, ScaleTransform.ScaleXProperty, Math.Min(1, fraction), 200);
            }
        }

        /// <summary>
        /// The card leaves Cards at once, so the limit ignores it, and it takes no clicks during
        /// its 180 ms fade; only after the fade is Root removed and the window laid out again.
        /// </summary>
        public void Close()
        {
            if (_closed) return;
            _closed = true;
            _timer.Stop();
            Cards.Remove(this);
            Root.IsHitTestVisible = false;
            Anim.To(Root, UIElement.OpacityProperty, 0, 180, Anim.In, null, 0, () => { Stack.Children.Remove(Root); Layout(); });
        }

        void Fill(string title, string? body, Action? btnAction, string? btnText)
        {
            _title.Text = title;
            SetBody(body);
            _btnAction = btnAction;
            _btn.Content = btnText;
            // The button shows only when both the action and its text are present.
            _btn.Visibility = btnAction != null && btnText != null ? Visibility.Visible : Visibility.Collapsed;
        }

        void SetBody(string? body)
        {
            _body.Text = body ?? "";
            // A null or empty body collapses the line so it takes no height.
            _body.Visibility = string.IsNullOrEmpty(body) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
