/*
 * Shows a bitmap in a borderless, topmost, transparent window placed so the image's top-left lands
 * on a given virtual-desktop point, and offers drag, wheel zoom, Ctrl+wheel opacity, copy, save,
 * OCR and cloud AI actions on it. Create registers each window in Pins.All and shows it.
 * OnSourceInitialized and then OnLoaded size and place the window in physical pixels from _x0/_y0
 * and the monitor's DPI scale. ZoomTo either applies a cheap render transform during wheel zooming
 * and defers an exact relayout to CommitZoom through a timer, or relayouts at once through
 * ApplySize. WindowPx turns the shared image and toolbar sizes into the window size. AI results
 * are rendered with RenderText and pinned as new windows beside this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OldSnap.Capture;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using OldSnap.Core;
using static OldSnap.Core.Native;
using OldSnap.UI;

namespace OldSnap.Pin;

/// <summary>
/// The visual tree is a StackPanel holding the card host and the toolbar below it. The card host
/// holds the zoom layer (shadow copy, image with OCR marks, outline, hover frame) plus the
/// zoom/opacity chip. The window keeps a transparent margin of M DIPs around the image.
/// </summary>
public sealed class PinWindow : Window
{
    /// <summary>
    /// Stays IntPtr.Zero until OnSourceInitialized; CommitZoom and RefreshOcrBar skip window
    /// placement while it is zero.
    /// </summary>
    public IntPtr Hwnd { get; private set; }

    /// <summary>
    /// The window is added to Pins.All before Show. If pins are currently hidden, Pins.ShowAll runs
    /// first. lift turns on the pop animation and the shadow fade-in in OnLoaded.
    /// </summary>
    public static PinWindow Create(BitmapSource bmp, int x, int y, bool lift)
    {
        var w = new PinWindow(bmp, x, y, lift);
        Pins.All.Add(w);
        if (Pins.Hidden) Pins.ShowAll();
        w.Show();
        return w;
    }

    /// <summary>
    /// Centres the bitmap on the cursor, then clamps it into the cursor monitor's work area with an
    /// 8 px inset. Example: cursor X 100, width 400, work area X 0 and width 1920 gives -100,
    /// Min(1512, -100) = -100, then Max(8, -100) = 8. If the image is wider than the work area
    /// minus 16, the Max wins and the left edge sits at Work.X + 8.
    /// </summary>
    public static PinWindow CreateAtCursor(BitmapSource bmp)
    {
        var p = Screens.Cursor();
        var mon = Screens.AtCursor();
        int x = p.X - bmp.PixelWidth / 2;
        int y = p.Y - bmp.PixelHeight / 2;
        x = Math.Max(mon.Work.X + 8, Math.Min(mon.Work.X + mon.Work.Width - bmp.PixelWidth - 8, x));
        y = Math.Max(mon.Work.Y + 8, Math.Min(mon.Work.Y + mon.Work.Height - bmp.PixelHeight - 8, y));
        return Create(bmp, x, y, true);
    }

    /// <summary>把译文画成一张图钉能钉住的位图（字大，好读）。</summary>
    public static BitmapSource RenderText(string text)
    {
        // Long text is cut to 4000 characters so the rendered bitmap stays bounded.
        if (text.Length > 4000) text = text[..4000] + "…";
        // The bitmap is rendered at 96 × scale DPI, so its pixel size is the DIP layout size times
        // the cursor monitor's scale. It then pins at 1:1 on that monitor.
        double scale = Screens.AtCursor().Scale;
        var box = new TextBlock
        {
            Text = text.Replace("\r\n", "\n").TrimEnd(),
            FontFamily = (FontFamily)Application.Current.FindResource("UiFont"),
            FontSize = 14, LineHeight = 22,
            Foreground = new SolidColorBrush(Color.FromRgb(27, 31, 35)),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 520
        };
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(251, 251, 250)),
            Padding = new Thickness(16, 12, 16, 12),
            Child = box
        };
        // The Border is never in a visual tree, so it is measured and arranged by hand before
        // RenderTargetBitmap can draw it.
        border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        border.Arrange(new Rect(border.DesiredSize));
        border.UpdateLayout();
        // Example: a 552 × 46 DIP layout at scale 1.5 gives 828 × 69 px. Max(1, …) keeps the
        // bitmap from having a zero size.
        int w = Math.Max(1, (int)Math.Ceiling(border.DesiredSize.Width * scale));
        int h = Math.Max(1, (int)Math.Ceiling(border.DesiredSize.Height * scale));
        var rtb = new RenderTargetBitmap(w, h, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        rtb.Render(border);
        // Freezing makes the bitmap immutable, so it can be handed to other pins and to background
        // work.
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// M is the transparent margin in DIPs left around the image on the left, top and right, which
    /// the drop shadow draws into.
    /// </summary>
    private const double M = 24, Gap = 8;
    private readonly BitmapSource _bmp;
    private readonly int _x0, _y0; // 图片在虚拟桌面上的左上角
    private readonly bool _lift;
    /// <summary>
    /// _zoom is the image zoom factor, _scale is physical pixels per DIP on the current monitor,
    /// and _alpha is the card opacity kept in steps of 0.1.
    /// </summary>
    private double _zoom = 1, _scale = 1, _alpha = 1;
    private readonly StackPanel _stack;
    private readonly Grid _cardHost, _zoomLayer;
    private readonly Border _card;
    private readonly Image _img, _shadowEl;
    private readonly Rectangle _line, _hover;
    private readonly Canvas _marks;
    private readonly Border _chip, _bar;
    private Button _ocrBarButton;
    private readonly TextBlock _chipText;
    private readonly DropShadowEffect _shadow;
    /// <summary>
    /// _cardScale drives the pop and close animations around the card centre. _zoomT scales the
    /// zoom layer during live wheel zoom.
    /// </summary>
    private readonly ScaleTransform _cardScale = new(1, 1), _zoomT = new(1, 1);
    /// <summary>
    /// _barMove slides the toolbar 4 DIPs when it shows or hides. _barZoom shifts it during live
    /// zoom so it follows the transformed image.
    /// </summary>
    private readonly TranslateTransform _barMove = new(0, -4), _barZoom = new();
    private readonly DispatcherTimer _chipTimer, _barTimer, _commitTimer;
    /// <summary>
    /// _barW caches the toolbar width, and -1 means it must be measured again. _layoutW/_layoutH
    /// hold the image DIP size at the last ApplySize, which live transforms are relative to.
    /// </summary>
    private double _barW = -1, _layoutW, _layoutH;
    /// <summary>
    /// Set once by CloseAnimated; it blocks further closing, zoom commits and repositioning.
    /// </summary>
    private bool _closing;

    private PinWindow(BitmapSource bmp, int x, int y, bool lift)
    {
        _bmp = bmp; _x0 = x; _y0 = y; _lift = lift;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize;
        InputMethod.SetIsInputMethodEnabled(this, false);
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Kept far off-screen until OnSourceInitialized knows the DPI scale and can place the
        // window exactly.
        Left = -32000; Top = -32000;
        Title = Lang.T("OldSnap 贴图", "OldSnap Pin");
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        UseLayoutRounding = true;

        // At 1:1 zoom, nearest-neighbour scaling keeps every screenshot pixel sharp; ApplySize
        // changes the mode when the zoom changes.
        _img = new Image { Source = bmp, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(_img, BitmapScalingMode.NearestNeighbor);
        _marks = new Canvas { IsHitTestVisible = false };
        // The outline and hover frame are made to stretch over the zoom layer by Place in
        // OnLoaded.
        _line = new Rectangle { Stroke = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255)), StrokeThickness = 1, IsHitTestVisible = false };
        _hover = new Rectangle { StrokeThickness = 1.5, IsHitTestVisible = false, Opacity = 0 };
        _hover.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
        _chipText = new TextBlock { Foreground = Brushes.White, FontFamily = (FontFamily)Application.Current.FindResource("MonoFont"), FontSize = 11 };
        _chip = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(209, 16, 18, 20)),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 4, 7, 4), Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0, IsHitTestVisible = false, Child = _chipText
        };
        _card = new Border { Child = new Grid { Children = { _img, _marks } } };
        _shadow = new DropShadowEffect { BlurRadius = 26, ShadowDepth = 7, Direction = 270, Opacity = 0.5, Color = Colors.Black };
        // A second copy of the bitmap carries the drop shadow behind the card. When lift is set it
        // starts invisible so OnLoaded can fade it in. BitmapCache keeps the blurred effect from
        // being recomputed every frame.
        _shadowEl = new Image { Source = bmp, Stretch = Stretch.Fill, Effect = _shadow, CacheMode = new BitmapCache(), IsHitTestVisible = false, Opacity = lift ? 0 : 1 };
        RenderOptions.SetBitmapScalingMode(_shadowEl, BitmapScalingMode.LowQuality);
        // Everything that must scale with live zoom goes in _zoomLayer. The chip sits outside it
        // so its label keeps its size.
        _zoomLayer = new Grid { RenderTransform = _zoomT, Children = { _shadowEl, _card, _line, _hover } };
        // The card host gets an explicit size from ApplySize. Its centred transform origin makes
        // the pop and shrink animations scale about the middle.
        _cardHost = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _cardScale,
            Cursor = Cursors.SizeAll,
            Children = { _zoomLayer, _chip }
        };
        _bar = BuildBar();
        // The 4 DIP bottom margin matches the + 4 in WindowPx. There is no full M below the
        // toolbar.
        _stack = new StackPanel { Margin = new Thickness(M, M, M, 4), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Children = { _cardHost, _bar } };
        Content = _stack;

        // Each Chip call restarts this timer, so the chip fades 900 ms after the last update.
        _chipTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        _chipTimer.Tick += (_, _) => { _chipTimer.Stop(); Anim.To(_chip, OpacityProperty, 0, 160); };
        _barTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
        // Hides the toolbar 320 ms after the mouse leaves, unless the mouse has come back in the
        // meantime.
        _barTimer.Tick += (_, _) => { _barTimer.Stop(); if (!IsMouseOver) HideBar(); };
        // Fires CommitZoom 160 ms after the last live zoom step, because ZoomTo restarts it on
        // every wheel notch.
        _commitTimer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(160) };
        _commitTimer.Tick += (_, _) => CommitZoom();

        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        // Only the scale factor is updated here; sizes are recomputed on the next ApplySize or
        // WindowPx call.
        DpiChanged += (_, e) => _scale = e.NewDpi.DpiScaleX;

        // 鼠标在图上：按住拖动；右键菜单；滚轮缩放
        _cardHost.MouseLeftButtonDown += OnCardDown;
        _cardHost.MouseRightButtonUp += (_, e) => { e.Handled = true; ShowMenu(); };
        MouseWheel += OnWheel;
        MouseEnter += (_, _) => { _barTimer.Stop(); ShowBar(); Anim.To(_hover, OpacityProperty, 1, 140); };
        MouseLeave += (_, _) => { _barTimer.Start(); Anim.To(_hover, OpacityProperty, 0, 200); };
        KeyDown += OnKey;

        Features.Changed += RefreshOcrBar;
        // Unsubscribing on Closed stops Features from calling RefreshOcrBar on a window that is
        // gone.
        Closed += (_, _) => Features.Changed -= RefreshOcrBar;
    }

    /// <summary>
    /// The OCR button is kept in a field so RefreshOcrBar can show or hide it later. The bar starts
    /// transparent and not hit-testable until ShowBar.
    /// </summary>
    private Border BuildBar()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(BarButton("I.Copy", Lang.T("复制   Ctrl+C", "Copy   Ctrl+C"), Copy));
        _ocrBarButton = BarButton("I.Ocr", Lang.T("识别文字", "Recognize text"), Ocr);
        _ocrBarButton.Visibility = Features.On("ocr") ? Visibility.Visible : Visibility.Collapsed;
        row.Children.Add(_ocrBarButton);
        row.Children.Add(BarButton("I.Save", Lang.T("保存   Ctrl+S", "Save   Ctrl+S"), Save));
        row.Children.Add(BarButton("I.Fit", Lang.T("原始大小   Ctrl+0", "Actual size   Ctrl+0"), () => ZoomTo(1)));
        row.Children.Add(BarButton("I.Close", Lang.T("关闭   Esc", "Close   Esc"), CloseAnimated));
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(235, 22, 24, 27)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(23, 255, 255, 255)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(3), Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0, IsHitTestVisible = false,
            RenderTransform = new TransformGroup { Children = { _barMove, _barZoom } },
            Child = row
        };
    }

    /// <summary>
    /// icon is a resource key for a Geometry. FindResource throws if the key is not found.
    /// </summary>
    private Button BarButton(string icon, string tip, Action click)
    {
        var p = new System.Windows.Shapes.Path
        {
            Data = (Geometry)Application.Current.FindResource(icon),
            Style = (Style)Application.Current.FindResource("IconPath")
        };
        var b = new Button { Style = (Style)Application.Current.FindResource("BarButton"), Content = p, ToolTip = tip };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Image size in DIPs: pixels × zoom ÷ scale. Example: 800 px at zoom 1 and scale 1.25 gives
    /// 640 DIPs, which fills exactly 800 physical pixels.
    /// </summary>
    private double ImgW => _bmp.PixelWidth * _zoom / _scale;
    private double ImgH => _bmp.PixelHeight * _zoom / _scale;

    /// <summary>按缩放重排尺寸（图、线框），并放平所有实时缩放留下的变形。</summary>
    private void ApplySize()
    {
        // A pending commit is no longer needed once the layout is exact. Every live transform is
        // reset to identity, because the new layout size already includes the zoom.
        _commitTimer?.Stop();
        _layoutW = ImgW; _layoutH = ImgH;
        _cardHost.Width = ImgW; _cardHost.Height = ImgH;
        _zoomT.ScaleX = _zoomT.ScaleY = 1;
        _line.StrokeThickness = 1;
        _hover.StrokeThickness = 1.5;
        _barZoom.X = 0; _barZoom.Y = 0;
        // Nearest-neighbour is used at exactly 1:1 and at 2× or more, where the pixel grid should
        // show. HighQuality smoothing is used for the zooms in between.
        RenderOptions.SetBitmapScalingMode(_img, (Math.Abs(_zoom - 1) < 0.001 || _zoom >= 2) ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
    }

    private (int, int) WindowPx()
    {
        // The bar's DesiredSize includes its 8 DIP top margin. Example: image 640 × 360 DIPs, bar
        // 200 × 40, scale 1.25 gives (24+640+24) × 1.25 = 860 by (24+360+40+4) × 1.25 = 535 px.
        _bar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double wDip = M + Math.Max(ImgW, _bar.DesiredSize.Width) + M;
        double hDip = M + ImgH + _bar.DesiredSize.Height + 4;
        return ((int)Math.Ceiling(wDip * _scale), (int)Math.Ceiling(hDip * _scale));
    }

    private void OnSourceInitialized(object sender, EventArgs e)
    {
        Hwnd = Screens.Hwnd(this);
        Screens.MakeToolWindow(this);
        // Picks the monitor from the image's top-left, offset by 1 px so the point falls inside
        // rather than on a shared edge. _scale has to be known before sizing, because the window is
        // placed in physical pixels.
        var mon = MonitorAt(_x0 + 1, _y0 + 1);
        _scale = mon.Scale; ApplySize();
        var (wpx, hpx) = WindowPx();
        // The window's top-left is the image origin minus the margin in physical pixels, so the
        // image itself lands on (_x0, _y0).
        Screens.Place(this, (int)Math.Round(_x0 - M * _scale), (int)Math.Round(_y0 - M * _scale), wpx, hpx);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The monitor guess in OnSourceInitialized may not match where the window ended up. If the
        // real DPI differs, the layout is redone at the real scale before placing again.
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        if (Math.Abs(dpi - _scale) > 0.001) { _scale = dpi; ApplySize(); }
        var (wpx, hpx) = WindowPx();
        Screens.Place(this, (int)Math.Round(_x0 - M * _scale), (int)Math.Round(_y0 - M * _scale), wpx, hpx);
        Place(_line);
        Place(_hover);

        if (_lift)
        {
            // 弹一下 + 渐显出投影
            var a = new DoubleAnimationUsingKeyFrames { Duration = Anim.Once(420) };
            // Same keyframes for X and Y: up to 1.015 at one third of 420 ms, then a spring back
            // to 1.
            a.KeyFrames.Add(new EasingDoubleKeyFrame(1.015, KeyTime.FromPercent(0.33), Anim.Out));
            a.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(1), Anim.Spring));
            _cardScale.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            _cardScale.BeginAnimation(ScaleTransform.ScaleYProperty, a);
            Anim.To(_shadowEl, OpacityProperty, 1, 360);
        }
    }

    /// <summary>
    /// Stretches the rectangle to cover the zoom layer, so it always frames the image at its
    /// current size.
    /// </summary>
    private void Place(Rectangle r)
    {
        r.HorizontalAlignment = HorizontalAlignment.Stretch;
        r.VerticalAlignment = VerticalAlignment.Stretch;
    }

    /// <summary>
    /// Points on no monitor fall back to the monitor under the cursor.
    /// </summary>
    private static MonitorInfo MonitorAt(int x, int y)
    {
        foreach (var m in Screens.All()) if (m.Contains(x, y)) return m;
        return Screens.AtCursor();
    }

    private void ZoomTo(double z, POINT? anchor = null, bool live = false)
    {
        // Zoom is clamped to 0.1–8. If that leaves it unchanged, only the chip is refreshed.
        z = Math.Max(0.1, Math.Min(8, z));
        if (Math.Abs(z - _zoom) < 0.0001) { Chip($"{Math.Round(z * 100)}%"); return; }
        var r = Screens.RectOf(this); // 窗口目前的物理区域
        double l0 = r.Left + M * _scale, t0 = r.Top + M * _scale;
        // The anchor is a physical point that keeps its place on screen, by default the image
        // centre. new left = a − (a − l0) × ratio. Example: l0 100, anchor 300, zoom 1 → 1.1 gives
        // 300 − 200 × 1.1 = 80.
        POINT a = anchor ?? new POINT { X = (int)(l0 + ImgW * _scale / 2), Y = (int)(t0 + ImgH * _scale / 2) };
        double ratio = z / _zoom;
        double left = a.X - (a.X - l0) * ratio, top = a.Y - (a.Y - t0) * ratio;
        _zoom = z;
        int X = (int)Math.Round(left - M * _scale), Y = (int)Math.Round(top - M * _scale);
        // Live mode needs an earlier ApplySize to scale from; before that it falls through to a
        // full relayout.
        if (live && _layoutW > 0 && _layoutH > 0)
        {
            // 实时缩放：只用变换上屏，停下后再补一次精确重排（很多贴图缩着时不画细节更省）
            double f = ImgW / _layoutW;
            _zoomT.ScaleX = _zoomT.ScaleY = f;
            _line.StrokeThickness = 1 / f; _hover.StrokeThickness = 1.5 / f;
            // Linear scaling is used while zooming; ApplySize picks the final mode after the
            // commit.
            RenderOptions.SetBitmapScalingMode(_img, _zoom >= 2 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Linear);
            double bw = BarWidth();
            // The bar is centred under max(image, bar) width, so it sits at half the slack. Half the
            // difference between the live and laid-out slack keeps the bar centred under the
            // transformed image. When the bar is wider than both, this is 0.
            _barZoom.X = (Math.Max(ImgW, bw) - bw - (Math.Max(_layoutW, bw) - bw)) / 2;
            // The StackPanel still holds the old image height, so the bar is pushed down by the
            // growth in height.
            _barZoom.Y = ImgH - _layoutH;
            var (w1, h1) = WindowPx();
            w1 = Math.Max(w1, r.Width); h1 = Math.Max(h1, r.Height); // 收缩时别在变换途中晃窗口大小
            Screens.Place(this, X, Y, w1, h1);
            // Restarting the timer means the commit runs only after a 160 ms pause in wheel input.
            _commitTimer.Stop(); _commitTimer.Start();
        }
        else
        {
            ApplySize();
            var (wpx, hpx) = WindowPx();
            Screens.Place(this, X, Y, wpx, hpx);
        }
        // OCR marks were positioned for the old zoom, so they are dropped rather than left
        // misplaced.
        _marks.Children.Clear();
        Chip($"{Math.Round(z * 100)}%");
    }

    private void CommitZoom()
    {
        _commitTimer.Stop();
        // A commit can arrive after closing has begun or before the window has a handle, so it is
        // skipped then.
        if (_closing || Hwnd == IntPtr.Zero) return;
        ApplySize();
        var r = Screens.RectOf(this);
        var (wpx, hpx) = WindowPx();
        // The window keeps its current top-left and is only resized, and only when the exact size
        // differs from the live size.
        if (wpx != r.Width || hpx != r.Height) Screens.Place(this, r.Left, r.Top, wpx, hpx);
    }

    private double BarWidth()
    {
        // The bar width is measured once and cached. RefreshOcrBar changes its width and resets
        // _barW, so the next call measures again.
        if (_barW < 0) { _bar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); _barW = _bar.DesiredSize.Width; }
        return _barW;
    }

    private void Chip(string text)
    {
        // Shows the chip at once; the restarted timer fades it later.
        _chipText.Text = text;
        Anim.To(_chip, OpacityProperty, 1, 120);
        _chipTimer.Stop(); _chipTimer.Start();
    }

    private void SetAlpha(double a)
    {
        // Rounding to tenths removes float drift (0.7 + 0.1 becomes exactly 0.8), and the clamp
        // keeps at least 0.2. Only the card fades, so the toolbar stays readable.
        _alpha = Math.Max(0.2, Math.Min(1, Math.Round(a * 10) / 10));
        _cardHost.Opacity = _alpha;
        Chip(Lang.T($"不透明度 {Math.Round(_alpha * 100)}%", $"Opacity {Math.Round(_alpha * 100)}%"));
    }

    private void OnCardDown(object sender, MouseButtonEventArgs e)
    {
        // A double click closes the pin. DragMove throws if the left button is no longer down, and
        // that is swallowed.
        if (e.ClickCount == 2) { CloseAnimated(); return; }
        try { DragMove(); } catch { }
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        e.Handled = true;
        // Each notch zooms by 1.1 or 1/1.1 around the cursor, as a live zoom; with Ctrl held it
        // changes opacity by 0.1 instead.
        int dir = e.Delta > 0 ? 1 : -1;
        // Ctrl+滚轮调不透明度
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) SetAlpha(_alpha + dir * 0.1);
        else ZoomTo(_zoom * (dir > 0 ? 1.1 : 1 / 1.1), Screens.Cursor(), live: true);
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // ImeProcessed is mapped to the real key so shortcuts still match when an input method
        // handled the key.
        var k = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        // Ctrl+Shift+S must be tested before Ctrl+S, or Save would take it. Keys that match
        // nothing return without marking the event handled.
        if (k == Key.Escape) CloseAnimated();
        else if (ctrl && k == Key.C) Copy();
        else if (ctrl && shift && k == Key.S) SaveAs();
        else if (ctrl && k == Key.S) Save();
        else if (ctrl && (k == Key.D0 || k == Key.NumPad0)) ZoomTo(1);
        else return;
        e.Handled = true;
    }

    private void ShowBar()
    {
        // Hit testing is switched on at once, while the fade and slide wait 80 ms.
        _bar.IsHitTestVisible = true;
        Anim.To(_bar, OpacityProperty, 1, 140, Anim.Out, delayMs: 80);
        Anim.To(_barMove, TranslateTransform.YProperty, 0, 240, Anim.Out, delayMs: 80);
    }

    private void RefreshOcrBar()
    {
        var visible = Features.On("ocr") ? Visibility.Visible : Visibility.Collapsed;
        // Nothing changes if the visibility already matches, so the cached width stays valid.
        if (_ocrBarButton.Visibility == visible) return;

        _ocrBarButton.Visibility = visible;
        // Showing or hiding the button changes the toolbar width, so the cached width is cleared.
        _barW = -1;
        if (Hwnd == IntPtr.Zero || _closing) return; // 还没上屏或正在收起

        // 按钮一显一藏会改变工具条宽度，按新尺寸在原处重新摆放窗口。
        var r = Screens.RectOf(this);
        var (w, h) = WindowPx();
        Screens.Place(this, r.Left, r.Top, w, h);
    }

    private void HideBar()
    {
        // Hit testing goes off at once so the hidden toolbar can't be clicked while it fades.
        _bar.IsHitTestVisible = false;
        Anim.To(_bar, OpacityProperty, 0, 140);
        Anim.To(_barMove, TranslateTransform.YProperty, -4, 200);
    }

    private void ShowMenu()
    {
        // Entries for features that are off are null and are removed by the Where. The translate
        // hint uses the same default target language as AiTranslate.
        MenuPopup.ShowAtCursor(new[]
        {
            new MenuEntry { Text = Lang.T("复制", "Copy"), Hint = "Ctrl+C", Click = Copy },
            new MenuEntry { Text = Lang.T("保存", "Save"), Hint = "Ctrl+S", Click = Save },
            new MenuEntry { Text = Lang.T("另存为…", "Save as…"), Hint = "Ctrl+Shift+S", Click = SaveAs },
            Features.On("ocr") ? new MenuEntry { Text = Lang.T("识别文字", "Recognize text"), Click = Ocr } : null,
            Features.On("ai") ? new MenuEntry { Text = Lang.T("AI 看图", "AI: what's this?"), Hint = Lang.T("截图发给 AI", "Sends the image"), Click = AiSee } : null,
            Features.On("translate") ? new MenuEntry { Text = Lang.T("AI 翻译", "AI translate"), Hint = Languages.Name(string.IsNullOrEmpty(App.Settings.TranslateTarget) ? (Lang.Zh ? "zh-Hans" : "en") : App.Settings.TranslateTarget), Click = AiTranslate } : null,
            MenuEntry.Sep,
            new MenuEntry { Text = Lang.T("原始大小", "Actual size"), Hint = "Ctrl+0", Click = () => ZoomTo(1) },
            new MenuEntry { Text = Lang.T("不透明", "Opaque"), Check = _alpha >= 0.99, Click = () => SetAlpha(1) },
            new MenuEntry { Text = Lang.T("半透明", "Translucent"), Check = Math.Abs(_alpha - 0.6) < 0.01, Click = () => SetAlpha(0.6) },
            MenuEntry.Sep,
            new MenuEntry { Text = Lang.T("关闭", "Close"), Hint = "Esc", Click = CloseAnimated },
            new MenuEntry { Text = Lang.T("关闭所有贴图", "Close all pins"), Danger = true, Click = Pins.CloseAll }
        }.Where(m => m != null).ToArray());
    }

    /// <summary>
    /// Output.Copy reports failure with false, and a toast then asks the user to retry.
    /// </summary>
    private void Copy() { if (Output.Copy(_bmp)) ToastHost.Show(Lang.T("已复制", "Copied"), $"{_bmp.PixelWidth} × {_bmp.PixelHeight}"); else ToastHost.Show(Lang.T("复制失败", "Copy failed"), Lang.T("剪贴板被其他程序占用，稍后再试", "Another app is using the clipboard. Try again.")); }

    private void Save()
    {
        try
        {
            // A null path shows no toast. Any exception becomes a failure toast with its message.
            var path = Output.SaveSmart(_bmp, this);
            if (path != null) ToastHost.Show(Lang.T("已保存", "Saved"), System.IO.Path.GetFileName(path), action: () => Theme.OpenFolder(null, path));
        }
        catch (Exception ex) { ToastHost.Show(Lang.T("保存失败", "Save failed"), ex.Message); }
    }

    private void SaveAs()
    {
        try
        {
            // Same handling as Save, but always through Output.SaveAs.
            var path = Output.SaveAs(_bmp, this);
            if (path != null) ToastHost.Show(Lang.T("已保存", "Saved"), System.IO.Path.GetFileName(path), action: () => Theme.OpenFolder(null, path));
        }
        catch (Exception ex) { ToastHost.Show(Lang.T("保存失败", "Save failed"), ex.Message); }
    }

    private async void Ocr()
    {
        if (!Features.On("ocr")) return;   // 菜单可能在功能刚被关掉的瞬间点到
        try
        {
            // The method is async void, so every failure has to be caught here and shown as a
            // toast.
            var lines = await OcrService.RecognizeAsync(_bmp);
            _marks.Children.Clear();
            // OCR boxes are in bitmap pixels. Example: zoom 2 and scale 1.25 give k = 1.6, so X
            // 100 becomes 160 DIPs, drawn at 158 because of the −2 offset.
            double k = _zoom / _scale; // 物理像素 → 设备无关
            int i = 0;
            foreach (var line in lines)
            {
                var box = new Border
                {
                    Width = line.Box.Width * k + 4, Height = line.Box.Height * k + 2,
                    CornerRadius = new CornerRadius(3), Opacity = 0
                };
                box.SetResourceReference(Border.BackgroundProperty, "AccentMarkBrush");
                Canvas.SetLeft(box, line.Box.X * k - 2);
                Canvas.SetTop(box, line.Box.Y * k - 1);
                _marks.Children.Add(box);
                // Each box fades in 28 ms after the one before it.
                Anim.To(box, OpacityProperty, 1, 200, Anim.Out, 0, i++ * 28);
            }
            var fade = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            // Marks fade out after 2.5 s but stay in the canvas until the next Ocr or ZoomTo
            // clears them.
            fade.Tick += (_, _) => { fade.Stop(); foreach (UIElement c in _marks.Children) Anim.To(c, OpacityProperty, 0, 300); };
            fade.Start();

            // The clipboard is left untouched when no text is found.
            if (lines.Count == 0) { ToastHost.Show(Lang.T("贴图里没有识别到文字", "No text found in this pin"), kind: ToastKind.Info); return; }
            Output.CopyText(string.Join(Environment.NewLine, lines.Select(l => l.Text)));
            ToastHost.Show(Lang.T("已识别并复制", "Recognized and copied"), Lang.T($"{lines.Count} 行文字", $"{lines.Count} lines"));
        }
        catch (Exception ex) { ToastHost.Show(Lang.T("识别失败", "Recognition failed"), ex.Message); }
    }

    /// <summary>把这张贴图上的文字译了再贴一张在旁边（原图贴图不会被改掉）。</summary>
    private async void AiTranslate()
    {
        if (!Features.On("translate")) return;   // 菜单可能在功能刚被关掉的瞬间点到
        ToastHandle busy = null;
        try
        {
            // If the user is not signed in and the login does not succeed, the method returns
            // without any toast.
            if (!Cloud.SignedIn && !await LoginWindow.ShowAsync(null)) return;
            busy = ToastHost.Progress(Lang.T("正在识别并翻译…", "Recognizing and translating…"));
            var lines = await OcrService.RecognizeAsync(_bmp);
            if (lines.Count == 0) { busy.Close(); ToastHost.Show(Lang.T("贴图里没有识别到文字", "No text found in this pin"), kind: ToastKind.Info); return; }
            // 先按段落分组再发；分不出段落时按行发
            var blocks = InPlaceTranslate.Group(lines.Select(l => new TLine { Text = l.Text, X = l.Box.X, Y = l.Box.Y, W = l.Box.Width, H = l.Box.Height }));
            var text = blocks.Count > 0
                ? string.Join(Environment.NewLine, blocks.Select(b => b.Text()))
                : string.Join(Environment.NewLine, lines.Select(l => l.Text));
            var target = string.IsNullOrEmpty(App.Settings.TranslateTarget) ? (Lang.Zh ? "zh-Hans" : "en") : App.Settings.TranslateTarget;
            // The request is cancelled after 90 seconds; the resulting exception goes through
            // Cloud.Explain into the failure toast.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(90));
            var result = await Cloud.AskAsync("translate", text, cts.Token, targetLang: target);
            // The failure toast is given AiTranslate itself, so the whole step can run again from
            // it.
            if (string.IsNullOrWhiteSpace(result)) { busy.Fail(Lang.T("翻译结果是空的", "The translation came back empty"), Lang.T("再试一次通常就好", "Trying again usually works"), AiTranslate); return; }
            var img = RenderText(result);
            var r = Screens.RectOf(this);
            // The new pin's image starts 12 DIPs right of this image's right edge, top-aligned
            // with it, in physical pixels.
            int X = (int)Math.Round(r.Left + (M + ImgW + 12) * _scale), Y = (int)Math.Round(r.Top + M * _scale);
            Create(img, X, Y, true);
            Output.CopyText(result);
            busy.Done(Lang.T("翻译好了", "Translated"), Lang.T("译成" + Languages.Name(target) + "，已贴在右边并复制", "To " + Languages.Name(target) + ", pinned on the right and copied"));
        }
        catch (Exception ex)
        {
            if (busy != null) busy.Fail(Lang.T("AI 翻译失败", "AI translation failed"), Cloud.Explain(ex)); else ToastHost.Show(Lang.T("AI 翻译失败", "AI translation failed"), Cloud.Explain(ex), kind: ToastKind.Error);
        }
    }

    private async void AiSee()
    {
        if (!Features.On("ai")) return;   // 菜单可能在功能刚被关掉的瞬间点到
        ToastHandle busy = null;
        try
        {
            if (!Cloud.SignedIn && !await LoginWindow.ShowAsync(null)) return;
            // The config is fetched before VisionEnabled and VisionMaxSide are read.
            await Cloud.EnsureConfigAsync();
            if (!Cloud.VisionEnabled)
            {
                ToastHost.Show(Lang.T("看图功能暂时关闭了", "Image understanding is off for now"),
                    Lang.T("文字类的 AI 还能用", "Text AI still works"), kind: ToastKind.Warning);
                return;
            }
            busy = ToastHost.Progress(Lang.T("AI 正在看这张图…", "AI is looking at this image…"),
                VisionImage.NoticeShown ? null : Lang.T("看图会把这张截图发给 AI 处理，服务器不保存图片。", "This sends the screenshot to AI. The server does not keep the image."));
            // The privacy notice goes into the progress toast only until NoticeShown is set.
            VisionImage.NoticeShown = true;
            var src = _bmp;
            int side = Cloud.VisionMaxSide;
            // Locals are captured so the thread-pool encode does not read fields of this window.
            var img = await System.Threading.Tasks.Task.Run(() => VisionImage.Encode(src, side));
            string ocr = "";
            // OCR is optional context here: a failure leaves it empty, and it is cut to 7000
            // characters.
            try { ocr = string.Join(Environment.NewLine, (await OcrService.RecognizeAsync(_bmp)).Select(l => l.Text)); } catch { }
            if (ocr.Length > 7000) ocr = ocr[..7000];
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(120));
            var result = await Cloud.AskAsync("see", ocr, cts.Token, img: img.Base64);
            if (string.IsNullOrWhiteSpace(result))
            { busy.Fail(Lang.T("AI 没有返回内容", "AI returned nothing"), Lang.T("再试一次通常就好", "Trying again usually works"), AiSee); return; }
            var rendered = RenderText(result);
            var r = Screens.RectOf(this);
            int X = (int)Math.Round(r.Left + (M + ImgW + 12) * _scale), Y = (int)Math.Round(r.Top + M * _scale);
            Create(rendered, X, Y, true);
            Output.CopyText(result);
            busy.Done(Lang.T("看好了", "Done"), Lang.T("讲解贴在右边，也复制好了", "Pinned on the right and copied"));
        }
        catch (Exception ex)
        {
            if (busy != null) busy.Fail(Lang.T("AI 看图失败", "AI couldn't read the image"), Cloud.Explain(ex));
            else ToastHost.Show(Lang.T("AI 看图失败", "AI couldn't read the image"), Cloud.Explain(ex), kind: ToastKind.Error);
        }
    }

    public void CloseAnimated()
    {
        // Runs once; later calls return, which covers Esc, double-click and menu close arriving
        // together.
        if (_closing) return;
        _closing = true;
        _commitTimer.Stop();
        var r = Screens.RectOf(this);
        // LastClosed records the image's top-left, the inverse of the placement in
        // OnSourceInitialized.
        Pins.LastClosed = new Shot { Bitmap = _bmp, X = (int)Math.Round(r.Left + M * _scale), Y = (int)Math.Round(r.Top + M * _scale) };
        Anim.To(_cardScale, ScaleTransform.ScaleXProperty, 0.94, 190, Anim.In);
        Anim.To(_cardScale, ScaleTransform.ScaleYProperty, 0.94, 190, Anim.In);
        // The window leaves Pins.All and closes only when the 190 ms fade completes.
        Anim.To(_stack, OpacityProperty, 0, 190, Anim.In, null, 0, () => { Pins.All.Remove(this); Close(); });
    }
}
