/*
 * Runs the overlay's colour, size and brush feedback and turns the current selection into an
 * image. Colour and size changes go to the mark being edited, else the selected mark, else the
 * active tool, are saved to App.Settings, and then resync the dots, slider and brush ring. Compose
 * converts the selection to bitmap pixels using the scale _s. It copies raw backdrop pixels when
 * nothing is drawn, and otherwise renders the backdrop crop with the annotation layer on top.
 * Finish composes the image, records it as App.LastShot, ends the session and then pins, copies or
 * saves, showing the outcome in a toast. FadeOutAndClose runs its shutdown only once, because it
 * switches to Leaving mode first.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using OldSnap.Core;
using OldSnap.Pin;
using OldSnap.UI;
using Path = System.IO.Path;

namespace OldSnap.Capture;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Creates one button per palette entry. The halo ring goes in the button's Tag so SyncDots can
    /// fade it, and only the current colour's halo starts visible.
    /// </summary>
    void BuildDots()
    {
        for (int i = 0; i < Palette.Length; i++)
        {
            // Copies the loop variable so each Click handler captures its own index instead of the
            // shared counter.
            int idx = i;
            var halo = new Ellipse { Width = 20, Height = 20, Stroke = new SolidColorBrush(Palette[i]), StrokeThickness = 1.5, Opacity = i == _color ? 1 : 0 };
            var core = new Ellipse { Width = 14, Height = 14, Fill = new SolidColorBrush(Palette[i]), Stroke = new SolidColorBrush(Color.FromArgb(48, 0, 0, 0)), StrokeThickness = 1 };
            var visual = new Grid();
            visual.Children.Add(halo); visual.Children.Add(core);
            var b = new Button { Style = (Style)FindResource("DotButton"), Content = visual, Tag = halo, ToolTip = ColorName(i) };
            b.Click += (_, _) => SetColor(idx);
            Dots.Children.Add(b);
        }
    }
    /// <summary>
    /// The names follow palette order, so i must fall within these six entries.
    /// </summary>
    static string ColorName(int i) => Lang.Zh
        ? new[] { "红", "琥珀", "绿", "蓝", "白", "黑" }[i]
        : new[] { "Red", "Amber", "Green", "Blue", "White", "Black" }[i];

    void SyncDots()
    {
        // A selected mark's colour takes priority over the current colour. A colour outside the
        // palette gives -1, which leaves every halo faded.
        int want = _selMark != null ? PaletteIndex(_selMark.Color) : _color;
        for (int i = 0; i < Dots.Children.Count; i++)
            Anim.To(((Button)Dots.Children[i]).Tag as UIElement, OpacityProperty, i == want ? 1 : 0, 160);
    }
    /// <summary>
    /// Looks for an exact Color match and returns -1 when none is found.
    /// </summary>
    static int PaletteIndex(Color c)
    {
        for (int i = 0; i < Palette.Length; i++) if (Palette[i] == c) return i;
        return -1;
    }

    /// <summary>
    /// Saves the choice, then recolours the text being edited, or otherwise the selected mark,
    /// before refreshing the halos and brush ring.
    /// </summary>
    void SetColor(int idx)
    {
        _color = idx;
        App.Settings.ColorIndex = idx;
        if (_editing != null && _editingMark != null) { _editingMark.Color = Palette[idx]; RenderMark(_editingMark); }
        else if (_selMark != null) RecolorSelected(Palette[idx]);
        SyncDots();
        UpdateBrush();
    }

    /// <summary>
    /// Priority is the edited mark's type, then the selected mark's type, then the tool. With none
    /// of these it is null and the size UI does nothing.
    /// </summary>
    string SizeTarget() => _editingMark?.Type ?? _selMark?.Type ?? _tool;
    /// <summary>
    /// Uses the same priority as SizeTarget and returns 0 when there is no tool.
    /// </summary>
    double CurrentSize() => _editingMark != null ? _editingMark.Size
        : _selMark != null ? _selMark.Size
        : _tool == null ? 0 : App.Settings.SizeOf(_tool);

    void SyncSizeUi()
    {
        string t = SizeTarget();
        if (t == null) return;
        // Only indices 1 to 3 are used here, as minimum, maximum and step.
        var r = AppSettings.Ranges[t];
        // The guard is true only while these properties are assigned in code, so value changes
        // made here can be told apart from user input.
        _sliderGuard = true;
        SizeSlider.Minimum = r[1]; SizeSlider.Maximum = r[2];
        SizeSlider.SmallChange = r[3]; SizeSlider.LargeChange = r[3] * 3; SizeSlider.TickFrequency = r[3];
        SizeSlider.IsSnapToTickEnabled = true;
        SizeSlider.Value = CurrentSize();
        _sliderGuard = false;
        SizeValue.Text = SizeLabelText(t, CurrentSize());
    }
    /// <summary>
    /// Each tool gets its own label, and unknown types show plain pixels.
    /// </summary>
    static string SizeLabelText(string tool, double v) => tool switch
    {
        "mosaic" => Lang.T($"马赛克 {v:0}", $"Block {v:0}"),
        "number" => $"⌀ {v:0}px",
        "text" => Lang.T($"字号 {v:0}", $"Size {v:0}"),
        "eraser" => Lang.T($"橡皮 {v:0}", $"Eraser {v:0}"),
        _ => $"{v:0}px"
    };

    /// <summary>Applies a size to whatever is being edited, selected or drawn.
    /// Silent when nothing changes so there is no setting write or repaint on an idle wheel spin.</summary>
    void SetSize(double v, bool fromWheel)
    {
        string t = SizeTarget();
        if (t == null) return;
        var r = AppSettings.Ranges[t];
        // Snaps to the step, then clamps. For a range of 2 to 40 with step 2, v = 7.3 gives 7.3/2
        // = 3.65, which rounds to 4, giving 8.
        v = Math.Max(r[1], Math.Min(r[2], Math.Round(v / r[3]) * r[3]));
        // When nothing changes, nothing is written. A wheel spin still gets a bump pulse, so
        // hitting a limit is visible.
        if (Math.Abs(v - CurrentSize()) < 0.001) { if (fromWheel) BumpBrush(); return; }
        if (_editingMark != null) { _editingMark.Size = v; RenderMark(_editingMark); }
        else if (_selMark != null) ResizeSelected(v);
        // A stroke still being drawn also takes the new size.
        if (_drawing != null) { _drawing.Size = v; RenderMark(_drawing); }
        // Stored under t, which can be a mark's type rather than the active tool.
        App.Settings.Sizes[t] = v;
        SyncSizeUi();
        UpdateBrush();
        if (fromWheel)
        {
            // The floating value label is centred on the cursor and raised 10 px above it. When no
            // mark is selected it is raised by a further half ring diameter.
            BrushValText.Text = SizeLabelText(t, v);
            BrushVal.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var m = BrushVal.DesiredSize;
            double yOff = _selMark == null ? BrushRingSize() : 0;
            Canvas.SetLeft(BrushVal, _mouse.X - m.Width / 2);
            Canvas.SetTop(BrushVal, _mouse.Y - yOff / 2 - m.Height - 10);
            Anim.To(BrushVal, OpacityProperty, 1, 100);
            // The timer is made once and restarted on every wheel step, so the label fades 700 ms
            // after the last step.
            if (_valTimer == null)
            {
                _valTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                _valTimer.Tick += (s, e) => { _valTimer.Stop(); Fade(BrushVal, 0, 160); };
            }
            _valTimer.Stop();
            _valTimer.Start();
        }
    }

    /// <summary>
    /// Gives the ring diameter from the tool's stored size. Mosaic is doubled with a floor of 10,
    /// so size 8 gives 16. Other tools use a floor of 5, and no tool gives 6.
    /// </summary>
    double BrushRingSize()
    {
        if (_tool == null) return 6;
        double size = App.Settings.SizeOf(_tool);
        if (_tool == "mosaic") return Math.Max(10, size * 2);
        return Math.Max(5, size);
    }

    void UpdateBrush()
    {
        bool overMark = _drag == Drag.None && _mode == Mode.Edit && HitMark(_mouse) != null;
        // The ring shows only in edit mode with a non-text tool and the pointer inside the
        // selection. It stays hidden while moving or resizing, over a mark (except for the
        // eraser), and over the text boxes or a panel.
        bool show = _mode == Mode.Edit && _tool != null && _tool != "text" && _mouseInside
            && _sel.Contains(_mouse)
            && (_drag == Drag.None || _drag == Drag.Draw || _drag == Drag.Erase)
            && (!overMark || _tool == "eraser")
            && !TbBox.IsMouseOver && !SubBox.IsMouseOver && !OverPanel();
        FadeOwn(BrushRing, show ? 1 : 0, 90);
        if (_tool == null) return;

        double size = BrushRingSize();
        // Animates only when the target changes, and not while the ring's Width is still unset.
        if (Math.Abs(_brushTarget - size) > 0.01 && !double.IsNaN(BrushRing.Width))
        {
            _brushTarget = size;
            Anim.To(BrushRing, WidthProperty, size, 150, Anim.Spring);
            Anim.To(BrushRing, HeightProperty, size, 150, Anim.Spring);
            KeepAlive(220);
        }
        CornerRadius cr = new(_tool == "mosaic" ? 3 : 999);
        if (BrushRing.CornerRadius != cr) BrushRing.CornerRadius = cr;   // CornerRadius is a struct: reassigning circular↔rounded every frame is a property-changed + measure storm
        // Clamps _color before indexing the brush arrays.
        int ci = Math.Max(0, Math.Min(Palette.Length - 1, _color));
        // The number tool fills the ring with the soft palette colour. All other tools get a white
        // outline on a transparent background.
        BrushRing.Background = _tool == "number" ? PaletteSoftBrushes[ci] : Brushes.Transparent;
        BrushRing.BorderBrush = _tool == "number" ? PaletteBrushes[ci] : Brushes.White;
    }

    /// <summary>
    /// Uses a fresh transform on each call, so a repeated bump restarts at scale 1. It peaks at
    /// 1.18 at 40% of 240 ms, then settles back.
    /// </summary>
    void BumpBrush()
    {
        var st = new ScaleTransform(1, 1);
        BrushRing.RenderTransformOrigin = new Point(.5, .5);
        BrushRing.RenderTransform = st;
        var a = new DoubleAnimationUsingKeyFrames { Duration = Anim.Once(240) };
        a.KeyFrames.Add(new EasingDoubleKeyFrame(1.18, KeyTime.FromPercent(.4), Anim.Out));
        a.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(1), Anim.Out));
        st.BeginAnimation(ScaleTransform.ScaleXProperty, a);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, a);
    }

    static void Fade(UIElement el, double to, double ms)
    {
        // Skips only when the opacity is already at the target and no animation is running. A
        // running fade gets retargeted.
        if (Math.Abs(el.Opacity - to) < .001 && !DependencyPropertyHelper.GetValueSource(el, OpacityProperty).IsAnimated) return;
        Anim.To(el, OpacityProperty, to, ms);
    }

    void FadeOwn(UIElement el, double to, double ms)
    {
        // _fadeOwn remembers the last target for each element, so calling this on every mouse move
        // with the same target never restarts the fade.
        if (_fadeOwn.TryGetValue(el, out var t) && t == to) return;
        // On the first request, an element already settled at the target is recorded without
        // animating.
        if (!_fadeOwn.TryGetValue(el, out _) && Math.Abs(el.Opacity - to) < .001 && DependencyPropertyHelper.GetValueSource(el, OpacityProperty).IsAnimated == false) { _fadeOwn[el] = to; return; }
        _fadeOwn[el] = to;
        Anim.To(el, OpacityProperty, to, ms);
    }

    void BuildHandles()
    {
        string[] names = { "nw", "n", "ne", "e", "se", "s", "sw", "w" };
        Cursor[] cursors = { Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE,
                             Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE };
        // Eight handles run clockwise from the top-left, and their names in Tag identify which
        // edge or corner is dragged.
        for (int i = 0; i < 8; i++)
        {
            var knob = new Border
            {
                Width = 9, Height = 9, CornerRadius = new CornerRadius(2.5),
                Background = Brushes.White, BorderThickness = new Thickness(1.5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = new ScaleTransform(0, 0),   // grows in on reveal
                IsHitTestVisible = false
            };
            knob.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            // The 22 px transparent border is the hit area, because the 9 px knob inside does not
            // take hit tests.
            var h = new Border
            {
                Width = 22, Height = 22, Background = Brushes.Transparent, Cursor = cursors[i],
                Child = knob, Tag = names[i]
            };
            _handleEls.Add(h);
            Handles.Children.Add(h);
        }
    }

    // ---- compose & output ---------------------------------------------

    Int32Rect SelPixels()
    {
        // Converts the selection from DIPs to bitmap pixels. With _s = 1.5, X = 100.4 gives 150.6,
        // which rounds to 151.
        int x = (int)Math.Round(_sel.X * _s), y = (int)Math.Round(_sel.Y * _s);
        int w = (int)Math.Round(_sel.Width * _s), h = (int)Math.Round(_sel.Height * _s);
        x = Math.Max(0, Math.Min(_bmp.PixelWidth - 1, x));
        y = Math.Max(0, Math.Min(_bmp.PixelHeight - 1, y));
        // Clamping keeps the rect inside the bitmap and at least 1×1, so CroppedBitmap and
        // CopyPixels get a valid area.
        w = Math.Max(1, Math.Min(_bmp.PixelWidth - x, w));
        h = Math.Max(1, Math.Min(_bmp.PixelHeight - y, h));
        return new Int32Rect(x, y, w, h);
    }

    BitmapSource CropPlain()
    {
        var crop = new CroppedBitmap(_bmp, SelPixels());
        crop.Freeze();
        return crop;
    }

    BitmapSource Compose()
    {
        EndMarkDragNow();           // before reading _sel: a resize still in flight would have Compose render the crop the old selection cut
        // Pending text and an open polyline are turned into marks first, so they appear in the
        // output.
        if (_editing != null) CommitText();
        FinishPoly();
        SelectMark(null);          // don't bake the selection outline
        Int32Rect px = SelPixels();

        // The common case: a selection with nothing drawn on it.
        // The pixels are copied straight out of the backdrop instead of rendering it again.
        if (_marks.Count == 0 && _transLayer == null && _bmp.Format.BitsPerPixel == 32)
        {
            // Each row is 4 bytes per pixel. A DPI of 96 × _s keeps the image's DIP size equal to
            // the selection.
            int stride = px.Width * 4;
            byte[] pixels = new byte[stride * px.Height];
            _bmp.CopyPixels(px, pixels, stride, 0);
            var plain = BitmapSource.Create(px.Width, px.Height, 96 * _s, 96 * _s, _bmp.Format, null, pixels, stride);
            plain.Freeze();
            return plain;
        }

        var crop = new CroppedBitmap(_bmp, px);
        // Maps the pixel rect back to DIPs, the coordinate space the annotation layer is drawn in.
        double ox = px.X / _s, oy = px.Y / _s, cw = px.Width / _s, ch = px.Height / _s;

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawImage(crop, new Rect(0, 0, cw, ch));
            // Paint the annotation layer as rendered; its clip comes off while reading, then goes back on.
            if (_marks.Count > 0 || _transLayer != null)
            {
                var savedClip = Ann.Clip;
                Ann.Clip = null;
                // Refreshes layout after removing the clip so the brush reads up-to-date visuals.
                // The Viewbox then maps the region under the selection onto the output's origin.
                Ann.UpdateLayout();
                dc.DrawRectangle(new VisualBrush(Ann)
                {
                    Viewbox = new Rect(ox, oy, cw, ch), ViewboxUnits = BrushMappingMode.Absolute,
                    Viewport = new Rect(0, 0, cw, ch), ViewportUnits = BrushMappingMode.Absolute,
                    Stretch = Stretch.Fill, AlignmentX = System.Windows.Media.AlignmentX.Left, AlignmentY = System.Windows.Media.AlignmentY.Top
                }, null, new Rect(0, 0, cw, ch));
                Ann.Clip = savedClip;
            }
        }
        // Renders at the same pixel size and DPI as the fast path.
        var rtb = new RenderTargetBitmap(px.Width, px.Height, 96 * _s, 96 * _s, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    public void Finish(string kind)   // copy | save | pin
    {
        // Acts only in edit mode, and pinning also needs its feature switch.
        if (_mode != Mode.Edit || (kind == "pin" && !Features.On("pin"))) return;
        long t0 = Stopwatch.GetTimestamp();
        // Checked before Compose, since Compose commits and deselects. It is only used for the
        // timing log.
        bool hadMarks = _marks.Count > 0 || _transLayer != null || _editing != null || _drawing != null;
        BitmapSource bmp;
        try { bmp = Compose(); }
        catch (System.Exception err) { ToastHost.Show(Lang.T("合成图片失败", "Couldn't build the image"), err.Message); return; }
        Int32Rect px = SelPixels();
        PerfAsync.Log($"compose {px.Width}x{px.Height} {(hadMarks ? "with marks" : "plain")}: {Core.Gpu.Perf.Ms(t0):0.0} ms");
        // Screen position of the shot is the monitor origin plus the pixel offset.
        int sx = _mon.Bounds.X + px.X, sy = _mon.Bounds.Y + px.Y;
        App.LastShot = new Shot { Bitmap = bmp, X = sx, Y = sy };

        // Pinning skips the flash and ends the session with true.
        if (kind == "pin") { PinWindow.Create(bmp, sx, sy, true); _session.End(true); return; }

        if (Features.Effects)
            Flash.BeginAnimation(OpacityProperty, new DoubleAnimation(.85, 0, Anim.D(240)) { EasingFunction = Anim.Out });

        if (kind == "copy")
        {
            _session.End(false);
            CopyThenToast(bmp, px.Width, px.Height);
        }
        else if (kind == "save")
        {
            _session.End(false);
            // Waits 160 ms before the save dialog opens.
            if (Output.AskEachTime) Delay(160, () => SaveAsThenToast(bmp));
            else SaveThenToast(bmp);
        }
    }

    static async void CopyThenToast(BitmapSource bmp, int w, int h)
    {
        // A false result and a thrown exception both lead to the failure toast.
        bool ok = false; try { ok = await Output.CopyAsync(bmp); } catch { }
        if (ok) ToastHost.Show(Lang.T("已复制到剪贴板", "Copied to clipboard"), $"{w} × {h}");
        else ToastHost.Show(Lang.T("复制失败", "Copy failed"), Lang.T("剪贴板被其他程序占用，稍后再试", "Another app is using the clipboard. Try again."));
    }
    static async void SaveThenToast(BitmapSource bmp)
    {
        string path = null, err = null;
        try { path = await Output.SaveInBackground(bmp); } catch (System.Exception e) { err = e.Message; }
        if (path != null) ToastHost.Show(Lang.T("已保存", "Saved"), Path.GetFileName(path), () => Theme.OpenFolder(null, path));
        else ToastHost.Show(Lang.T("保存失败", "Save failed"), err);
    }
    /// <summary>
    /// A path means saved, and an error message means failed. Null with no error is treated as a
    /// cancelled dialog and falls back to the clipboard, where a failed copy shows no toast.
    /// </summary>
    static async void SaveAsThenToast(BitmapSource bmp)
    {
        string p = null, err = null;
        try { p = await Output.SaveAsInBackground(bmp); } catch (System.Exception e) { err = e.Message; }
        if (p != null) ToastHost.Show(Lang.T("已保存", "Saved"), Path.GetFileName(p), () => Theme.OpenFolder(null, p));
        else if (err != null) ToastHost.Show(Lang.T("保存失败", "Save failed"), err, null, null, 0, ToastKind.Error);
        else
        {
            // User cancelled the dialog. The clipboard copy below keeps the shot safe, so this is informational, not an error.
            bool ok = false; try { ok = await Output.CopyAsync(bmp); } catch { }
            if (ok) ToastHost.Show(Lang.T("没保存", "Not saved"), Lang.T("图已经在剪贴板里，可以直接粘贴", "It's on the clipboard, paste it anywhere"), null, null, 0, ToastKind.Info);
        }
    }

    void Delay(double ms, System.Action a)
    {
        // Each call gets its own one-shot timer, which stops before running the action.
        var t = new DispatcherTimer { Interval = Anim.T(ms) };
        t.Tick += (_, _) => { t.Stop(); a(); };
        t.Start();
    }

    public void FadeOutAndClose(bool quick)
    {
        // Mode.Leaving makes repeat calls return at once. Hooks, polling and pending AI work are
        // stopped before the fade, and the window closes only if it is not already closed.
        if (_mode == Mode.Leaving) return;
        _mode = Mode.Leaving;
        StopGuard();
        Unhook();
        _hoverPoll?.Stop();
        _releaseWatch?.Stop();
        CancelAi();
        Root.IsHitTestVisible = false;
        if (Root.IsMouseCaptured) Root.ReleaseMouseCapture();
        Anim.To(Chrome, OpacityProperty, 0, quick ? 80 : 120, Anim.Out, null, 0, () => { if (!_closed) Close(); });
    }

}
