/*
 * Builds the overlay visuals for looping demo animations drawn on a fixed 620×360 canvas: a
 * selection frame with handles and a caption tag, a mouse-wheel glyph, a rounded glass pill, and
 * the abstract Scene base that hosts them. Each helper builds its element tree once in its
 * constructor and exposes a Root, and per-frame Set or Pop calls only move, scale, fade or retext
 * those elements. Scene stacks a desktop, an Fx canvas and a Top canvas in a clipped grid. Render
 * folds time into a repeating period, fades the two overlay canvases in and out, and passes a
 * clamped local time to the subclass's Frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Windows.System;
using OldSnap.Onboarding;



namespace OldSnap.UI {
    /// <summary>
    /// Draws a selection outline, eight handles and a caption tag inside one non-hit-testable
    /// canvas; the whole frame is shown or hidden through Root.
    /// </summary>
    internal sealed class SelFrame {
        public readonly Canvas Root;
        private readonly Rectangle _line;
        private readonly List<Border> _handles;
        /// <summary>
        /// Holds one scale transform per handle, in the same index order as _handles, so Set can
        /// pop each handle in separately.
        /// </summary>
        private readonly List<ScaleTransform> _hs;
        private readonly Border _tag;
        private readonly TextBlock _tagLabel, _tagSize, _tagHint;
        private readonly Border _hintWrap;

        public SelFrame() {
            Root = new Canvas { IsHitTestVisible = false, };

            _line = new Rectangle { StrokeThickness = 1.5, };
            _handles = new List<Border>();
            _hs = new List<ScaleTransform>();
            // A resource reference rather than a fixed brush, so the stroke follows later changes
            // to AccentBrush.
            _line.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            Root.Children.Add(_line);


            // Handle order matters because Set's hx/hy tables index by it: top-left, top-middle,
            // top-right, right-middle, bottom-right, bottom-middle, bottom-left, left-middle.
            // Scale starts at 0, so handles stay invisible until Set grows them.
            for (int i = 0; i < 8; i++) {
                var st = new ScaleTransform(0, 0);
                // The 7×7 handle scales around its own centre; Set subtracts 3.5, half its size,
                // so the centre lands on the edge point.
                var br = new Border {
                    Width = 7,
                    Height = 7,
                    CornerRadius = new CornerRadius(2),
                    Background = Brushes.White,
                    BorderThickness = new Thickness(1.3),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = st,
                };

                br.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                _handles.Add(br);
                _hs.Add(st);
                Root.Children.Add(br);
            }


            // Label and hint start collapsed; Set reveals each one only when it has text to show.
            _tagLabel = new TextBlock {
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            _tagLabel.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            _tagSize = new TextBlock {
                FontFamily = Ob.Mono,
                FontSize = 10.5,
                Foreground = ObPal.F("#F2F3F4"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            _tagHint = new TextBlock {
                FontSize = 10,
                Foreground = ObPal.F("#8E959B"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            _hintWrap = new Border {
                BorderBrush = ObPal.F("#24FFFFFF"),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Margin = new Thickness(7, 0, 0, 0),
                Padding = new Thickness(7, 0, 0, 0),
                Child = _tagHint,
                Visibility = Visibility.Collapsed,
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, };
            row.Children.Add(_tagLabel);
            row.Children.Add(_tagSize);
            row.Children.Add(_hintWrap);

            _tag = new Border {
                Background = ObPal.Tag,
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 3, 7, 3),
                Child = row,
            };
            Root.Children.Add(_tag);
        }

        /// <summary>
        /// r is in canvas units; handles is a progress value that drives the staggered handle pop;
        /// size is shown verbatim, and label and hint are optional.
        /// </summary>
        public void Set(Rect r, double lineOpacity, double handles, string size, double tagOpacity,
            string label = null, string hint = null) {
            // An empty rectangle, or one under half a unit wide or high, hides the whole frame
            // including the tag and returns without touching any child.
            if (r.IsEmpty || r.Width < 0.5 || r.Height < 0.5) {
                Root.Visibility = Visibility.Hidden;
                return;
            }

            Root.Visibility = Visibility.Visible;
            _line.Width = r.Width;
            _line.Height = r.Height;
            Canvas.SetLeft(_line, r.X);
            Canvas.SetTop(_line, r.Y);
            _line.Opacity = lineOpacity;
            // For r = (10, 20, 100, 50), handle 1 sits at (60, 20) and handle 3 at (110, 45).
            double[] hx = {
                r.Left, r.Left + r.Width / 2, r.Right, r.Right, r.Right, r.Left + r.Width / 2, r.Left, r.Left,
            };
            double[] hy = {
                r.Top, r.Top, r.Top, r.Top + r.Height / 2, r.Bottom, r.Bottom, r.Bottom, r.Top + r.Height / 2,
            };
            for (int i = 0; i < 8; i++) {
                Canvas.SetLeft(_handles[i], hx[i] - 3.5);
                Canvas.SetTop(_handles[i], hy[i] - 3.5);
                // Each later handle's input is 0.03 lower, so handle 7 trails handle 0 by 0.21;
                // with handles = 0.5 the inputs run from 0.625 down to 0.415. The Max keeps the
                // scale from going negative.
                double e = ObEase.Spring(ObEase.C(handles * 1.25 - i * 0.03));
                _hs[i].ScaleX = _hs[i].ScaleY = Math.Max(0, e);
            }

            // Each text is compared first, so unchanged values are not reassigned every frame.
            if (_tagSize.Text != size) _tagSize.Text = size;
            // A null label counts as empty, and the label's visibility only changes when its text
            // changes.
            string lbl = label ?? "";
            if (_tagLabel.Text != lbl) {
                _tagLabel.Text = lbl;
                _tagLabel.Visibility = lbl.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            }

            // Only a null hint hides the divider and hint; an empty string still shows the
            // divider.
            if (hint != null) {
                if (_tagHint.Text != hint) _tagHint.Text = hint;
                _hintWrap.Visibility = Visibility.Visible;
            } else {
                _hintWrap.Visibility = Visibility.Collapsed;
            }

            _tag.Opacity = tagOpacity;
            Canvas.SetLeft(_tag, r.X);
            // The tag sits 25 units above the selection when its top is at least 28, otherwise 5
            // units inside it; r.Y = 40 gives 15, and r.Y = 10 also gives 15.
            Canvas.SetTop(_tag, r.Y >= 28 ? r.Y - 25 : r.Y + 5);
        }
    }

    /// <summary>
    /// A dark pill holding a mouse outline with a moving wheel, up and down chevrons and an
    /// optional label; it starts transparent and ignores input.
    /// </summary>
    internal sealed class WheelGlyph {
        public readonly Border Root;
        private readonly Rectangle _wheel;
        private readonly Path _up, _down;
        private readonly TextBlock _label;
        private readonly TranslateTransform _wheelMove = new TranslateTransform();

        public WheelGlyph(string label = null) {
            var mouse = new Canvas { Width = 16, Height = 24, };
            mouse.Children.Add(new Rectangle {
                Width = 14,
                Height = 21,
                RadiusX = 7,
                RadiusY = 7,
                Stroke = ObPal.F("#E6E8EA"),
                StrokeThickness = 1.4,
                Margin = new Thickness(1, 1.5, 0, 0),
            });
            // A 4×8 rounded window at (6, 5) inside the mouse, so the wheel is cut off as it
            // slides past the window's edges.
            var clip = new Canvas {
                Width = 4,
                Height = 8,
                Clip = new RectangleGeometry(new Rect(0, 0, 4, 8), 2, 2),
            };
            Canvas.SetLeft(clip, 6);
            Canvas.SetTop(clip, 5);
            _wheel = new Rectangle { Width = 2.4, Height = 5, RadiusX = 1.2, RadiusY = 1.2, RenderTransform = _wheelMove, };
            _wheel.SetResourceReference(Shape.FillProperty, "AccentBrush");
            Canvas.SetLeft(_wheel, 0.8);
            clip.Children.Add(_wheel);
            mouse.Children.Add(clip);
            _up = new Path { Data = Geometry.Parse("M0,4 L4,0 L8,4"), StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Stroke = Brushes.White, };
            _down = new Path { Data = Geometry.Parse("M0,0 L4,4 L8,0"), StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Stroke = Brushes.White, };

            var arrows = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0), };
            arrows.Children.Add(_up);
            arrows.Children.Add(new Border { Height = 5 });
            arrows.Children.Add(_down);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(mouse);
            row.Children.Add(arrows);
            // The label TextBlock exists only when a non-empty label is given, which makes
            // SetLabel a no-op otherwise.
            if (!string.IsNullOrEmpty(label)) {
                _label = new TextBlock {
                    Text = label,
                    Foreground = ObPal.F("#E6E8EA"),
                    FontSize = 10.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 2, 0),
                };
                row.Children.Add(_label);
            }

            Root = new Border {
                Background = ObPal.Tag,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 5, 8, 5),
                Child = row,
                Opacity = 0,
                IsHitTestVisible = false,
            };
        }

        /// <summary>
        /// at is the pill's top-left in canvas units. Only phase's fractional part is used, so
        /// callers can let it grow without bound; dir's sign picks the scroll direction.
        /// </summary>
        public void Set(Point at, double opacity, double phase, int dir) {
            Canvas.SetLeft(Root, at.X);
            Canvas.SetTop(Root, at.Y);
            Root.Opacity = opacity;
            double p = phase - Math.Floor(phase);
            // With dir 0 the wheel parks at 1.5. For dir > 0 it slides from 6 up to -2 as p goes
            // from 0 to 1, and for dir < 0 from -3 down to 5; p = 0.5 with dir > 0 gives 2.
            _wheelMove.Y = dir == 0 ? 1.5 : dir > 0 ? 6 - 8 * p : -3 + 8 * p;
            // The active chevron brightens from 0.55 by 0.45 times Bump(p), while the other stays
            // at 0.25.
            _up.Opacity = dir > 0 ? 0.55 + 0.45 * ObEase.Bump(p) : 0.25;
            _down.Opacity = dir < 0 ? 0.55 + 0.45 * ObEase.Bump(p) : 0.25;
        }

        public void SetLabel(string s) {
            if (_label != null && _label.Text != s) _label.Text = s;
        }
    }

    /// <summary>
    /// A glass-style pill whose Row callers fill with text and icons; Scale is centred, so Pop
    /// grows the pill from its middle.
    /// </summary>
    internal sealed class GlassTag {
        public readonly Border Root;
        public readonly StackPanel Row;
        public readonly ScaleTransform Scale = new ScaleTransform(1, 1);

        public GlassTag(double radius = 9, Thickness? pad = null) {
            Row = new StackPanel { Orientation = Orientation.Horizontal };
            Root = new Border {
                Background = ObPal.GlassBg,
                BorderBrush = ObPal.GlassLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(radius),
                Padding = pad ?? new Thickness(9, 5, 10, 5),
                Child = Row,
                Opacity = 0,
                IsHitTestVisible = false,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = Scale,
            };
        }

        public TextBlock AddText(string s, double size = 11, Brush fg = null, bool mono = false,
            bool semibold = false) {
            var t = new TextBlock { Text = s, FontSize = size, Foreground = fg ?? ObPal.GlassFg, VerticalAlignment = VerticalAlignment.Center, };
            if (mono) t.FontFamily = Ob.Mono;
            if (semibold) t.FontWeight = FontWeights.SemiBold;
            Row.Children.Add(t);
            return t;
        }

        public Path AddIcon(string key, double size = 14, bool accent = true) {
            // The icon is built with the glass foreground, and accent then replaces the stroke
            // with a live AccentBrush reference.
            var p = Ob.IconFixed(key, size, ObPal.GlassFg, 2.2);
            if (accent) p.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            p.Margin = new Thickness(0, 0, 6, 0);
            Row.Children.Add(p);
            return p;
        }

        /// <summary>
        /// k is appear progress from 0 to 1. Opacity goes through ObEase.C(k * 1.6) times alpha, so
        /// it runs ahead of the scale, which goes from 0.86 at k = 0 to 1 at k = 1; k = 0.5 gives
        /// 0.93.
        /// </summary>
        public void Pop(double x, double y, double k, double alpha = 1) {
            Canvas.SetLeft(Root, x);
            Canvas.SetTop(Root, y);
            Root.Opacity = ObEase.C(k * 1.6) * alpha;
            double s = 0.86 + 0.14 * k;
            Scale.ScaleX = Scale.ScaleY = s;
        }

        /// <summary>
        /// Measures at unlimited size so DesiredSize is the natural size, letting callers centre
        /// the pill before Pop; the Scale render transform does not affect this size.
        /// </summary>
        public Size Measure() {
            Root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return Root.DesiredSize;
        }
    }

    /// One demo animation: a raster lorem desktop + a UI overlay Canvas (virtual 620×360).
    internal abstract class Scene : IDisposable {
        /// <summary>
        /// The pause added after Length in each loop, in the same time units as Render's argument.
        /// </summary>
        public const double Gap = 0.9;
        protected const double SW = 620;
        protected const double SH = 360;
        /// <summary>
        /// Layer order, bottom to top: desktop, Fx, Top. The grid clips everything to 620×360.
        /// </summary>
        public readonly System.Windows.Controls.Grid View;
        protected readonly Desk Desk;
        protected readonly Canvas Fx, Top;
        protected readonly FakeCursor Cursor = new FakeCursor();
        protected Scene(bool bars = true) {
            Desk = OldSnap.UI.Desk.Build(bars);
            Fx = new Canvas { Width = SW, Height = SH, IsHitTestVisible = false, };
            Top = new Canvas { Width = SW, Height = SH, IsHitTestVisible = false, };
            Top.Children.Add(Cursor.Root);
            View = new Grid {
                Width = SW,
                Height = SH,
                ClipToBounds = true,
                IsHitTestVisible = false,
            };
            View.Children.Add(Desk.Root);
            View.Children.Add(Fx);
            View.Children.Add(Top);
        }
        public abstract double Length {
            get;
        }
        /// <summary>
        /// Render works in Period units. With Length 4 the Period is 4.9: time 10 gives p = 0.2,
        /// partway through the 0.30 fade-in, and time 14.5 gives p = 4.7, with a fade-out input of
        /// 0.7 / 0.40 = 1.75.
        /// </summary>
        public double Period => Length + Gap;
        public void Render(double time) {
            double p = time % Period;
            double vis = p <= Length ? ObEase.Out3(p / 0.30) : 1 - ObEase.Out3((p - Length) / 0.40);
            Fx.Opacity = vis;
            Top.Opacity = vis;
            // Frame's time is capped at Length, so during the gap the last frame holds while the
            // overlays fade; the desktop layer is never faded.
            Frame(Math.Min(p, Length));
        }
        protected abstract void Frame(double t);

        public virtual void Dispose() { }
        /// <summary>
        /// Scale rises from 0.93 × scale to scale as k goes from 0 to 1. The bar is right-aligned
        /// to the selection with x kept at least 6, and it slides from sel.Bottom down to 8 below
        /// it. If it would pass SH - 4 = 356 it flips above: with bar height 40 and s = 0.6, a
        /// bottom of 340 gives 348 + 24 &gt; 356, so ty becomes sel.Top - 32.
        /// </summary>
        protected static Matrix BarMatrix(FakeBar bar, Rect sel, double k, double scale = 0.6) {
            double s = scale * (0.93 + 0.07 * k);
            double tx = sel.Right - bar.Width * s;
            if (tx < 6) tx = 6;
            double ty = sel.Bottom + 8 - (1 - k) * 8;
            if (ty + bar.Height * s > SH - 4) ty = sel.Top - 8 - bar.Height * s;
            return new Matrix(s, 0, 0, s, tx, ty);
        }
        /// <summary>
        /// Uses the key's centre from CenterX plus 6, or x = 0 for an unknown key, at the bar's
        /// vertical middle, mapped into canvas coordinates through m.
        /// </summary>
        protected static Point BarPoint(FakeBar bar, Matrix m, string key) {
            double x = bar.CenterX.TryGetValue(key, out double c) ? c + 6 : 0;
            return m.Transform(new Point(x, bar.Height / 2));
        }
        /// <summary>
        /// Scales virtual units by k; a 100×40 rectangle reads "250 × 100" at the default 2.5.
        /// </summary>
        protected static string SizeText(Rect r, double k = 2.5) =>
            $"{Math.Round(r.Width * k)} × {Math.Round(r.Height * k)}";
        protected static void Place(UIElement el, double x, double y) {
            Canvas.SetLeft(el, x);
            Canvas.SetTop(el, y);
        }

        /// Adds a transformable FakeBar; returns it plus the MatrixTransform to drive.
        protected FakeBar AddBar(out MatrixTransform mt) {
            // Uses the LightToolbar setting, or false when App.Settings is null. The bar starts
            // invisible in Fx, and callers drive both mt and its opacity.
            var bar = FakeBar.Build(App.Settings?.LightToolbar ?? false, false);
            mt = new MatrixTransform();
            bar.Root.RenderTransform = mt;
            bar.Root.Opacity = 0;
            Fx.Children.Add(bar.Root);
            return bar;
        }

        /// <summary>
        /// The pill goes into Top after the cursor, which was added first in the constructor, so it
        /// draws over the cursor; caps is handed to Ob.KeyRow as given.
        /// </summary>
        protected GlassTag KeyPill(string[] keys, List<Keycap> caps) {
            var t = new GlassTag(12, new Thickness(10, 8, 10, 8));
            t.Row.Children.Add(Ob.KeyRow(keys, 30, true, caps, 6));
            Top.Children.Add(t.Root);
            return t;
        }
    }
}
