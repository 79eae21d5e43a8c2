/*
 * Builds the screenshot Q&A chat bubbles, the QR result chip, the recording launcher and the
 * feature-driven toolbar layout, and runs a watchdog that repairs the overlay toolbar, plus stroke
 * and fill helpers for shapes. StartGuard runs GuardTick every 200 ms at background priority. Each
 * tick checks, in order, a drag whose mouse button was released, a toolbar that is hidden, faded
 * or off-screen, windows covering it, and, once per showing, whether it renders any pixels. Every
 * fix goes through Repair, which logs the overlay state. Window units become screen pixels by
 * scaling with _s and adding the monitor origin _mon.Bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using OldSnap.Core;

namespace OldSnap.Capture;

public partial class OverlayWindow : Window
{
    // ───── screenshot Q&A ────────────────────────────────────────────────

    private TextBox Bubble(string role, string text, BitmapSource? thumb = null)
    {
        // Anything other than "user" is drawn as a reply bubble. The TextBox is returned so the
        // caller can write into it after the bubble is shown.
        var user = role == "user";
        var tb = new TextBox { Text = text, IsReadOnly = true,
                               Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                               Padding = new Thickness(0), TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
                               SelectionBrush = (Brush)FindResource("AccentBrush"), Cursor = Cursors.IBeam };
        // A resource reference rather than a fixed brush, so the text follows a theme swap of
        // TbFg.
        tb.SetResourceReference(Control.ForegroundProperty, "TbFg");
        FastTextCopy(tb);

        UIElement content = tb;
        if (thumb != null)
        {
            // The thumbnail is 22 high and its width keeps the image aspect, clamped to 14..44.
            // For example, 1920x1080 gives 22*1.78 ≈ 39, 100x400 gives 5.5 and is raised to 14,
            // and 1000x100 gives 220 and is capped at 44. Math.Max(1, …) avoids dividing by zero
            // for an empty image.
            var pic = new Border { CornerRadius = new CornerRadius(4), Height = 22,
                                   Width = Math.Max(14, Math.Min(44, 22.0 * thumb.PixelWidth / Math.Max(1, thumb.PixelHeight))),
                                   Background = new ImageBrush(thumb) { Stretch = Stretch.UniformToFill },
                                   Margin = new Thickness(0, 0, 6, 0) };
            pic.SetResourceReference(Border.BorderBrushProperty, "TbLine");
            pic.BorderThickness = new Thickness(1);
            var note = new TextBlock { Text = Lang.T("已附带截图", "Screenshot attached"), FontSize = 10.5,
                                       VerticalAlignment = VerticalAlignment.Center };
            note.SetResourceReference(TextBlock.ForegroundProperty, "TbMut");
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            head.Children.Add(pic);
            head.Children.Add(note);
            var stack = new StackPanel();
            stack.Children.Add(head);
            stack.Children.Add(tb);
            content = stack;
        }

        // User bubbles sit right-aligned, 40 in from the left, on the accent background. Replies
        // stretch the full width with no background. Each bubble starts invisible and 6 units low,
        // and is animated into place below.
        var bubble = new Border { Child = content, CornerRadius = new CornerRadius(10),
                                  Padding = user ? new Thickness(10, 7, 10, 8) : new Thickness(0, 4, 0, 4),
                                  Margin = new Thickness(user ? 40 : 0, 4, 0, 6),
                                  HorizontalAlignment = user ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
                                  Opacity = 0, RenderTransform = new TranslateTransform(0, 6) };
        if (user) bubble.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
        AiMsgs.Children.Add(bubble);
        Anim.To(bubble, OpacityProperty, 1, 180);
        Anim.To((TranslateTransform)bubble.RenderTransform, TranslateTransform.YProperty, 0, 260, Anim.Out);
        // Keeps the newest message in view after each append.
        AiScroll.ScrollToEnd();
        return tb;
    }

    /// <summary>
    /// Animates a placeholder by cycling 1, 2, 3 and then 0 dots every 320 ms. The timer never
    /// stops itself, so the caller must stop the returned timer before writing the real answer into
    /// target.
    /// </summary>
    private DispatcherTimer Thinking(TextBox target)
    {
        var n = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
        timer.Tick += (_, _) =>
        {
            n = (n + 1) % 4;
            target.Text = Lang.T("思考中", "Thinking") + new string('·', n);
        };
        timer.Start();
        return timer;
    }

    private void AddCopy(TextBox answer)
    {
        var copy = new Button { Style = (Style)FindResource("ChipButton"), Content = Lang.T("复制", "Copy"),
                                Margin = new Thickness(0, 0, 0, 4), HorizontalAlignment = HorizontalAlignment.Left,
                                Padding = new Thickness(9, 3, 9, 3) };
        copy.Click += (_, _) =>
        {
            if (Output.CopyText(answer.Text))
                UI.ToastHost.Show(Lang.T("已复制", "Copied"), null, null, null, 0, UI.ToastKind.Auto);
        };
        // Looks up the answer's direct parent in the message list and places the button right
        // after it, under that message.
        var at = AiMsgs.Children.IndexOf((UIElement)answer.Parent);
        AiMsgs.Children.Insert(at + 1, copy);
    }

    // ───── QR chip ───────────────────────────────────────────────────────

    private void ScheduleQr()
    {
        // The timer is created once, so the Tick handler is attached only once however often this
        // runs.
        if (_qrTimer == null)
        {
            _qrTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _qrTimer.Tick += (_, _) => { _qrTimer.Stop(); RunQrDetect(); };
        }
        // Debounce. Each call hides the current chip and restarts the 350 ms wait, so detection
        // runs only once the selection has been still that long, and only in Edit mode.
        HideQr();
        _qrTimer.Stop();
        if (_mode == Mode.Edit) _qrTimer.Start();
    }

    private void HideQr()
    {
        // Without this guard, repeated calls would restart the fade.
        if (!_qrShown) return;
        _qrShown = false;
        // Disables hits at once, so a chip that is still fading out can't be clicked.
        QrChip.IsHitTestVisible = false;
        Fade(QrChip, 0, 120);
    }

    private void OnQrOpen(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_qrText)) return;
        Cloud.OpenUrl(_qrText);
        // Opening the decoded link also ends the capture session.
        _session.End(false);
    }

    private void OnQrCopy(object sender, RoutedEventArgs e)
    {
        // The toast preview is cut to the first 60 characters plus an ellipsis. The full text
        // still goes to the clipboard.
        if (Output.CopyText(_qrText))
            UI.ToastHost.Show(Lang.T("已复制二维码内容", "QR content copied"),
                              _qrText.Length > 60 ? _qrText[..60] + "…" : _qrText, null, null, 0, UI.ToastKind.Auto);
    }

    // ───── recording ─────────────────────────────────────────────────────

    private void AskRecord()
    {
        // The menu ticks the format saved last time, and picking either entry saves it as the new
        // default.
        if (_mode != Mode.Edit || !Features.On("record")) return;
        var current = App.Settings.RecordFormat;
        UI.MenuPopup.ShowAtCursor(new[]
        {
            new UI.MenuEntry { Text = Lang.T("录制 MP4", "Record MP4"), Hint = Lang.T("清晰，体积小", "Sharp, small file"),
                               Check = current == "mp4", Click = () => StartRecording("mp4") },
            new UI.MenuEntry { Text = Lang.T("录制 GIF", "Record GIF"), Hint = Lang.T("聊天里直接播放", "Plays inline in chats"),
                               Check = current == "gif", Click = () => StartRecording("gif") },
        });
    }

    private void StartRecording(string format)
    {
        // Checked again because the menu click comes later, after the mode or feature may have
        // changed.
        if (_mode != Mode.Edit || !Features.On("record")) return;
        var px = SelPixels();
        // The selection's pixel rectangle is relative to the monitor. Adding the monitor origin
        // turns it into screen coordinates for the recorder. It is read before the session ends.
        var region = new Int32Rect(_mon.Bounds.X + px.X, _mon.Bounds.Y + px.Y, px.Width, px.Height);
        App.Settings.RecordFormat = format;
        // The session ends first, and the recorder starts 170 ms afterwards with the region
        // captured above.
        _session.End(true);
        Delay(170, () => OldSnap.Record.Recorder.Start(region, format));
    }

    // ───── feature toggles ───────────────────────────────────────────────

    private void ApplyFeatures()
    {
        // A separator shows only between two visible groups.
        FrameworkElement? pendingSep = null;
        // Example: [A on, sep1, B off, sep2, C on]. A sets toolBefore, sep1 becomes pending, B
        // stays hidden, sep2 is skipped because no tool came right before it, and C reveals sep1,
        // giving A | C. Leading and trailing separators stay collapsed.
        var toolBefore = false;
        foreach (UIElement child in TbRow.Children)
        {
            if (child is not FrameworkElement el) continue;
            if (IsToolbarSeparator(el))
            {
                el.Visibility = Visibility.Collapsed;
                if (toolBefore) { pendingSep = el; toolBefore = false; }
            }
            else
            {
                var on = Features.On(el.Tag as string);
                el.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                if (on)
                {
                    if (pendingSep != null) { pendingSep.Visibility = Visibility.Visible; pendingSep = null; }
                    toolBefore = true;
                }
            }
        }
        // The OCR panel's AI button follows the "ai" feature separately from the toolbar.
        OcrAiBtn.Visibility = Features.On("ai") ? Visibility.Visible : Visibility.Collapsed;

        var effects = Features.Effects;
        foreach (var shadow in new UIElement[] { TbShadow, SubShadow, OcrShadow, AiShadow })
            shadow.Visibility = effects ? Visibility.Visible : Visibility.Collapsed;
        // With effects off, shadows are hidden and each blur backdrop gets one frozen solid brush,
        // light or dark per LightToolbar, in its place.
        if (!effects)
        {
            var solid = new SolidColorBrush(App.Settings.LightToolbar ? Color.FromRgb(250, 250, 251) : Color.FromRgb(26, 28, 31));
            solid.Freeze();
            foreach (var blur in new Rectangle[] { TbBlur, SubBlur, OcrBlur, AiBlur })
                blur.Fill = solid;
        }
    }

    /// <summary>
    /// A separator is a 1-wide Border with no Tag. Tool elements carry their feature name in Tag,
    /// which ApplyFeatures passes to Features.On.
    /// </summary>
    private static bool IsToolbarSeparator(FrameworkElement el) =>
        el is Border b && b.Width == 1 && b.Tag == null;

    /// <summary>
    /// Maps a shortcut key to the feature that gates it. Unmapped keys give null.
    /// </summary>
    private static string? FeatureOfKey(Key key) => key switch
    {
        Key.R => "rect",
        Key.E => "ellipse",
        Key.A => "arrow",
        Key.P => "pen",
        Key.H => "hl",
        Key.N => "number",
        Key.T => "text",
        Key.M => "mosaic",
        Key.L => "poly",
        Key.X => "eraser",
        Key.O => "ocr",
        Key.Y => "translate",
        Key.I => "ai",
        Key.V => "record",
        Key.S => "scroll",
        Key.B => "redact",
        Key.F => "pin",
        _ => null,
    };

    // ───── toolbar watchdog ──────────────────────────────────────────────

    private void StartGuard()
    {
        if (_guard == null)
        {
            // Background priority lets input and rendering run ahead of the checks.
            _guard = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
            _guard.Tick += (_, _) => GuardTick();
        }
        // Each start clears the drag-release count. Stop then Start restarts the 200 ms interval
        // from now.
        _guardUpTicks = 0;
        _guard.Stop();
        _guard.Start();
    }

    private void StopGuard() => _guard?.Stop();

    private void GuardTick()
    {
        // Once the overlay is closed or leaving, the timer shuts itself off. Hidden or inactive
        // overlays are only skipped, so checks resume later.
        if (_closed || _mode == Mode.Leaving) { StopGuard(); return; }
        if (!IsVisible || _mode == Mode.Inactive) return;
        try
        {
            if (_drag != default)
            {
                // SM_SWAPBUTTON decides whether the primary button is VK_RBUTTON or VK_LBUTTON.
                var button = Native.GetSystemMetrics(Native.SM_SWAPBUTTON) != 0 ? Native.VK_RBUTTON : Native.VK_LBUTTON;
                // The high bit 0x8000 of GetAsyncKeyState means the button is down right now.
                // While it is held, the drag is genuine.
                if ((Native.GetAsyncKeyState(button) & 0x8000) != 0) { _guardUpTicks = 0; return; }
                // The button must read up on two ticks in a row (about 400 ms) before the drag
                // counts as stuck.
                if (++_guardUpTicks < 2) return;
                _guardUpTicks = 0;
                Repair("drag stuck");
                var p = Screens.Cursor();
                // Converts the cursor from screen pixels to window units. Example: a monitor at
                // X=1920, a cursor at 2220 and _s=1.5 give (2220-1920)/1.5 = 200.
                RecoverReleasedDrag(new Point((p.X - _mon.Bounds.X) / _s, (p.Y - _mon.Bounds.Y) / _s));
                return;
            }
            _guardUpTicks = 0;
            if (_mode != Mode.Edit) return;
            // In Edit mode the toolbar should be shown. Once it is dimmed on purpose, the later
            // visibility and position checks are skipped.
            if (!_tbShown) { Repair("toolbar not shown"); ShowToolbar(); return; }
            if (_tbDimmed) return;

            // A fade in progress counts as healthy, so the guard does not fight a running opacity
            // animation.
            var fading = DependencyPropertyHelper.GetValueSource(TbBox, OpacityProperty).IsAnimated
                         && TbBox.Opacity > 0.01 && TbBox.Opacity < 0.99;
            if (TbBox.Visibility != Visibility.Visible || !fading && TbBox.Opacity < 0.9)
            {
                Repair("toolbar invisible");
                TbBox.Visibility = Visibility.Visible;
                Anim.Set(TbBox, OpacityProperty, 1);
                Anim.Set(TbShadow, OpacityProperty, 1);
                // Children of TbRow are reset to full opacity except Borders, which include the
                // separators.
                foreach (var el in TbRow.Children.OfType<FrameworkElement>())
                    if (el is not Border) Anim.Set(el, OpacityProperty, 1);
                TbBox.IsHitTestVisible = true;
                return;
            }

            var x = Canvas.GetLeft(TbBox);
            var y = Canvas.GetTop(TbBox);
            var w = TbBox.ActualWidth;
            var h = TbBox.ActualHeight;
            // Off-screen means a zero size, an unset position, or less than 16 units left on
            // screen at any edge. It is only acted on when _tbCur equals _tbTarget, so a toolbar
            // still moving to its target is left alone.
            if ((w < 1 || h < 1 || double.IsNaN(x) || double.IsNaN(y) || x + w < 16 || y + h < 16 || x > _W - 16 || y > _H - 16)
                && _tbCur == _tbTarget)
            {
                Repair("toolbar off-screen");
                // Forces a layout pass so PlaceToolbar sees current sizes.
                TbBox.UpdateLayout();
                PlaceToolbar(true);
                _tbCur = _tbTarget;
                PositionPanels();
                return;
            }

            // The cover scan runs on every third tick, about every 600 ms.
            if (++_coverTick % 3 == 0) CheckCovered(x, y, w, h);
            // The offscreen render test runs once per showing, at least 500 ms after it;
            // GuardToolbarShown re-arms it.
            if (!_renderChecked && Environment.TickCount64 - _tbShownAt > 500)
            {
                _renderChecked = true;
                CheckRendersOffscreen();
            }
        }
        catch (Exception ex)
        {
            // One failed tick is only logged, so the timer keeps running. Logging failures are
            // swallowed too.
            try { Core.Gpu.Perf.Log("overlay guard error: " + ex.Message); } catch { }
        }
    }

    private void GuardToolbarShown()
    {
        // Called whenever the toolbar is shown, so the render test restarts its 500 ms wait.
        _tbShownAt = Environment.TickCount64;
        _renderChecked = false;
    }

    /// Walks the windows above the overlay and raises it again if one covers the toolbar.
    private void CheckCovered(double x, double y, double w, double h)
    {
        // Without a window handle there is no z-order to walk.
        var hwnd = Screens.Hwnd(this);
        if (hwnd == IntPtr.Zero) return;
        // Toolbar bounds in screen pixels, in the same space as GetWindowRect.
        var left = _mon.Bounds.X + (int)(x * _s);
        var top = _mon.Bounds.Y + (int)(y * _s);
        var right = left + (int)(w * _s);
        var bottom = top + (int)(h * _s);
        var ownPid = (uint)Environment.ProcessId;
        var covers = new List<string>();
        var n = 0;
        // GW_HWNDPREV steps up the z-order; GW_OWNER / GA_ROOTOWNER skip our own popups.
        for (var other = GetWindow(hwnd, 3u); other != IntPtr.Zero && n < 400; other = GetWindow(other, 3u), n++)
        {
            // Skips hidden windows and windows owned by or rooted at the overlay, such as its own
            // popups.
            if (!Native.IsWindowVisible(other) || GetWindow(other, 4u) == hwnd || Native.GetAncestor(other, 3u) == hwnd) continue;
            try
            {
                // DWM-cloaked windows report a rectangle but are not drawn, so they cannot cover
                // the toolbar. A failed DWM call just falls through to the overlap test.
                if (Native.DwmGetWindowAttribute(other, DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0) continue;
            }
            catch { }
            // Strict overlap test. Windows that only touch an edge do not count.
            if (Native.GetWindowRect(other, out var r) && r.Right > left && r.Left < right && r.Bottom > top && r.Top < bottom)
            {
                var exStyle = Native.GetWindowLong(other, -20);   // GWL_EXSTYLE
                var cls = new StringBuilder(128);
                Native.GetClassName(other, cls, cls.Capacity);
                Native.GetWindowThreadProcessId(other, out var pid);
                var owner = pid == ownPid ? "OldSnap" : ProcName(pid);
                covers.Add($"{owner}:{cls}:{r.Left},{r.Top},{r.Width}x{r.Height}:ex={exStyle:X}");
                // Each covering window is logged once. The set stops growing at 256 handles.
                if (_coverLogged.Count < 256 && _coverLogged.Add(other))
                {
                    var line = $"overlay: toolbar covered by {owner} [{cls}] {r.Left},{r.Top} {r.Width}x{r.Height} ex={exStyle:X}";
                    try { Core.Gpu.Perf.Log(line); } catch { }
                    try { CrashReporter.Breadcrumb(line); } catch { }
                }
            }
        }
        if (covers.Count == 0) return;
        // Raises at most once per second, so two topmost windows can't trade places on every tick.
        if (Environment.TickCount64 - _lastRaise < 1000) return;
        _lastRaise = Environment.TickCount64;
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0, 0x13u);   // NOSIZE | NOMOVE | NOACTIVATE
    }

    private static string ProcName(uint pid)
    {
        try
        {
            // Falls back to "pid" plus the number when the process has exited or can't be opened.
            using var proc = System.Diagnostics.Process.GetProcessById((int)pid);
            return proc.ProcessName;
        }
        catch
        {
            return "pid" + pid;
        }
    }

    /// Renders the toolbar into a bitmap to catch a composition that draws nothing.
    private void CheckRendersOffscreen()
    {
        try
        {
            var w = (int)Math.Ceiling(TbBox.ActualWidth);
            var h = (int)Math.Ceiling(TbBox.ActualHeight);
            if (w < 4 || h < 4) return;
            // At 96 DPI one unit is one pixel, so the bitmap matches ActualWidth and ActualHeight.
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            var brush = new VisualBrush(TbBox) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
                dc.DrawRectangle(brush, null, new Rect(0, 0, w, h));
            bmp.Render(dv);
            var px = new byte[w * h * 4];
            bmp.CopyPixels(px, w * 4, 0);
            var opaque = 0;
            // In Pbgra32 each pixel takes 4 bytes and alpha is the fourth, so i starts at 3. Alpha
            // above 40 counts as drawn.
            for (var i = 3; i < px.Length; i += 4)
                if (px[i] > 40) opaque++;
            var share = (double)opaque / (w * h);
            // Example: a 200x40 toolbar has 8000 pixels, and 2000 drawn pixels give 25%, below
            // 30%, so it is logged as a repair. RenderCapability.Tier keeps the tier in its high
            // word, hence >> 16.
            if (share < 0.3)
                Repair($"toolbar renders empty offscreen ({share:P0} opaque, tier {RenderCapability.Tier >> 16})");
            else if (Core.Gpu.Perf.FilePath != null)
                Core.Gpu.Perf.Log($"overlay: toolbar offscreen ok ({share:P0} opaque) op={TbBox.Opacity:0.00}");
        }
        catch (Exception ex)
        {
            try { Core.Gpu.Perf.Log("overlay offscreen check failed: " + ex.Message); } catch { }
        }
    }

    private void Repair(string what)
    {
        _guardRepairs++;
        // The count keeps rising, but only the first 20 repairs are logged and breadcrumbed.
        if (_guardRepairs > 20) return;
        var line = $"overlay repair: {what} · mode={_mode} drag={_drag} tbShown={_tbShown} dim={_tbDimmed} "
                 + $"op={TbBox.Opacity:0.00} vis={TbBox.Visibility} size={TbBox.ActualWidth:0}x{TbBox.ActualHeight:0} "
                 + $"pos={Canvas.GetLeft(TbBox):0},{Canvas.GetTop(TbBox):0} sel={_sel.X:0},{_sel.Y:0},{_sel.Width:0}x{_sel.Height:0} win={_W:0}x{_H:0} primary={_primary}";
        try { Core.Gpu.Perf.Log(line); } catch { }
        try { CrashReporter.Breadcrumb(line); } catch { }
    }

    // ───── stroke & fill helpers ─────────────────────────────────────────

    private static DoubleCollection? DashArray(int dash) => dash switch
    {
        1 => DashDashed,
        2 => DashDotted,
        3 => DashDashDot,
        _ => null,
    };

    /// <summary>
    /// One frozen brush per colour, kept in the static BrushCache for the process lifetime.
    /// Freezing lets the same instance be shared by every shape.
    /// </summary>
    private static SolidColorBrush BrushOf(Color c)
    {
        if (!BrushCache.TryGetValue(c, out var brush))
        {
            brush = new SolidColorBrush(c);
            brush.Freeze();
            BrushCache[c] = brush;
        }
        return brush;
    }

    private static void ApplyDash(Shape s, int dash)
    {
        s.StrokeDashArray = DashArray(dash);
        // Round caps go to dotted (2) and dash-dot (3). Plain dashes (1) and solid lines keep flat
        // ends.
        s.StrokeDashCap = dash >= 2 ? PenLineCap.Round : PenLineCap.Flat;
    }

    /// <summary>
    /// 0 means no fill, 1 a translucent fill from Anim.WithAlpha(c, 0.28), and any other value the
    /// solid colour.
    /// </summary>
    private static Brush? FillBrush(Color c, int fill) => fill switch
    {
        0 => null,
        1 => BrushOf(Anim.WithAlpha(c, 0.28)),
        _ => BrushOf(c),
    };

    /// <summary>
    /// Picks dark or white text from the colour's weighted luminance. Yellow (255,255,0) gives
    /// about 0.886, above 0.62, so dark text. Blue (0,0,255) gives 0.114, so white.
    /// </summary>
    private static Color Contrast(Color c) =>
        (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255 > 0.62 ? Color.FromRgb(26, 28, 30) : Colors.White;
}
