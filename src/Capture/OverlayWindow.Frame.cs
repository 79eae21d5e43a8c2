/*
 * Drives one monitor's capture overlay: it wires the window's brushes, transforms, panel handlers
 * and input events, then runs a per-frame loop that redraws the selection, dim mask, size tag,
 * panels and magnifier. Coordinates are kept in local DIPs and converted to the monitor's physical
 * pixels through the scale factor _s. Mouse moves are only recorded on arrival and processed once
 * per rendered frame through FlushMove. OnFrame is hooked to CompositionTarget.Rendering by Kick
 * only while something is moving, and it unhooks itself once the selection, the toolbar and any
 * KeepAlive deadline have settled. The hover target comes from the session finder's chain at the
 * cursor, and a background timer re-queries it whenever the finder's version changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using OldSnap.Core;

namespace OldSnap.Capture
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// InitializeComponent has to run first because every later line touches named elements.
        /// The color index is clamped into the palette, so with 8 entries a stored 99 becomes 7 and
        /// -3 becomes 0.
        /// </summary>
        private void Construct()
        {
            InitializeComponent();
            _color = Math.Max(0, Math.Min(Palette.Length - 1, App.Settings.ColorIndex));
            // Keys set on the window's own Resources take precedence for lookups from inside this
            // window, so the light toolbar replaces these five brushes only for this overlay.
            if (App.Settings.LightToolbar)
            {
                Resources["TbBg"] = new SolidColorBrush(Color.FromArgb(200, 250, 250, 251));
                Resources["TbFg"] = new SolidColorBrush(Color.FromRgb(27, 30, 33));
                Resources["TbMut"] = new SolidColorBrush(Color.FromRgb(106, 113, 119));
                Resources["TbLine"] = new SolidColorBrush(Color.FromArgb(22, 0, 0, 0));
                Resources["TbHover"] = new SolidColorBrush(Color.FromArgb(16, 0, 0, 0));
            }
            MagGrid.Fill = PixelGridBrush();
            _magSwBrush = new SolidColorBrush(Colors.Black);
            MagSw.Background = _magSwBrush;
            // The scan gradient runs top to bottom at 90 degrees: fully transparent accent at the
            // start, 22% alpha at 0.96, and full accent at the very end.
            Color color = (Color)Application.Current.Resources["AccentColor"];
            Scan.Fill = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Anim.WithAlpha(color, 0.0), 0.0),
                new GradientStop(Anim.WithAlpha(color, 0.22), 0.96),
                new GradientStop(color, 1.0)
            }, 90.0);
            // Each toolbar child gets its own TranslateTransform so it can be offset on its own.
            // Toggle buttons with a string Tag are indexed by that tag, and a later duplicate tag
            // overwrites the earlier button.
            foreach (FrameworkElement item in TbRow.Children.OfType<FrameworkElement>())
            {
                item.RenderTransform = new TranslateTransform();
                if (item is ToggleButton toggle && item.Tag is string key)
                {
                    _toolButtons[key] = toggle;
                }
            }
            // The toolbar starts at 96% scale and 8 DIP up, scaled from its top-right corner. The
            // sub panel starts 6 DIP up and the OCR panel 8 DIP left.
            TbBox.RenderTransformOrigin = new Point(1.0, 0.0);
            TbBox.RenderTransform = new TransformGroup
            {
                Children = 
                {
                    new ScaleTransform(0.96, 0.96),
                    new TranslateTransform(0.0, -8.0)
                }
            };
            SubBox.RenderTransform = new TranslateTransform(0.0, -6.0);
            OcrBox.RenderTransform = new TranslateTransform(-8.0, 0.0);
            BuildHandles();
            BuildDots();
            // While _sliderGuard is set, slider changes are ignored, so only changes made with the
            // guard clear reach SetSize.
            SizeSlider.ValueChanged += delegate(object _, RoutedPropertyChangedEventArgs<double> e)
            {
                if (!_sliderGuard)
                {
                    SetSize(e.NewValue, false);
                }
            };
            InitAi();
            // The rounded clip is built from the element's actual size, so it has to be rebuilt on
            // every resize. The toolbar is re-placed only while shown, and the flag is true when
            // the previous width was under 1, which is the first real layout.
            TbBox.SizeChanged += delegate(object _, SizeChangedEventArgs e)
            {
                RoundClip(TbBox, 12.0);
                if (_tbShown)
                {
                    PlaceToolbar(e.PreviousSize.Width < 1.0);
                }
                Kick();
            };
            SubBox.SizeChanged += delegate
            {
                RoundClip(SubBox, 10.0);
                Kick();
            };
            OcrBox.SizeChanged += delegate
            {
                RoundClip(OcrBox, 12.0);
                Kick();
            };
            Mag.SizeChanged += delegate
            {
                RoundClip(Mag, 12.0);
            };
            // Marks the cached SizeTag measurement stale so the next RenderSelection measures it
            // again.
            SizeTag.SizeChanged += delegate
            {
                _sizeTagDirty = true;
                Kick();
            };
            // Marking left clicks handled stops the bubbling event at these panels, so handlers on
            // their ancestors do not see the click.
            FrameworkElement[] panels = new FrameworkElement[] { TbBox, SubBox, OcrBox };
            foreach (FrameworkElement panel in panels)
            {
                panel.MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e)
                {
                    e.Handled = true;
                };
            }
            SourceInitialized += OnSourceInitialized;
            Loaded += OnLoaded;
            // A DPI change alters the DIP size of the monitor, so the scale, the layout and a
            // forced redraw all have to follow.
            DpiChanged += delegate(object _, DpiChangedEventArgs e)
            {
                _s = e.NewDpi.DpiScaleX;
                Layout();
                Kick();
            };
            Root.MouseMove += OnMouseMove;
            Root.MouseLeftButtonDown += OnMouseDown;
            Root.MouseLeftButtonUp += OnMouseUp;
            // A capture loss on Root in the middle of a drag ends that drag at the last known
            // mouse position. Losses caused by this code's own release, by closing, or by leaving
            // are ignored.
            Root.LostMouseCapture += delegate(object s, MouseEventArgs e)
            {
                if (e.OriginalSource == Root && _drag != Drag.None && !_releasingCapture && !_closed && _mode != Mode.Leaving)
                {
                    EndDrag(_mouse);
                }
            };
            // A right click that is not over a panel is consumed and steps back.
            Root.MouseRightButtonUp += delegate(object _, MouseButtonEventArgs e)
            {
                if (!OverPanel())
                {
                    e.Handled = true;
                    Back(true);
                }
            };
            Root.MouseWheel += OnWheel;
            Root.MouseLeave += delegate
            {
                FlushMove();
                _mouseInside = false;
                if (_drag == Drag.None)
                {
                    FadeOwn(Mag, 0.0, 90.0);
                    FadeOwn(BrushRing, 0.0, 90.0);
                }
            };
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                _session.RouteKey(e, this);
            };
            // Closed sets _closed first, so any callbacks still queued bail out, then stops the
            // release watch, frame hook, hover poll, guard and AI work.
            Closed += delegate
            {
                _closed = true;
                _releaseWatch?.Stop();
                Unhook();
                _hoverPoll?.Stop();
                StopGuard();
                CancelAi();
            };
        }

        /// <summary>
        /// Runs once the HWND exists: it applies tool-window styling, covers the monitor's physical
        /// bounds, and installs WndProc as a message hook.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            Screens.MakeToolWindow(this);
            Screens.Place(this, _mon.Bounds.X, _mon.Bounds.Y, _mon.Bounds.Width, _mon.Bounds.Height, fill: true);
            HwndSource.FromHwnd(Screens.Hwnd(this))?.AddHook(WndProc);
        }

        /// <summary>
        /// For message 736 the window is re-placed over its monitor asynchronously at Send
        /// priority, unless it has closed by then. handled is never set, so every message still
        /// reaches normal processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == 736)
            {
                Dispatcher.BeginInvoke((Action)delegate
                {
                    if (!_closed)
                    {
                        Screens.Place(this, _mon.Bounds.X, _mon.Bounds.Y, _mon.Bounds.Width, _mon.Bounds.Height, fill: true);
                    }
                }, DispatcherPriority.Send);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Width and Height are the monitor size in DIPs, so 2560 physical pixels at scale 1.25
        /// become 2048. The four dim rectangles fade to the configured opacity over 70 ms. Only the
        /// primary overlay takes activation and keyboard focus.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _live = _session != null;
            _s = VisualTreeHelper.GetDpi(this).DpiScaleX;
            Width = _mon.Bounds.Width / _s;
            Height = _mon.Bounds.Height / _s;
            Screens.Place(this, _mon.Bounds.X, _mon.Bounds.Y, _mon.Bounds.Width, _mon.Bounds.Height, fill: true);
            Layout();
            Rectangle[] dim = new Rectangle[] { DimT, DimB, DimL, DimR };
            foreach (Rectangle el in dim)
            {
                Anim.To(el, UIElement.OpacityProperty, App.Settings.Dim, 70.0, Anim.Out, 0.0);
            }
            Kick();
            StartHoverPoll();
            if (_primary)
            {
                Activate();
                Native.SetForegroundWindow(Screens.Hwnd(this));
                Focus();
                Keyboard.Focus(this);
            }
            Native.POINT cur = Screens.Cursor();
            // If the cursor already sits on this monitor, hover is seeded immediately. _disp is
            // set to _target so the first frame shows the target without easing in from empty.
            if (_mon.Contains(cur.X, cur.Y))
            {
                _mouseInside = true;
                _mouse = new Point((cur.X - _mon.Bounds.X) / _s, (cur.Y - _mon.Bounds.Y) / _s);
                _lastMouse = _mouse;
                UpdateHover();
                _disp = _target;
                UpdateMag();
            }
        }

        /// <summary>
        /// Sizes every full-screen layer to the monitor in DIPs. _selForce makes the next
        /// RenderSelection redraw even if the selection itself did not change.
        /// </summary>
        private void Layout()
        {
            _W = _mon.Bounds.Width / _s;
            _H = _mon.Bounds.Height / _s;
            Root.Width = _W;
            Root.Height = _H;
            Chrome.Width = _W;
            Chrome.Height = _H;
            Shot.Width = _W;
            Shot.Height = _H;
            Ann.Width = _W;
            Ann.Height = _H;
            Canvas.SetLeft(Ann, 0.0);
            Canvas.SetTop(Ann, 0.0);
            _selForce = true;
        }

        /// <summary>
        /// An existing unfrozen RectangleGeometry is reused, and its Rect is reassigned only when
        /// the size actually changed. A frozen or different clip is replaced with a new geometry.
        /// </summary>
        private static void RoundClip(FrameworkElement el, double r)
        {
            Rect rect = new Rect(0.0, 0.0, el.ActualWidth, el.ActualHeight);
            if (el.Clip is RectangleGeometry rectangleGeometry && !rectangleGeometry.IsFrozen)
            {
                if (rectangleGeometry.Rect != rect)
                {
                    rectangleGeometry.Rect = rect;
                }
                rectangleGeometry.RadiusX = r;
                rectangleGeometry.RadiusY = r;
            }
            else
            {
                el.Clip = new RectangleGeometry(rect, r, r);
            }
        }

        /// <summary>
        /// One 6×6 DIP tile holds 0.6-thick lines along its top and left edges. Because the units
        /// are absolute, tiling draws one grid cell every 6 DIP. The brush is frozen, so the
        /// returned instance cannot be modified afterwards.
        /// </summary>
        private static Brush PixelGridBrush()
        {
            GeometryGroup geometryGroup = new GeometryGroup();
            geometryGroup.Children.Add(new RectangleGeometry(new Rect(0.0, 0.0, 6.0, 0.6)));
            geometryGroup.Children.Add(new RectangleGeometry(new Rect(0.0, 0.0, 0.6, 6.0)));
            DrawingBrush drawingBrush = new DrawingBrush(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(38, 0, 0, 0)), null, geometryGroup));
            drawingBrush.TileMode = TileMode.Tile;
            drawingBrush.Viewport = new Rect(0.0, 0.0, 6.0, 6.0);
            drawingBrush.ViewportUnits = BrushMappingMode.Absolute;
            drawingBrush.Viewbox = new Rect(0.0, 0.0, 6.0, 6.0);
            drawingBrush.ViewboxUnits = BrushMappingMode.Absolute;
            drawingBrush.Freeze();
            return drawingBrush;
        }

        /// <summary>
        /// Turns _live on lazily once a session exists and the window is visible. OnFrame is hooked
        /// at most once, and _lastFrame is reset so the first frame uses a nominal dt.
        /// </summary>
        private void Kick()
        {
            if (!_live && _session != null && IsVisible)
            {
                _live = true;
            }
            if (!_frameHooked && _live && !_closed && _mode != Mode.Leaving)
            {
                _frameHooked = true;
                _lastFrame = TimeSpan.Zero;
                CompositionTarget.Rendering += OnFrame;
            }
        }

        /// <summary>
        /// Extends the frame-loop deadline and never shortens it. With ms 200 and Anim.Scale 1, the
        /// deadline becomes now plus 232 ms, the extra 32 ms being margin.
        /// </summary>
        private void KeepAlive(double ms)
        {
            long until = Environment.TickCount64 + (long)Math.Ceiling(ms * Anim.Scale) + 32;
            if (until > _aliveUntil)
            {
                _aliveUntil = until;
            }
            Kick();
        }

        private void Unhook()
        {
            if (_frameHooked)
            {
                _frameHooked = false;
                CompositionTarget.Rendering -= OnFrame;
            }
        }

        /// <summary>
        /// Pending mouse moves are processed before anything else. A repeated RenderingTime means
        /// Rendering fired again for the same frame, and that call is skipped.
        /// </summary>
        private void OnFrame(object sender, EventArgs e)
        {
            if (_closed || _mode == Mode.Leaving)
            {
                Unhook();
                return;
            }
            FlushMove();
            TimeSpan renderingTime = ((RenderingEventArgs)e).RenderingTime;
            if (renderingTime == _lastFrame)
            {
                return;
            }
            // The first frame assumes 1/60 s. dt is capped at 0.05 s, so after a 120 ms stall the
            // easing advances only 0.05 s instead of jumping.
            double dt = ((_lastFrame == TimeSpan.Zero) ? 0.016666666666666666 : (renderingTime - _lastFrame).TotalSeconds);
            _lastFrame = renderingTime;
            if (dt <= 0.0)
            {
                return;
            }
            dt = Math.Min(dt, 0.05);
            // Snap eases the shown rectangle toward the hover target, and an empty target clears
            // it at once. Selecting and Edit show _sel exactly, and Inactive shows nothing. Any
            // other mode leaves _disp as it was.
            switch (_mode)
            {
                case Mode.Snap:
                    _disp = (_target.IsEmpty ? Rect.Empty : Anim.Approach(_disp, _target, dt, 0.02));
                    break;
                case Mode.Selecting:
                case Mode.Edit:
                    _disp = _sel;
                    break;
                case Mode.Inactive:
                    _disp = Rect.Empty;
                    break;
            }
            RenderSelection(_disp);
            if (_tbShown)
            {
                _tbCur = new Point(Anim.Approach(_tbCur.X, _tbTarget.X, dt, 0.03), Anim.Approach(_tbCur.Y, _tbTarget.Y, dt, 0.03));
                PositionPanels();
            }
            else
            {
                PositionSidePanels();
            }
            if (BrushRing.Opacity > 0.0 || _mouseInside)
            {
                Canvas.SetLeft(BrushRing, _mouse.X - BrushRing.Width / 2.0);
                Canvas.SetTop(BrushRing, _mouse.Y - BrushRing.Height / 2.0);
            }
            // The loop unhooks when no move is pending, the snap rectangle has reached its target,
            // the toolbar has reached its position, and the KeepAlive deadline has passed. The
            // next Kick hooks it again.
            if (!(_movePending || (_mode == Mode.Snap && !_target.IsEmpty && _disp != _target) || (_tbShown && _tbCur != _tbTarget) || Environment.TickCount64 < _aliveUntil))
            {
                Unhook();
            }
        }

        /// <summary>
        /// Redraws only when the rectangle, mode or toolbar-dim state changed, or when a redraw is
        /// forced or the size tag is stale. The shown state is recorded before drawing for the next
        /// comparison.
        /// </summary>
        private void RenderSelection(Rect r)
        {
            bool tbDimmed = _tbDimmed;
            if (!_selForce && !_sizeTagDirty && r == _shownSel && _mode == _shownMode && tbDimmed == _shownDimmed)
            {
                return;
            }
            _selForce = false;
            _shownSel = r;
            _shownMode = _mode;
            _shownDimmed = tbDimmed;
            // Rectangles under half a DIP in either direction count as no selection: everything is
            // dimmed and all selection chrome is hidden.
            if (r.IsEmpty || r.Width < 0.5 || r.Height < 0.5)
            {
                PlaceDim(Rect.Empty);
                SelLine.Visibility = Visibility.Hidden;
                Tint.Visibility = Visibility.Hidden;
                SizeTag.Visibility = Visibility.Hidden;
                Handles.Visibility = Visibility.Hidden;
                return;
            }
            PlaceDim(r);
            // The outline rectangle is grown 0.75 DIP on each side so the stroke sits around the
            // area rather than over its edge pixels.
            Place(SelLine, new Rect(r.X - 0.75, r.Y - 0.75, r.Width + 1.5, r.Height + 1.5));
            SelLine.Visibility = Visibility.Visible;
            SelLine.StrokeThickness = ((_mode == Mode.Snap) ? 1.6 : 1.1);
            if (_mode == Mode.Snap)
            {
                Place(Tint, r);
                Tint.Visibility = Visibility.Visible;
            }
            else
            {
                Tint.Visibility = Visibility.Hidden;
            }
            // The 8 handles are shown only while editing with an undimmed toolbar. Each sits at
            // fractions HandleFx/HandleFy of the selection, shifted 11 DIP left and up.
            if (_mode == Mode.Edit && !tbDimmed)
            {
                Handles.Visibility = Visibility.Visible;
                for (int i = 0; i < 8; i++)
                {
                    Canvas.SetLeft(_handleEls[i], r.X + r.Width * HandleFx[i] - 11.0);
                    Canvas.SetTop(_handleEls[i], r.Y + r.Height * HandleFy[i] - 11.0);
                }
            }
            else
            {
                Handles.Visibility = Visibility.Hidden;
            }
            // The size tag reports physical pixels: 200.4 DIP at scale 1.5 is 300.6, which rounds
            // to 301. Text changes and re-measures happen only when the rounded size changes.
            int pw = (int)Math.Round(r.Width * _s);
            int ph = (int)Math.Round(r.Height * _s);
            if (pw != _szW || ph != _szH)
            {
                _szW = pw;
                _szH = ph;
                SizeText.Text = $"{pw} × {ph}";
                _sizeTagDirty = true;
            }
            SizeTag.Visibility = Visibility.Visible;
            if (_sizeTagDirty)
            {
                _sizeTagDirty = false;
                SizeTag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                _sizeTagSize = SizeTag.DesiredSize;
            }
            double width = _sizeTagSize.Width;
            double height = _sizeTagSize.Height;
            // The tag's x is kept between 4 and 6 DIP short of the right edge. It goes above the
            // selection when there is more than its height plus 8 DIP of room, and otherwise 6 DIP
            // inside the top edge.
            double x = Math.Max(4.0, Math.Min(r.X, _W - width - 6.0));
            double y = ((r.Y > height + 8.0) ? (r.Y - height - 6.0) : (r.Y + 6.0));
            Canvas.SetLeft(SizeTag, x);
            Canvas.SetTop(SizeTag, y);
        }

        /// <summary>
        /// Four rectangles cover everything outside the selection. With no selection, DimT covers
        /// the whole monitor and the other three have zero size.
        /// </summary>
        private void PlaceDim(Rect r)
        {
            double w = _W;
            double h = _H;
            if (r.IsEmpty)
            {
                Place(DimT, new Rect(0.0, 0.0, w, h));
                Place(DimB, new Rect(0.0, h, w, 0.0));
                Place(DimL, new Rect(0.0, 0.0, 0.0, 0.0));
                Place(DimR, new Rect(w, 0.0, 0.0, 0.0));
                return;
            }
            // Edges are snapped to device pixels and clamped to the monitor, and right and bottom
            // never fall below left and top, so no dim piece gets a negative size.
            double left = Math.Max(0.0, Math.Min(w, SnapPx(r.Left)));
            double top = Math.Max(0.0, Math.Min(h, SnapPx(r.Top)));
            double right = Math.Max(left, Math.Min(w, SnapPx(r.Right)));
            double bottom = Math.Max(top, Math.Min(h, SnapPx(r.Bottom)));
            Place(DimT, new Rect(0.0, 0.0, w, top));
            Place(DimB, new Rect(0.0, bottom, w, h - bottom));
            Place(DimL, new Rect(0.0, top, left, bottom - top));
            Place(DimR, new Rect(right, top, w - right, bottom - top));
        }

        /// <summary>
        /// Rounds a DIP value to the nearest whole physical pixel: 10.3 at scale 1.5 is 15.45
        /// pixels, which rounds to 15 and comes back as 10.0.
        /// </summary>
        private double SnapPx(double v)
        {
            return Math.Round(v * _s) / _s;
        }

        /// <summary>
        /// Negative widths and heights are stored as zero.
        /// </summary>
        private static void Place(FrameworkElement el, Rect r)
        {
            Canvas.SetLeft(el, r.X);
            Canvas.SetTop(el, r.Y);
            el.Width = Math.Max(0.0, r.Width);
            el.Height = Math.Max(0.0, r.Height);
        }

        /// <summary>
        /// Maps a point in local DIPs to physical screen coordinates by scaling it and adding the
        /// monitor origin. ToLocal performs the inverse mapping for rectangles.
        /// </summary>
        private Point ToPhys(Point p)
        {
            return new Point(_mon.Bounds.X + p.X * _s, _mon.Bounds.Y + p.Y * _s);
        }

        private Rect ToLocal(Rect phys)
        {
            return new Rect((phys.X - _mon.Bounds.X) / _s, (phys.Y - _mon.Bounds.Y) / _s, phys.Width / _s, phys.Height / _s);
        }

        private Rect MonRectPhys => new Rect(_mon.Bounds.X, _mon.Bounds.Y, _mon.Bounds.Width, _mon.Bounds.Height);

        /// <summary>
        /// A returned list that is the same instance as the current chain means nothing changed.
        /// The chosen depth is kept only when the first item's rectangle still matches, and
        /// otherwise resets to 0. An empty list clamps depth to 0, and nothing is applied.
        /// </summary>
        private void UpdateHover()
        {
            List<SnapItem> list = _session.Finder.ChainAt(ToPhys(_mouse), MonRectPhys);
            if (list == _chain)
            {
                return;
            }
            if (!(_chain.Count > 0 && list.Count > 0 && list[0].Rect == _chain[0].Rect))
            {
                _depth = 0;
            }
            _chain = list;
            _depth = Math.Max(0, Math.Min(_depth, list.Count - 1));
            ApplyHoverTarget();
        }

        /// <summary>
        /// The rectangle at the current depth is mapped to local DIPs and clipped to the monitor;
        /// one with no overlap becomes Rect.Empty. The frame loop is woken only when the target
        /// moves. The hint is shown when the chain has more than one candidate.
        /// </summary>
        private void ApplyHoverTarget()
        {
            if (_chain.Count != 0)
            {
                SnapItem snapItem = _chain[_depth];
                Rect rect = ToLocal(snapItem.Rect);
                rect.Intersect(new Rect(0.0, 0.0, _W, _H));
                if (rect != _target)
                {
                    _target = rect;
                    Kick();
                }
                SetSizeLabel(snapItem.Label, _chain.Count > 1);
            }
        }

        /// <summary>
        /// Returns early when the label is already in the requested state. Otherwise the size tag
        /// is marked stale, because its text or visibility affects its measured size.
        /// </summary>
        private void SetSizeLabel(string label, bool hint)
        {
            Visibility visibility = ((!hint) ? Visibility.Collapsed : Visibility.Visible);
            if (label == null)
            {
                if (SizeLabel.Visibility == Visibility.Collapsed && SizeHint.Visibility == Visibility.Collapsed)
                {
                    return;
                }
                SizeLabel.Visibility = Visibility.Collapsed;
                SizeHint.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (SizeLabel.Text == label && SizeLabel.Visibility == Visibility.Visible && SizeHint.Visibility == visibility)
                {
                    return;
                }
                SizeLabel.Text = label;
                SizeLabel.Visibility = Visibility.Visible;
                SizeHint.Visibility = visibility;
            }
            _sizeTagDirty = true;
            Kick();
        }

        /// <summary>
        /// The timer is created once, runs every 150 ms at Background priority, and is restarted on
        /// each call.
        /// </summary>
        private void StartHoverPoll()
        {
            if (_session?.Finder == null)
            {
                return;
            }
            if (_hoverPoll == null)
            {
                _hoverPoll = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(150.0)
                };
                _hoverPoll.Tick += delegate
                {
                    ElementFinder finder = _session?.Finder;
                    if (_closed || _mode == Mode.Leaving || finder == null)
                    {
                        _hoverPoll.Stop();
                    }
                    else
                    {
                        // A new finder version re-runs hover only while snapping with the cursor
                        // inside and no drag. An unchanged version with the finder done, or a
                        // closed window, leaving mode or missing finder, stops the timer.
                        int version = finder.Version;
                        if (version != _finderSeen)
                        {
                            _finderSeen = version;
                            if (_mode == Mode.Snap && _mouseInside && _drag == Drag.None)
                            {
                                UpdateHover();
                            }
                        }
                        else if (finder.Done)
                        {
                            _hoverPoll.Stop();
                        }
                    }
                };
            }
            _hoverPoll.Start();
        }

        /// <summary>
        /// The magnifier shows only with the setting and effects enabled, the cursor inside, and
        /// either snapping, selecting or a resize drag. Its content is refreshed only when the
        /// cursor's physical pixel or the color format changes.
        /// </summary>
        private void UpdateMag()
        {
            bool want = App.Settings.Magnifier && Features.Effects && _mouseInside && (_mode == Mode.Snap || _mode == Mode.Selecting || _drag == Drag.Resize);
            FadeOwn(Mag, want ? 1 : 0, 90);
            if (!want)
            {
                return;
            }
            int px = (int)Math.Floor(_mouse.X * _s);
            int py = (int)Math.Floor(_mouse.Y * _s);
            if (px != _magPx || py != _magPy || _rgb != _magRgb)
            {
                _magPx = px;
                _magPy = py;
                _magRgb = _rgb;
                int radius = 10;
                // Mouse DIPs are floored to a physical pixel, for example 100.7 at scale 1 becomes
                // 100. The viewbox is 21×21 pixels centered on that pixel, and the color comes
                // from the frozen capture.
                _magBrush.Viewbox = new Rect(px - radius, py - radius, radius * 2 + 1, radius * 2 + 1);
                Color c = _session.Frozen.PixelAt(_mon.Bounds.X + px, _mon.Bounds.Y + py);
                _magSwBrush.Color = c;
                MagHex.Text = ColorText(c);
                MagXY.Text = $"{_mon.Bounds.X + px},{_mon.Bounds.Y + py}";
            }
            // The magnifier sits 22 DIP down and right of the cursor. It flips to the left or
            // above when it would cross the monitor edge, and uses a height of 152 until it has
            // been laid out.
            double x = _mouse.X + 22.0;
            double y = _mouse.Y + 22.0;
            double magH = (Mag.ActualHeight > 0.0) ? Mag.ActualHeight : 152.0;
            if (x + 130.0 > _W)
            {
                x = _mouse.X - 22.0 - 126.0;
            }
            if (y + magH + 4.0 > _H)
            {
                y = _mouse.Y - 22.0 - magH;
            }
            Canvas.SetLeft(Mag, x);
            Canvas.SetTop(Mag, y);
        }

        /// <summary>
        /// For example, red 12, green 34, blue 56 gives "12, 34, 56" in RGB mode and "#0C2238"
        /// otherwise.
        /// </summary>
        private string ColorText(Color c)
        {
            return _rgb ? $"{c.R}, {c.G}, {c.B}" : $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        /// <summary>
        /// Reads the same physical pixel the magnifier uses, from the frozen capture, in the
        /// current color format.
        /// </summary>
        public string CurrentColorText()
        {
            int x = (int)Math.Floor(_mouse.X * _s);
            int y = (int)Math.Floor(_mouse.Y * _s);
            return ColorText(_session.Frozen.PixelAt(_mon.Bounds.X + x, _mon.Bounds.Y + y));
        }

        /// <summary>
        /// Only records the position and flags a pending move. ProcessMove runs from FlushMove, so
        /// a burst of moves is handled at most once per frame.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            _mouse = e.GetPosition(Root);
            _mouseInside = true;
            _movePending = true;
            Kick();
        }

        /// <summary>
        /// The flag is cleared before processing, and after closing or while leaving the pending
        /// move is discarded.
        /// </summary>
        private void FlushMove()
        {
            if (_movePending)
            {
                _movePending = false;
                if (!_closed && _mode != Mode.Leaving)
                {
                    ProcessMove();
                }
            }
        }
    }
}
