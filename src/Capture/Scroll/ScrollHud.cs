/*
 * Shows a floating card beside a scroll-capture selection with the live capture height, a growing
 * thumbnail strip, and auto-scroll, finish and cancel controls that call back into the owner. The
 * owner constructs it with callbacks, calls Show, feeds it through SetSize, SetAuto, SetStatus and
 * PushThumb (after InitThumb has sized the strip), and ends with Close or CloseNow. Esc and Enter
 * are registered as global hotkeys once the window handle exists and are routed through WndProc to
 * the same callbacks as the buttons. The window is placed in device pixels next to the selection
 * until the user drags it, after which automatic placement stops. A shared _closed flag makes
 * SetAuto, SetStatus and PushThumb ignore calls after closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using OldSnap.Core;
using static OldSnap.Core.Native;
using OldSnap.Record;

namespace OldSnap.Capture.Scroll;

/// <summary>The chrome that floats over a scroll capture: a small card with the stitched thumbnail
/// of what has been captured so far, auto-scroll and finish/cancel controls.</summary>
internal sealed class ScrollHud
{
    /// <summary>
    /// Pad is the transparent margin in DIP that carries the card's drop shadow; GapDip serves as
    /// the card padding, the spacing above the height row and the gap between the selection frame
    /// and the card.
    /// </summary>
    const double Pad = 16, GapDip = 12, CardW = 188, PreviewW = 164, PreviewH = 236;
    /// <summary>
    /// Hotkey ids passed to RegisterHotKey and matched against wParam in WndProc.
    /// </summary>
    const int HkEsc = 0x5C01, HkEnter = 0x5C02;

    /// <summary>
    /// Shared across instances; freezing makes the geometries read-only so many elements can use
    /// them.
    /// </summary>
    static readonly Geometry PauseIcon = Frozen("M9,6.5 V17.5 M15,6.5 V17.5");
    static readonly Geometry PlayIcon = Frozen("M8.5,6.2 L17.8,12 L8.5,17.8 Z");
    static readonly Geometry EnterIcon = Frozen("M18,6.5 V12.5 A2,2 0 0 1 16,14.5 H7 M10.5,11 L7,14.5 L10.5,18");
    static Geometry Frozen(string data) { var g = Geometry.Parse(data); g.Freeze(); return g; }

    readonly Window _win;
    /// <summary>
    /// Device-pixel rectangle of the selection; Reposition places the window relative to it.
    /// </summary>
    readonly Int32Rect _region;          // device px, where the selection is
    readonly int _frameThick;            // physical stroke width
    readonly MonitorInfo _mon;
    readonly Action _onToggle, _onFinish, _onCancel;
    /// <summary>
    /// Starting pose for the entrance: the card begins at 90% and 8 DIP to the left; Show springs
    /// both to rest and Close shrinks it back to 94%.
    /// </summary>
    readonly ScaleTransform _scale = new(0.9, 0.9);
    readonly TranslateTransform _shift = new(-8, 0);
    readonly Border _card;
    readonly Grid _frame;
    readonly Ellipse _dot;
    readonly TextBlock _size;              // selection size, right-aligned in the header
    readonly TextBlock _height, _status;
    readonly Path _autoIcon;
    readonly TextBlock _autoText;
    readonly Border _clip, _fade;
    readonly Image _img;
    readonly TranslateTransform _scroll = new();
    /// <summary>
    /// Bgr32 strip that is _thumbW pixels wide and _thumbCap rows tall, written row by row in
    /// PushThumb.
    /// </summary>
    WriteableBitmap? _thumb;
    int _thumbW, _thumbCap;
    double _thumbScale = 1;              // shrink factor so wide captures fit the preview

    /// <summary>
    /// _hTarget is the latest height from SetSize; OnRender eases _hShown toward it and displays
    /// the rounded value.
    /// </summary>
    double _hShown, _hTarget;
    TimeSpan _lastRender;
    bool _rendering;
    bool _closed;

    /// <summary>
    /// _dragging lasts while the button is held; _dragged stays true after the first real move and
    /// permanently turns off Reposition.
    /// </summary>
    bool _dragging, _dragged;
    POINT _dragStart;
    RECT _winStart;
    public nint Hwnd => _hwnd;
    nint _hwnd;
    bool _hkEsc, _hkEnter;
    /// <summary>
    /// True only when both registrations succeeded, so it is false until SourceInitialized has run.
    /// </summary>
    public bool HotkeysOk => _hkEsc && _hkEnter;

    public ScrollHud(Int32Rect region, int frameThick, MonitorInfo mon,
                     Action onToggle, Action onFinish, Action onCancel)
    {
        _region = region; _frameThick = frameThick; _mon = mon;
        _onToggle = onToggle; _onFinish = onFinish; _onCancel = onCancel;

        var res = Application.Current.Resources;
        var fg = (Brush)res["GlassFg"];
        var mut = (Brush)res["GlassMut"];
        var line = (Brush)res["GlassLine"];
        var mono = (FontFamily)res["MonoFont"];
        var accent = (Color)res["AccentColor"];

        // Live dot with a soft glow.
        var accentBrush = new SolidColorBrush(accent); accentBrush.Freeze();
        _dot = new Ellipse
        {
            Width = 8, Height = 8, Fill = accentBrush, VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { Color = accent, BlurRadius = 9, ShadowDepth = 0, Opacity = 0.9 },
        };
        var title = new TextBlock
        {
            Text = Lang.T("长截图", "Scrolling capture"), Foreground = fg,
            FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(8, 0, 0, 1), VerticalAlignment = VerticalAlignment.Center,
        };

        // Selection size in the mono font, right-aligned in the header row.
        _size = new TextBlock { Foreground = mut, FontFamily = mono, FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        var head = new Grid
        {
            Margin = new Thickness(4, 2, 2, 10),
        };
        // Dot and title size to content; the star third column takes the remaining width so the
        // size text can right-align. The dot stays in the default column 0.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(title, 1); Grid.SetColumn(_size, 2);
        head.Children.Add(_dot); head.Children.Add(title); head.Children.Add(_size);

        // Thumbnail of what has been captured. The strip is moved along y by a RenderTransform,
        // so scrolling is a single composed layer.
        _img = new Image { Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        RenderOptions.SetBitmapScalingMode(_img, BitmapScalingMode.HighQuality);
        // Height starts at 0 so nothing shows until the first PushThumb; the strip scrolls by
        // moving this whole clip through _scroll.
        _clip = new Border { ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Child = _img, RenderTransform = _scroll, Height = 0 };

        // Older rows fade into the top edge as the strip slides up.
        var shade = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        var bg = ((SolidColorBrush)res["GlassBg"]).Color;
        // Opaque-ish GlassBg at the top fading to fully transparent, so old rows blend into the
        // card background.
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(240, bg.R, bg.G, bg.B), 0));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(0, bg.R, bg.G, bg.B), 1));
        shade.Freeze();
        _fade = new Border { Height = 30, VerticalAlignment = VerticalAlignment.Top, Background = shade, Opacity = 0, IsHitTestVisible = false };

        // Clip is re-applied on size changes so the rounded rect still matches the border.
        var previewInner = new Grid { ClipToBounds = true };
        previewInner.Children.Add(_clip); previewInner.Children.Add(_fade);
        var preview = new Border
        {
            Width = PreviewW, Height = PreviewH, CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)), BorderBrush = line, BorderThickness = new Thickness(1),
            Padding = new Thickness(0), Child = previewInner, HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Insets by 2 DIP for the 1-DIP border on each side, with radius 9 against the border's
        // 10; a 164×236 preview yields a 162×234 clip.
        preview.SizeChanged += (_, _) =>
            previewInner.Clip = new RectangleGeometry(new Rect(0, 0, Math.Max(0, preview.ActualWidth - 2), Math.Max(0, preview.ActualHeight - 2)), 9, 9);

        // Selection height is the hero of the card.
        _height = new TextBlock { Text = "0", Foreground = fg, FontFamily = mono, FontSize = 21, FontWeight = FontWeights.SemiBold };
        Typography.SetNumeralAlignment(_height, FontNumeralAlignment.Tabular);
        var sizeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, GapDip, 0, 0) };
        sizeRow.Children.Add(_height);
        sizeRow.Children.Add(new TextBlock { Text = " px", Foreground = mut, FontFamily = mono, FontSize = 12, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(1, 0, 0, 3) });

        _status = new TextBlock { Foreground = mut, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 3, 4, 10), MinHeight = 16 };

        _autoIcon = new Path { Data = PauseIcon, Style = (Style)res["IconPath"] };
        _autoText = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 1) };
        var autoInner = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        autoInner.Children.Add(_autoIcon); autoInner.Children.Add(_autoText);
        // NaN restores automatic width over whatever the style sets, letting the button stretch to
        // the card width.
        var auto = new Button { Style = (Style)res["BarButton"], Width = double.NaN, Height = 32, HorizontalAlignment = HorizontalAlignment.Stretch, Content = autoInner, Background = Brushes.Transparent };
        auto.Click += (_, _) => _onToggle?.Invoke();
        var autoRing = new Border { BorderBrush = line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = auto, Margin = new Thickness(0, 0, 0, 6) };

        // Label and Enter glyph centered inside the button.
        var doneInner = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        doneInner.Children.Add(new TextBlock { Text = Lang.T("完成", "Done"), FontSize = 12.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 1) });
        var enterKey = new Path { Data = EnterIcon, Width = 24, Height = 24, Stretch = Stretch.None, StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Opacity = 0.7 };
        enterKey.SetResourceReference(Shape.StrokeProperty, "OnAccentBrush");
        // A layout scale, so the 24-DIP glyph takes only 14.4 DIP in the row rather than just
        // being drawn smaller.
        enterKey.LayoutTransform = new ScaleTransform(0.6, 0.6);
        doneInner.Children.Add(enterKey);
        var finish = new Button { Style = (Style)res["TbPrimary"], Width = double.NaN, Height = 32, Content = doneInner,
                                  ToolTip = Lang.T("拼好并复制（Enter）", "Finish and copy (Enter)") };
        finish.Click += (_, _) => _onFinish?.Invoke();
        var cancel = new Button { Style = (Style)res["BarButton"], Width = 32, Height = 32, Margin = new Thickness(6, 0, 0, 0),
                                  Content = new Path { Data = (Geometry)res["I.Close"], Style = (Style)res["IconPath"] }, ToolTip = Lang.T("取消（Esc）", "Cancel (Esc)") };
        cancel.Click += (_, _) => _onCancel?.Invoke();
        var cancelRing = new Border { BorderBrush = line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = cancel, Margin = new Thickness(6, 0, 0, 0) };
        // The ring carries the 6-DIP offset, so the button itself sits flush inside it.
        cancel.Margin = new Thickness(0);
        var row = new Grid();
        // Finish fills the star column; the cancel ring keeps its natural 32-DIP width on the
        // right.
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(cancelRing, 1);
        row.Children.Add(finish); row.Children.Add(cancelRing);

        var body = new StackPanel();
        body.Children.Add(head); body.Children.Add(preview); body.Children.Add(sizeRow);
        body.Children.Add(_status); body.Children.Add(autoRing); body.Children.Add(row);

        _card = new Border
        {
            Width = CardW, Background = (Brush)res["GlassBg"], BorderBrush = line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), Padding = new Thickness(GapDip), Child = body, Opacity = 0,
            Cursor = Cursors.SizeAll, RenderTransformOrigin = new Point(0.5, 0.5),
        };
        // The scale applies first around the card centre (RenderTransformOrigin 0.5,0.5), then the
        // shift.
        var group = new TransformGroup();
        group.Children.Add(_scale); group.Children.Add(_shift);
        _card.RenderTransform = group;

        // Dragging anywhere on the card moves the window.
        _card.MouseLeftButtonDown += OnDragDown;
        _card.MouseMove += OnDragMove;
        _card.MouseLeftButtonUp += OnDragUp;
        // Clears the drag if capture is taken away, so a later MouseMove does not keep moving the
        // window.
        _card.LostMouseCapture += (_, _) => _dragging = false;

        _frame = CardShadow.Wrap(_card, new DropShadowEffect { BlurRadius = 26, ShadowDepth = 6, Direction = 270, Opacity = 0.5, Color = Colors.Black }, Pad, true);
        var stack = new Grid { Margin = new Thickness(Pad) };
        stack.Children.Add(_frame);

        _win = RecordFrame.NewOverlay(stack, "OldSnap 长截图");
        _win.SizeToContent = SizeToContent.WidthAndHeight;
        // The native handle exists only from here on, so the hook and the hotkeys are set up here.
        // RegisterHotKey is global, so Esc and Enter reach this window whichever window has focus;
        // 0x4000 is MOD_NOREPEAT, and 0x1B and 0x0D are the Escape and Return virtual keys.
        _win.SourceInitialized += (_, _) =>
        {
            _hwnd = Screens.Hwnd(_win);
            Screens.MakeNoActivate(_win, false);
            RecordFrame.ExcludeFromCapture(_win);
            HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
            _hkEsc = Native.RegisterHotKey(_hwnd, HkEsc, 0x4000, 0x1B);
            _hkEnter = Native.RegisterHotKey(_hwnd, HkEnter, 0x4000, 0x0D);
        };
        // SizeToContent changes the window size when, for example, the wrapping status text gains
        // a line, so placement is recomputed.
        _win.SizeChanged += (_, _) => Reposition();
        _win.DpiChanged += (_, _) => Reposition();

        // Starts with height 0; since _hShown is also 0, the render loop started here ends on its
        // first frame.
        SetSize(region.Width, 0);
        SetAuto(AutoState.Running);
    }

    nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // 0x0312 is WM_HOTKEY, whose wParam is the id given to RegisterHotKey.
        if (msg == 0x0312)
        {
            var id = wParam.ToInt32();
            if (id == HkEsc) { handled = true; _onCancel?.Invoke(); }
            else if (id == HkEnter) { handled = true; _onFinish?.Invoke(); }
        }
        // Other messages are left unhandled and pass on to WPF.
        return IntPtr.Zero;
    }

    public void Show()
    {
        // Showing creates the handle, and Reposition returns early while _hwnd is zero, so placing
        // must follow Show.
        _win.Show();
        Reposition();
        Anim.To(_frame, UIElement.OpacityProperty, 1, 200);
        Anim.To(_scale, ScaleTransform.ScaleXProperty, 1, 480, Anim.Spring);
        Anim.To(_scale, ScaleTransform.ScaleYProperty, 1, 480, Anim.Spring);
        Anim.To(_shift, TranslateTransform.XProperty, 0, 480, Anim.Spring);
    }

    /// Current DPI scale of the window, falling back to the monitor's.
    double ScaleNow()
    {
        // GetDpi can fail before the window is connected to a presentation source; the monitor
        // scale is used then.
        try { return VisualTreeHelper.GetDpi(_win).DpiScaleX; } catch { return _mon.Scale; }
    }

    void Reposition()
    {
        // Skipped after the user has dragged the card, and before layout has given the window a
        // real size.
        if (_closed || _dragged || _hwnd == IntPtr.Zero) return;
        var wr = Screens.RectOf(_win);
        int w = wr.Width, h = wr.Height;
        if (w <= 1 || h <= 1) return;
        double s = ScaleNow();
        int pad = (int)Math.Round(Pad * s);     // the margin carrying the card's drop shadow
        int gap = (int)Math.Round(GapDip * s);  // visible gap between the frame's outer edge and the card
        var wa = _mon.Work;

        // Beside the selection, top-aligned with it (nudged into the work area). The margin
        // around the transparent window carries the shadow, so these positions are shifted by it.
        int right = _region.X + _region.Width + _frameThick + gap - pad;
        int left = _region.X - _frameThick - gap - w + pad;
        int x;
        // Right side is preferred when the visible right edge (x + w − pad) stays inside the work
        // area; otherwise the left side is used when the visible left edge stays inside it.
        if (right + w - pad <= wa.X + wa.Width) x = right;
        else if (left + pad >= wa.X) x = left;
        else
        {
            // No room beside the selection: tuck the card inside its right edge.
            x = _region.X + _region.Width - w + pad - (int)Math.Round(14 * s);
        }

        int y = _region.Y - pad;
        // Keeps the visible card at least 8 px (scaled) inside the work area top and bottom; if
        // the card is taller than the work area, Max wins and the top stays visible.
        y = Math.Max(wa.Y - pad + (int)Math.Round(8 * s), Math.Min(wa.Y + wa.Height - h + pad - (int)Math.Round(8 * s), y));
        Screens.Place(_win, x, y, w, h, true);
    }

    public void SetSize(int w, int h)
    {
        _size.Text = $"{w} × {h}";
        // An already running render loop picks up the new target, so only the first call
        // subscribes.
        _hTarget = h;
        // The count eases toward each new height over a few frames instead of snapping.
        if (!_rendering && !_closed)
        {
            _rendering = true;
            // A zero _lastRender marks the first frame, which OnRender treats as 1/60 s.
            _lastRender = TimeSpan.Zero;
            CompositionTarget.Rendering += OnRender;
        }
    }

    void OnRender(object? sender, EventArgs e)
    {
        var now = e is RenderingEventArgs args ? args.RenderingTime : TimeSpan.Zero;
        // Capping dt at 0.1 s keeps a stalled frame from making the count jump.
        double dt = _lastRender == TimeSpan.Zero ? 1.0 / 60 : Math.Min(0.1, (now - _lastRender).TotalSeconds);
        _lastRender = now;
        _hShown = Anim.Approach(_hShown, _hTarget, dt, 0.12);
        // Snapping within half a pixel lets the loop reach its exit condition.
        if (Math.Abs(_hShown - _hTarget) < 0.5) _hShown = _hTarget;
        // N0 adds group separators in the current culture; in en-US 12345 shows as "12,345".
        _height.Text = ((int)Math.Round(_hShown)).ToString("N0");
        // Closing also ends the loop, so no handler stays on CompositionTarget.Rendering.
        if (_hShown == _hTarget || _closed)
        {
            CompositionTarget.Rendering -= OnRender;
            _rendering = false;
        }
    }

    public void SetAuto(AutoState s)
    {
        if (_closed) return;
        bool running = s == AutoState.Running;
        // Only Off offers "Auto scroll" with a play icon; every other state offers Pause.
        _autoIcon.Data = s == AutoState.Off ? PlayIcon : PauseIcon;
        _autoText.Text = s == AutoState.Off ? Lang.T("自动滚动", "Auto scroll") : Lang.T("暂停", "Pause");
        _status.Text = s switch
        {
            AutoState.Running => Lang.T("正在自动往下滚…", "Scrolling down…"),
            AutoState.UserMoving => Lang.T("鼠标在动，先停一下", "Mouse moving, waiting"),
            AutoState.MouseOutside => Lang.T("鼠标放回区域里就继续", "Move the mouse back in to continue"),
            _ => Lang.T("手动滚动，新内容会自动拼上", "Scroll by hand, new content is added"),
        };
        // While running, the dot pulses from 1 to 0.3 over 700 ms each way, forever.
        if (running)
        {
            var d = new DoubleAnimation { From = 1.0, To = 0.3, Duration = Anim.D(700), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                                          EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            _dot.BeginAnimation(UIElement.OpacityProperty, Anim.Decor(d));
        }
        else
        {
            // Off is dimmest at 0.35; the waiting states (mouse moving or outside) sit at 0.75.
            Anim.To(_dot, UIElement.OpacityProperty, s == AutoState.Off ? 0.35 : 0.75, 200);
        }
    }

    public void SetStatus(string text) { if (!_closed) _status.Text = text; }

    /// Allocate the thumbnail strip (width = selection width in device px, capacity rows).
    public void InitThumb(int width, int capacity)
    {
        _thumbW = width; _thumbCap = capacity;
        _thumb = new WriteableBitmap(width, capacity, 96, 96, PixelFormats.Bgr32, null);
        _img.Source = _thumb;
        // The scale is floored at 1, so the strip is never shown larger than its pixel size.
        double scale = Math.Max(1, _mon.Scale);
        double dipW = width / scale;
        // The card has no width to spend on a wide capture, so wider columns are scaled down
        // (smoothly) for display.
        _thumbScale = dipW > PreviewW - 8 ? (PreviewW - 8) / dipW : 1;
        _img.Width = dipW * _thumbScale; _img.Height = capacity / scale * _thumbScale;
        _clip.Width = _img.Width;
    }

    /// Write one new patch and ease the strip so its newest rows stay in view.
    public void PushThumb(ThumbUpdate u)
    {
        if (_closed || _thumb == null || u == null) return;
        try
        {
            // Rows past capacity are dropped, and nothing is written when u.Y is at or beyond it.
            // The stride is 4 bytes per Bgr32 pixel; write errors are swallowed so the layout
            // update below still runs.
            int rows = Math.Min(u.Rows, _thumbCap - u.Y);
            if (rows > 0) _thumb.WritePixels(new Int32Rect(0, u.Y, _thumbW, rows), u.Data, _thumbW * 4, 0);
        }
        catch { }

        double scale = Math.Max(1, _mon.Scale);
        // u.Shown rows are converted to DIP at the same scale as the image; the clip height then
        // reveals that much of the strip from the top.
        double contentH = u.Shown / scale * _thumbScale;
        double prev = _clip.Height;
        _clip.Height = contentH;

        double viewH = PreviewH - 2;
        // Once content exceeds the 234-DIP view, the strip shifts up so its newest rows sit at the
        // bottom; a contentH of 300 gives a target of −66.
        double target = contentH > viewH ? -(contentH - viewH) : 0;
        Anim.To(_scroll, TranslateTransform.YProperty, target, 420, Anim.Out);
        // The shade only shows while the strip is scrolled; otherwise top rows fade on every push.
        Anim.To(_fade, UIElement.OpacityProperty, target < -4 ? 1.0 : 0.0, 240);

        // The first non-empty push fades the strip in rather than popping it.
        if (prev <= 0) { _clip.Opacity = 0; Anim.To(_clip, UIElement.OpacityProperty, 1, 260); }
    }

    // ---------------- dragging ----------------
    void OnDragDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Buttons mark their MouseLeftButtonDown as handled, so clicks on controls do not start a
        // drag.
        if (e.Handled) return;
        _dragging = true;
        // Screen coordinates are used so the offset is measured in device px, unaffected by the
        // card moving under the cursor.
        _dragStart = Screens.Cursor();
        _winStart = Screens.RectOf(_win);
        _card.CaptureMouse();
        e.Handled = true;
    }

    void OnDragMove(object? sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_dragging) return;
        var p = Screens.Cursor();
        int dx = p.X - _dragStart.X, dy = p.Y - _dragStart.Y;
        // A 3-px Manhattan threshold keeps a plain click from moving the window.
        if (!_dragged && Math.Abs(dx) + Math.Abs(dy) < 3) return;
        _dragged = true;
        Screens.Move(_win, _winStart.Left + dx, _winStart.Top + dy);
    }

    void OnDragUp(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        _card.ReleaseMouseCapture();
    }

    /// <summary>
    /// Shared by Close and CloseNow; only the hotkeys that were actually registered are released,
    /// and a running render loop is detached.
    /// </summary>
    void Unhook()
    {
        if (_hwnd == IntPtr.Zero) return;
        try { if (_hkEsc) Native.UnregisterHotKey(_hwnd, HkEsc); } catch { }
        try { if (_hkEnter) Native.UnregisterHotKey(_hwnd, HkEnter); } catch { }
        _hkEsc = _hkEnter = false;
        if (_rendering) { CompositionTarget.Rendering -= OnRender; _rendering = false; }
    }

    /// <summary>
    /// Animated close: hit testing is turned off during the 160-ms fade, and the window is closed
    /// from the fade's completion callback.
    /// </summary>
    public void Close()
    {
        if (_closed) return;
        _closed = true;
        Unhook();
        _dot.BeginAnimation(UIElement.OpacityProperty, null);
        _card.IsHitTestVisible = false;
        Anim.To(_scale, ScaleTransform.ScaleXProperty, 0.94, 160, Anim.In);
        Anim.To(_scale, ScaleTransform.ScaleYProperty, 0.94, 160, Anim.In);
        Anim.To(_frame, UIElement.OpacityProperty, 0, 160, Anim.In, null, 0, () => { try { _win.Close(); } catch { } });
    }

    /// <summary>
    /// Immediate close with no animation, doing the same cleanup as Close.
    /// </summary>
    public void CloseNow() { _closed = true; Unhook(); try { _win.Close(); } catch { } }
}
