/*
 * Shows a finished scrolling capture in a borderless, animated preview window where the user can
 * scroll through the image, copy it or save a copy elsewhere. Open builds a Preview, keeps it in
 * _open until it closes, and shows it. SavedTo finds the previews showing that same bitmap object
 * and reveals their saved-path line and folder button. The Preview constructor sizes the view from
 * the monitor under the cursor, then stacks the header, notes about misaligned seams or the height
 * limit, the image and the buttons. CloseAnimated runs the exit animation and closes the window
 * only when it finishes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using OldSnap.Core;
using OldSnap.UI;
using Shapes = System.Windows.Shapes;

namespace OldSnap.Capture.Scroll;

/// <summary>长截图的预览窗：整张长图上下滚着看，可以复制、保存；没对齐的接缝和高度上限都在这里说一声。</summary>
public static class ScrollResultWindow
{
    // 每次长截图一个窗；SavedTo 按图找回它。
    private static readonly List<Preview> _open = new();

    public static void Open(BitmapSource bmp, int seams, bool hitMax)
    {
        var w = new Preview(bmp, seams, hitMax);
        _open.Add(w);
        // Removal on Closed means SavedTo only reaches windows that are still open.
        w.Closed += (_, _) => _open.Remove(w);
        w.Show();
        w.Activate();
    }

    /// <summary>图已经自动存进截图文件夹：告诉它的预览窗存到了哪。</summary>
    public static void SavedTo(BitmapSource bmp, string path)
    {
        // Matching uses object identity, so the bitmap must be the same instance that was given to
        // Open; an identical-looking copy finds nothing, and every preview showing it is updated.
        foreach (var w in _open) if (ReferenceEquals(w.Bmp, bmp)) w.Saved(path);
    }

    private sealed class Preview : Window
    {
        public readonly BitmapSource Bmp;
        private readonly Grid _frame;
        private readonly ScaleTransform _scale = new(0.96, 0.96);
        private readonly TextBlock _savedText;
        private readonly Button _folderBtn;
        private string? _path;
        private bool _closing;

        public Preview(BitmapSource bmp, int seams, bool hitMax)
        {
            Bmp = bmp;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Title = Lang.T("OldSnap 长截图", "OldSnap Scrolling capture");
            FontFamily = (FontFamily)FindResource("UiFont");
            UseLayoutRounding = true;
            ShowInTaskbar = true;
            Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/oldsnap.ico"));

            var fg = UiTheme.B("W.Fg");
            var mut = UiTheme.B("W.Mut");

            // The image at its own size, up to 70% of the work area's width and 80% of its height.
            var mon = Screens.AtCursor();
            // The work area is divided by the monitor's Scale before sizing. Example: 2560 wide at
            // scale 1.5 gives about 1707, and 70% of that is about 1195. An 800-wide image then
            // gets viewW = 804, and the 360 floor does not apply.
            double workW = mon.Work.Width / mon.Scale, workH = mon.Work.Height / mon.Scale;
            double viewW = Math.Max(360, Math.Min(bmp.Width + 4, workW * 0.7));
            // The +4 matches the view border's 1-unit padding plus 1-unit border on each side.
            // Example: workH 1000 gives 800 − 160 = 640, so a 5000-tall image is shown 640 high
            // and scrolls; the floor is 200.
            double viewH = Math.Max(200, Math.Min(bmp.Height + 4, workH * 0.8 - 160));

            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock { Text = Lang.T("长截图", "Scrolling capture"), Foreground = fg, FontSize = 17, FontWeight = FontWeights.SemiBold });
            titleRow.Children.Add(new TextBlock
            {
                Text = $"{bmp.PixelWidth} × {bmp.PixelHeight} px", Foreground = mut, FontFamily = (FontFamily)FindResource("MonoFont"),
                FontSize = 11.5, Margin = new Thickness(10, 0, 0, 3), VerticalAlignment = VerticalAlignment.Bottom,
            });
            var close = new Button
            {
                Style = (Style)FindResource("W.Icon"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Content = new Shapes.Path { Style = (Style)FindResource("IconPath"), Data = (Geometry)FindResource("I.Close") },
                ToolTip = Lang.T("关闭", "Close"),
            };
            close.Click += (_, _) => CloseAnimated();
            // A transparent (not null) background makes the whole header row hit-testable, so it
            // can be dragged anywhere.
            var head = new Grid { Background = Brushes.Transparent };
            head.Children.Add(titleRow);
            head.Children.Add(close);
            // DragMove throws when the left button is no longer down; that is ignored.
            head.MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };

            var notes = new List<string>();
            if (seams == 1) notes.Add(Lang.T("有一段没对齐，接缝处画了一条线", "One part didn't line up; a line marks the seam"));
            else if (seams > 1) notes.Add(Lang.T($"有 {seams} 段没对齐，接缝处画了线", $"{seams} parts didn't line up; lines mark the seams"));
            if (hitMax) notes.Add(Lang.T($"到了 {ScrollCapture.MaxHeight} px 的上限，后面的没拼进来", $"Hit the {ScrollCapture.MaxHeight} px limit; the rest wasn't added"));
            // Collapsed when there are no seams and the limit was not hit, so the note takes no
            // space.
            var note = new TextBlock
            {
                Text = string.Join("\n", notes), Foreground = mut, FontSize = 12.5, LineHeight = 18, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0), Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
            };
            _savedText = new TextBlock
            {
                Foreground = mut, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed,
            };

            // Wider than the view it shrinks to fit; taller it scrolls.
            var img = new Image { Source = bmp, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            // Horizontal scrolling is disabled, so the image is measured at the view width; with
            // Uniform and DownOnly, a wider image shrinks and a taller one scrolls vertically.
            var view = new Border
            {
                Width = viewW, Height = viewH, Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(1),
                Background = UiTheme.B("W.Field"), BorderBrush = UiTheme.B("W.Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Child = new ScrollViewer
                {
                    Style = (Style)FindResource("W.Scroll"), Content = img,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                },
            };

            _folderBtn = new Button
            {
                Style = (Style)FindResource("W.Icon"), Content = Lang.T("打开文件夹", "Show in folder"),
                Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(-8, 0, 0, 0), Visibility = Visibility.Collapsed,
            };
            // _path is set only by Saved, which also makes this button visible.
            _folderBtn.Click += (_, _) => { if (_path != null) Theme.OpenFolder(null, _path); };
            var copy = new Button { Style = (Style)FindResource("W.Ghost"), Content = Lang.T("复制", "Copy"), Padding = new Thickness(14, 8, 14, 8) };
            copy.Click += (_, _) => Copy();
            var save = new Button { Style = (Style)FindResource("W.Accent"), Content = Lang.T("保存", "Save"), Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(8, 0, 0, 0) };
            save.Click += (_, _) => Save();
            var group = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            group.Children.Add(copy);
            group.Children.Add(save);
            var buttons = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            buttons.Children.Add(_folderBtn);
            buttons.Children.Add(group);

            // The body is as wide as the view, so notes and the saved path wrap or trim to the
            // image width.
            var body = new StackPanel { Width = viewW };
            body.Children.Add(head);
            body.Children.Add(note);
            body.Children.Add(_savedText);
            body.Children.Add(view);
            body.Children.Add(buttons);

            var card = new Border
            {
                Margin = new Thickness(24), Padding = new Thickness(24, 20, 24, 20),
                Background = UiTheme.B("W.Bg"), BorderBrush = UiTheme.B("W.Line"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16), Child = body, Opacity = 0,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _scale,
            };
            _frame = CardShadow.Wrap(card, new DropShadowEffect { BlurRadius = 40, ShadowDepth = 12, Direction = 270, Opacity = UiTheme.ShadowOpacity, Color = Colors.Black }, 16);
            Content = _frame;

            // PreviewKeyDown tunnels, so Esc closes the window even when a button or the scroll
            // viewer has focus.
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; CloseAnimated(); } };
            // Fades the frame in over 180 ms and springs the scale from 0.96 to 1 over 320 ms.
            Loaded += (_, _) =>
            {
                Anim.To(_frame, OpacityProperty, 1, 180);
                Anim.To(_scale, ScaleTransform.ScaleXProperty, 1, 320, Anim.Spring);
                Anim.To(_scale, ScaleTransform.ScaleYProperty, 1, 320, Anim.Spring);
            };
        }

        /// <summary>
        /// Called both by SavedTo after an automatic save and by Save after the dialog; the latest
        /// path replaces the earlier one.
        /// </summary>
        public void Saved(string path)
        {
            _path = path;
            _savedText.Text = Lang.T("已保存到 ", "Saved to ") + path;
            _savedText.Visibility = _folderBtn.Visibility = Visibility.Visible;
        }

        private async void Copy()
        {
            bool ok = false;
            // An exception counts as a failure, just like CopyAsync returning false.
            try { ok = await Output.CopyAsync(Bmp); } catch { }
            if (ok) ToastHost.Show(Lang.T("已复制到剪贴板", "Copied to clipboard"), $"{Bmp.PixelWidth} × {Bmp.PixelHeight}");
            else ToastHost.Show(Lang.T("复制失败", "Copy failed"), Lang.T("剪贴板被其他程序占用，稍后再试", "Another app is using the clipboard. Try again."));
        }

        // 每次都让用户选位置：固定文件夹模式下图已经自动存过一份了。
        private async void Save()
        {
            string? path;
            // The preview is passed as the dialog owner; a null path means the dialog was
            // cancelled.
            try { path = await Output.SaveAsInBackground(Bmp, this); }
            catch (Exception e) { ToastHost.Show(Lang.T("保存失败", "Save failed"), e.Message, null, null, 0, ToastKind.Error); return; }
            if (path == null) return;   // 对话框取消了
            Saved(path);
            // The toast's action opens the folder of the file just saved.
            ToastHost.Show(Lang.T("已保存", "Saved"), Path.GetFileName(path), () => Theme.OpenFolder(null, path));
        }

        private void CloseAnimated()
        {
            // Repeated Esc presses or close clicks do not restart the animation, so Close runs
            // only once.
            if (_closing) return;
            _closing = true;
            Anim.To(_scale, ScaleTransform.ScaleXProperty, 0.96, 150, Anim.In);
            Anim.To(_scale, ScaleTransform.ScaleYProperty, 0.96, 150, Anim.In);
            // The window actually closes after the 150 ms fade; Closed then removes it from _open.
            Anim.To(_frame, OpacityProperty, 0, 150, Anim.In, onDone: Close);
        }
    }
}
