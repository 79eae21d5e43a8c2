/*
 * Shows a small overlay toolbar for an active recording: a pill with a pulsing red dot, elapsed
 * time, a format badge and pause, stop and cancel buttons whose clicks go straight to the
 * callbacks passed in. The owner calls Show once, then feeds SetTime and SetPaused, and ends with
 * Close for a fade-out or CloseNow for an immediate teardown. Reposition places the window under
 * or above the recording region in physical pixels; if neither fits, the bar shrinks to a red dot
 * near the monitor's top-right corner. Collapse and Expand switch between those two forms.
 * Dragging the pill stops all later automatic placement.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using OldSnap.Core;
using static OldSnap.Core.Native;

namespace OldSnap.Record;

/// <summary>
/// 录制条（毛玻璃药丸，贴录制框下边缘）：计时 + 格式徽标 + 图标按钮（暂停/停止/取消）。
/// 可拖动，拖过之后不再跟随录制框定位。窗口本身排除在屏幕捕获之外。
/// 录制框上下都放不下时缩成一颗红点，鼠标移上去再展开。
/// </summary>
internal sealed class RecordBar
{
    /// <summary>
    /// Also used by Reposition, scaled by DPI, to convert between the window's outer rectangle and
    /// the visible pill's edges.
    /// </summary>
    private const double Pad = 16;   // 窗口内容四周留的边（给投影）
    /// <summary>
    /// Space between the region's frame and the pill, in DIPs. It is also the starting Y offset of
    /// _shift, so the entry animation slides the pill up by this amount.
    /// </summary>
    private const double GapDip = 10;
    private readonly Window _win;
    private readonly Int32Rect _region;
    private readonly int _frameThick;
    private readonly MonitorInfo _mon;
    private readonly Action _onPause, _onStop, _onCancel;

    private readonly Grid _root;          // 窗口内容 = 药丸（满版）+ 小红点（叠在右上角）
    private readonly Grid _pill;          // 工具条整体形态
    private readonly Border _mini;        // 变形态：一颗录制红点
    private readonly ScaleTransform _scale = new(0.86, 0.86);
    private readonly TranslateTransform _shift = new(0, GapDip);
    private readonly Ellipse _dot;
    private readonly TextBlock _time;
    private readonly System.Windows.Shapes.Path _pauseIcon;
    private readonly Button _pauseBtn;
    /// <summary>
    /// _compact is set only by Reposition. _expanded says which form is showing. _dragged is
    /// permanent once set. _closed makes every later Reposition, Collapse and Expand do nothing.
    /// </summary>
    private bool _compact, _expanded = true, _dragged, _closed, _dragging;
    private POINT _dragStart;
    private RECT _winStart;
    private DispatcherTimer? _collapseTimer;

    // 图标字形
    private static readonly Geometry PauseIcon = Frozen("M9,6.5 V17.5 M15,6.5 V17.5");
    private static readonly Geometry PlayIcon = Frozen("M8.5,6.2 L17.8,12 L8.5,17.8 Z");
    private static readonly Geometry StopIcon = Frozen(
        "M8.5,7 H15.5 A1.5,1.5 0 0 1 17,8.5 V15.5 A1.5,1.5 0 0 1 15.5,17 H8.5 A1.5,1.5 0 0 1 7,15.5 V8.5 A1.5,1.5 0 0 1 8.5,7 Z");

    /// <summary>
    /// Frozen geometries can be shared by the static icon fields across every RecordBar instance
    /// and every Path that shows them.
    /// </summary>
    private static Geometry Frozen(string data)
    {
        Geometry g = Geometry.Parse(data);
        g.Freeze();
        return g;
    }

    // 录制红
    private static readonly Color Red = Color.FromRgb(255, 77, 79);

    public RecordBar(Int32Rect region, int frameThick, MonitorInfo mon, string format,
        Action onPause, Action onStop, Action onCancel)
    {
        _region = region;
        _frameThick = frameThick;
        _mon = mon;
        _onPause = onPause;
        _onStop = onStop;
        _onCancel = onCancel;

        // FindResource throws if any of these keys is missing from the application's resources, so
        // construction depends on them being defined.
        Brush fg = (Brush)Application.Current.FindResource("GlassFg");
        Brush mut = (Brush)Application.Current.FindResource("GlassMut");
        Brush line = (Brush)Application.Current.FindResource("GlassLine");
        FontFamily mono = (FontFamily)Application.Current.FindResource("MonoFont");
        var red = new SolidColorBrush(Red);
        red.Freeze();

        // 红点灯
        _dot = new Ellipse { Width = 9, Height = 9, Fill = red, VerticalAlignment = VerticalAlignment.Center };
        _dot.Effect = new DropShadowEffect { Color = Red, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.85 };
        var dotCell = new Grid { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 2, 0) };
        dotCell.Children.Add(_dot);
        _dot.HorizontalAlignment = HorizontalAlignment.Center;

        // 计时（等宽数字）
        _time = new TextBlock
        {
            Text = "00:00", FontFamily = mono, FontSize = 13, Foreground = fg,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 1), MinWidth = 40
        };
        // Tabular digits keep every digit the same width, so the pill does not change width each
        // second as the time ticks.
        Typography.SetNumeralAlignment(_time, FontNumeralAlignment.Tabular);

        // 格式徽标（MP4/GIF）
        var badge = new Border
        {
            BorderBrush = line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
            Padding = new Thickness(5, 1, 5, 1), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Child = new TextBlock
            {
                Text = format == "gif" ? "GIF" : "MP4", FontFamily = mono, FontSize = 10.5, Foreground = mut
            }
        };

        // 分隔线
        var divider = new Border { Width = 1, Height = 16, Background = line, Margin = new Thickness(2, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };

        // 按钮（图标，无框）
        _pauseIcon = new System.Windows.Shapes.Path
        {
            Data = PauseIcon, Style = (Style)Application.Current.FindResource("IconPath")
        };
        _pauseBtn = new Button
        {
            Style = (Style)Application.Current.FindResource("BarButton"),
            Content = _pauseIcon, ToolTip = Lang.T("暂停", "Pause")
        };
        // Pausing only raises the callback. The icon, tooltip and dimming change only when the
        // owner calls SetPaused.
        _pauseBtn.Click += (_, _) => _onPause?.Invoke();

        // 停止（实心圆角方块）
        var stopIcon = new System.Windows.Shapes.Path { Data = StopIcon, Width = 24, Height = 24, Stretch = Stretch.None };
        // A resource reference, unlike the FindResource lookups, keeps following the brush if the
        // resource is replaced later.
        stopIcon.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "OnAccentBrush");
        stopIcon.LayoutTransform = new ScaleTransform(0.75, 0.75);   // 18dip 方块

        var stopBtn = new Button
        {
            Style = (Style)Application.Current.FindResource("TbPrimary"),
            Width = 30, Height = 28, Margin = new Thickness(2, 0, 2, 0),
            Content = stopIcon,
            ToolTip = Lang.T("停止并保存", "Stop and save")
        };
        stopBtn.Click += (_, _) => _onStop?.Invoke();

        // 取消（丢弃）
        var cancelBtn = new Button
        {
            Style = (Style)Application.Current.FindResource("BarButton"),
            Content = new System.Windows.Shapes.Path
            {
                Data = (Geometry)Application.Current.FindResource("I.Close"),
                Style = (Style)Application.Current.FindResource("IconPath")
            },
            ToolTip = Lang.T("取消录制（不保存）", "Cancel (discard)")
        };
        cancelBtn.Click += (_, _) => _onCancel?.Invoke();

        var strip = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        strip.Children.Add(dotCell);
        strip.Children.Add(_time);
        strip.Children.Add(badge);
        strip.Children.Add(divider);
        strip.Children.Add(_pauseBtn);
        strip.Children.Add(stopBtn);
        strip.Children.Add(cancelBtn);

        var card = new Border
        {
            Background = (Brush)Application.Current.FindResource("GlassBg"),
            BorderBrush = line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(19), Padding = new Thickness(6, 4, 5, 4), Child = strip,
            Opacity = 0,
            Cursor = System.Windows.Input.Cursors.SizeAll,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            // 收缩/变形是缩放 + 贴向录制框：出场动画和就地变形共用这同一对变换
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new TransformGroup { Children = { _scale, _shift } }
        };
        _pill = CardShadow.Wrap(card, new DropShadowEffect
        {
            BlurRadius = 22, ShadowDepth = 5, Direction = 270, Opacity = 0.45, Color = Colors.Black
        }, 19, true);
        _pill.Cursor = System.Windows.Input.Cursors.SizeAll;
        _pill.MouseLeftButtonDown += OnDragDown;
        _pill.MouseMove += OnDragMove;
        _pill.MouseLeftButtonUp += OnDragUp;
        // If capture is taken away mid-drag, OnDragUp may never run, so the drag flag is cleared
        // here instead.
        _pill.LostMouseCapture += (_, _) => _dragging = false;

        // 变形态：只剩一颗红点，叠在药丸右上角
        var miniDot = new Ellipse { Width = 10, Height = 10, Fill = red, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        // The mini dot starts invisible and not hit-testable, so its MouseEnter, which calls
        // Expand, can only fire after Collapse turns hit testing on.
        _mini = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Background = (Brush)Application.Current.FindResource("GlassBg"),
            BorderBrush = line, BorderThickness = new Thickness(1), Child = miniDot,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0), Opacity = 0, IsHitTestVisible = false,
            ToolTip = Lang.T("正在录制", "Recording"),
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = 0.4, Color = Colors.Black }
        };
        _mini.MouseEnter += (_, _) => Expand();

        _root = new Grid { Margin = new Thickness(Pad) };
        _root.Children.Add(_pill);
        _root.Children.Add(_mini);
        _win = RecordFrame.NewOverlay(_root, "OldSnap 录制");
        // Because the window sizes to its content, its size changes when the time grows to an
        // hours format. The SizeChanged handler then recentres it.
        _win.SizeToContent = SizeToContent.WidthAndHeight;
        _win.SourceInitialized += (_, _) =>
        {
            Screens.MakeNoActivate(_win, false);
            RecordFrame.ExcludeFromCapture(_win);
        };
        _win.SizeChanged += (_, _) => Reposition();
        _win.DpiChanged += (_, _) => Reposition();
        _win.MouseLeave += (_, _) =>
        {
            // Leaving the window starts the countdown to collapse only in the compact placement. A
            // full-size bar under or above the region never collapses.
            if (_compact)
            {
                _collapseTimer!.Start();
            }
        };
        // Re-entering before the tick cancels a pending collapse.
        _win.MouseEnter += (_, _) => _collapseTimer!.Stop();
        _collapseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        _collapseTimer.Tick += (_, _) =>
        {
            _collapseTimer!.Stop();
            // The check is made again at tick time because the mouse may have come back without
            // raising MouseEnter on the window.
            if (!_win.IsMouseOver)
            {
                Collapse();
            }
        };
    }

    public void Show()
    {
        // The window is shown before Reposition because Reposition returns early while the window
        // is neither loaded nor visible.
        _win.Show();
        Reposition();
        // Entry animation: opacity goes from 0, scale from 0.86 and the Y offset from GapDip, all
        // to their resting values.
        Anim.To(_pill, UIElement.OpacityProperty, 1, 200);
        Anim.To(_scale, ScaleTransform.ScaleXProperty, 1, 460, Anim.Spring);
        Anim.To(_scale, ScaleTransform.ScaleYProperty, 1, 460, Anim.Spring);
        Anim.To(_shift, TranslateTransform.YProperty, 0, 460, Anim.Spring);
        Pulse(true);
        if (_compact)
        {
            // The first collapse waits 1600 ms, so the full bar is briefly seen on entry. Expand
            // restores the usual 900 ms.
            _collapseTimer!.Interval = TimeSpan.FromMilliseconds(1600);
            _collapseTimer.Start();   // 首次显形即收一次，作为入场的反馈
        }
    }

    /// <summary>录制条所在屏的当前缩放；窗口未就绪时用显示器的缩放。</summary>
    private double ScaleNow()
    {
        try
        {
            // GetDpi can throw before the window has a presentation source, and the catch then
            // falls back to the monitor's scale.
            return VisualTreeHelper.GetDpi(_win).DpiScaleX;
        }
        catch
        {
            return _mon.Scale;   // 窗口未就绪
        }
    }

    /// <summary>条贴在录制框下边缘 10pt 处、水平居中；下方放不下就放到框上方；
    /// 上下都放不下时缩成红点，退到屏幕右上角。水平位置钳在工作区内。</summary>
    private void Reposition()
    {
        if (_closed || _dragged || (!_win.IsLoaded && !_win.IsVisible))
        {
            return;
        }
        // All positions below use the window's physical-pixel rectangle. DIP constants are
        // converted with the current scale.
        RECT f = Screens.RectOf(_win);
        int w = f.Width, h = f.Height;
        if (w <= 1 || h <= 1)
        {
            return;
        }
        double barScale = ScaleNow();
        // The window's top-left corner lies edge pixels above and to the left of the pill because
        // of Pad, so each position subtracts or adds edge.
        int edge = (int)Math.Round(Pad * barScale);   // 条内药丸离窗口边的距离（贴按当前缩放算）
        int gap = (int)Math.Round(GapDip * barScale);
        Int32Rect work = _mon.Work;
        int x = _region.X + _region.Width / 2 - w / 2;
        // Example at scale 1.5 with region Y=100, Height=400 and frameThick 2: edge=24, gap=15,
        // y=100+400+2+15-24=493. The pill's top is then at 517, which is 15 px below the frame's
        // bottom at 502.
        int y = _region.Y + _region.Height + _frameThick + gap - edge;
        // The window top at which the pill's bottom sits gap pixels above the frame's top edge.
        int above = _region.Y - _frameThick - gap - h + edge;
        // Checks that the pill's bottom, not the window's padded bottom, stays inside the work
        // area.
        if (y + h - edge <= work.Y + work.Height)
        {
            _compact = false;   // 工具条贴在框下边、且看得见：整条按钮可用
        }
        else if (above + edge >= work.Y)
        {
            y = above;
            _compact = false;
        }
        else
        {
            _compact = true;    // 下方与上方都装不下：缩成红点，退到屏幕右上角
            // Puts the pill's right edge 14 DIPs in from the monitor's right edge, and the y below
            // puts its top 14 DIPs below the monitor's top. Monitor bounds are used here, not the
            // work area.
            x = _mon.Bounds.X + _mon.Bounds.Width - w + edge - (int)Math.Round(14 * barScale);
            y = _mon.Bounds.Y - edge + (int)Math.Round(14 * barScale);
        }
        // Clamps so the pill's left and right edges stay within the work area, while the invisible
        // padding may stick out. This applies to all three placements.
        x = Math.Max(work.X - edge, Math.Min(work.X + work.Width - w + edge, x));
        Screens.Place(_win, x, y, w, h, true);
    }

    public void SetTime(TimeSpan t)
    {
        int s = (int)t.TotalSeconds;
        // Example: 75 s gives "01:15", and 3725 s gives "1:02:05", with hours unpadded. Fractions
        // of a second are dropped by the int cast.
        string text = s >= 3600 ? $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}" : $"{s / 60:00}:{s % 60:00}";
        // Assigning only on change avoids a layout pass whenever the text is the same.
        if (_time.Text != text)
        {
            _time.Text = text;
        }
    }

    public void SetPaused(bool paused)
    {
        _pauseIcon.Data = paused ? PlayIcon : PauseIcon;
        _pauseBtn.ToolTip = paused ? Lang.T("继续", "Resume") : Lang.T("暂停", "Pause");
        Anim.To(_time, UIElement.OpacityProperty, paused ? 0.55 : 1, 200);
        Pulse(!paused);
    }

    /// <summary>红灯在跳(录制中)↔ 常亮收住(暂停)。</summary>
    private void Pulse(bool on)
    {
        if (on)
        {
            var anim = new DoubleAnimation
            {
                From = 1, To = 0.25, Duration = Anim.D(800), AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            // BeginAnimation replaces any animation already running on the dot's opacity, so
            // repeated calls do not stack pulses.
            _dot.BeginAnimation(UIElement.OpacityProperty, Anim.Decor(anim));
        }
        else
        {
            Anim.To(_dot, UIElement.OpacityProperty, 0.45, 200);
        }
    }

    /// <summary>就地变形成红点：药丸淡出并缩小，红点随后淡入。</summary>
    private void Collapse()
    {
        // Collapse is allowed only in the compact placement while expanded. Repeated timer ticks
        // or a tick after Close do nothing.
        if (!_compact || !_expanded || _closed)
        {
            return;
        }
        _expanded = false;
        // Hit testing is turned off first so the fading pill cannot be clicked or dragged while it
        // disappears.
        _pill.IsHitTestVisible = false;
        Anim.To(_pill, UIElement.OpacityProperty, 0, 180, Anim.In);
        Anim.To(_scale, ScaleTransform.ScaleXProperty, 0.9, 180, Anim.In);
        Anim.To(_scale, ScaleTransform.ScaleYProperty, 0.9, 180, Anim.In);
        _mini.IsHitTestVisible = true;
        // The dot's fade-in is given a 120 ms delay, so it appears after the pill has mostly
        // faded.
        Anim.To(_mini, UIElement.OpacityProperty, 1, 220, null, null, 120);
    }

    private void Expand()
    {
        if (_expanded || _closed)
        {
            return;
        }
        _expanded = true;
        // Resets the first-show delay, so later collapses wait 900 ms after the mouse leaves.
        _collapseTimer!.Interval = TimeSpan.FromMilliseconds(900);
        _mini.IsHitTestVisible = false;
        Anim.To(_mini, UIElement.OpacityProperty, 0, 120);
        _pill.IsHitTestVisible = true;
        Anim.To(_pill, UIElement.OpacityProperty, 1, 160);
        Anim.To(_scale, ScaleTransform.ScaleXProperty, 1, 360, Anim.Spring);
        Anim.To(_scale, ScaleTransform.ScaleYProperty, 1, 360, Anim.Spring);
    }

    private void OnDragDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks already handled by the buttons inside the pill do not start a drag.
        if (e.Handled)
        {
            return;
        }
        _dragging = true;
        // Cursor and window start positions are kept in screen pixels, so each move is an offset
        // from where the drag began rather than a small per-event step.
        _dragStart = Screens.Cursor();
        _winStart = Screens.RectOf(_win);
        _pill.CaptureMouse();
        e.Handled = true;
    }

    private void OnDragMove(object sender, MouseEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }
        POINT now = Screens.Cursor();
        int dx = now.X - _dragStart.X, dy = now.Y - _dragStart.Y;
        // Movement under 3 px (|dx|+|dy|) is treated as a click. After the first real drag the
        // tolerance no longer applies.
        if (!_dragged && Math.Abs(dx) + Math.Abs(dy) < 3)
        {
            return;   // 点击容差
        }
        // Once set, Reposition returns early for the rest of this bar's life, including DPI and
        // size changes.
        _dragged = true;   // 再不跟随
        Screens.Move(_win, _winStart.Left + dx, _winStart.Top + dy);
    }

    private void OnDragUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragging)
        {
            _dragging = false;
            _pill.ReleaseMouseCapture();
        }
    }

    /// <summary>淡出关闭（这次录制结束）。</summary>
    public void Close()
    {
        if (_closed)
        {
            return;
        }
        // Setting _closed first makes any pending Reposition, Collapse or Expand do nothing during
        // the fade.
        _closed = true;
        _collapseTimer!.Stop();
        // Clearing the animation is needed because the pulse repeats forever.
        _dot.BeginAnimation(UIElement.OpacityProperty, null);
        _pill.IsHitTestVisible = false;
        _mini.IsHitTestVisible = false;
        Anim.To(_mini, UIElement.OpacityProperty, 0, 120);
        Anim.To(_scale, ScaleTransform.ScaleXProperty, 0.92, 160, Anim.In);
        Anim.To(_scale, ScaleTransform.ScaleYProperty, 0.92, 160, Anim.In);
        // The window is closed in the fade's completion callback. The catch covers the case where
        // it was already closed, for example by CloseNow during the fade.
        Anim.To(_pill, UIElement.OpacityProperty, 0, 160, Anim.In, null, 0, () =>
        {
            try
            {
                _win.Close();
            }
            catch
            {
                /* 窗口已关 */
            }
        });
    }

    public void CloseNow()
    {
        // Unlike Close, this path does not check _closed first, so it can follow Close and cut
        // short a running fade.
        _closed = true;
        // The dot's pulse repeats forever, so it is cleared here as Close clears it.
        _dot.BeginAnimation(UIElement.OpacityProperty, null);
        try
        {
            _collapseTimer?.Stop();
        }
        catch
        {
            /* 已停 */
        }
        try
        {
            _win.Close();
        }
        catch
        {
            /* 已关 */
        }
    }
}
