/*
 * Shows one borderless update dialog that steps through five panels: the offer, download progress,
 * verifying, ready and error. The static Open keeps a single instance in _open, and later calls
 * bring that window forward, possibly replacing its info or making it forced. Once the window has
 * loaded, Begin does one of three things: it attaches to an UpdateJob already under way for the
 * same version, shows the offer, or, when forced, starts the download. From then on the job's
 * Changed events go through OnJob into Go, which cross-fades the panels. A forced window hides its
 * close and cancel buttons, stays topmost and refuses to close until PrepareQuit runs. Closing
 * while a download is running hands the job to Updater.ContinueInToast.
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
using Shapes = System.Windows.Shapes;

namespace OldSnap.UI;

public sealed class UpdateWindow : Window
{
    // 一时只开一个。再点一次检查更新就把它顶回最前、把新消息放上去，而不是叠出第二个一模一样的窗。
    private static UpdateWindow? _open;
    /// <summary>
    /// Set only by PrepareQuit and never cleared here. It lets a forced window pass the Closing
    /// guard and CloseAnimated, and it stops the Closed handler from handing a running job to a
    /// toast.
    /// </summary>
    private static bool _quitting;

    public static bool IsOpen => _open is not null;

    /// <summary>
    /// A null info is ignored. When a window is already open, a forced request upgrades a
    /// non-forced window through MakeForced. Otherwise the info is swapped only if the version
    /// differs and the offer panel is still showing, so a download or error in progress keeps the
    /// info it started with.
    /// </summary>
    public static void Open(UpdateInfo info, bool forced = false)
    {
        if (info is null) return;

        if (_open is not null)
        {
            if (forced && !_open._forced) _open.MakeForced(info);
            else if (_open._info.Version != info.Version && _open._state == State.Available)
            {
                _open._info = info;
                _open.SetInfo();
            }
            _open.Bring();
            return;
        }

        // Begin is not called here; it runs from the Loaded handler after the window has been
        // sized and centred.
        _open = new UpdateWindow(info, forced);
        _open.Show();
        _open.Activate();
    }

    // 开着就把它顶到最前面；没开但有强制更新就打开它。
    public static void FocusExisting()
    {
        // When no window is open, this reopens one only if Updater.Forced holds an update, and
        // that window opens already forced.
        if (_open is not null) _open.Bring();
        else if (Updater.Forced is { } forced) Open(forced, forced: true);
    }

    // 让更新窗口知道正在退出，允许关掉它。
    public static void PrepareQuit() => _quitting = true;

    /// <summary>
    /// None means no panel has been shown yet; Go uses it to snap the first panel in without a
    /// transition.
    /// </summary>
    private enum State { None, Available, Downloading, Verifying, Ready, Error }

    /// <summary>
    /// The window message sent when the monitor DPI changes; OnHwndMessage reacts to it.
    /// </summary>
    private const int WM_DPICHANGED = 0x02E0;

    private readonly Border _card;
    private readonly Grid _frame;
    /// <summary>
    /// Shared by the open spring (0.96 to 1), the close shrink (back to 0.96) and the pulse in
    /// Bring (from 0.98).
    /// </summary>
    private readonly ScaleTransform _scale = new(0.96, 0.96);
    private readonly DropShadowEffect _shadow = new()
    {
        BlurRadius = 40, ShadowDepth = 12, Direction = 270,
        Opacity = UiTheme.ShadowOpacity, Color = Colors.Black,
    };
    private readonly TextBlock _title, _sub;
    private readonly Button _closeBtn;
    private readonly Grid _host;
    /// <summary>
    /// All five panels sit in the same cell of _host, and Go picks which one is visible.
    /// </summary>
    private readonly FrameworkElement _pAvail, _pDown, _pVerify, _pReady, _pError;
    private readonly TextBlock _notesA, _metaA;
    private readonly Button _skipBtn, _laterBtn, _updateBtn;
    private readonly TextBlock _notesD, _downLabel, _pct, _stats;
    private readonly Grid _track;
    private readonly Border _fill;
    private readonly Button _cancelBtn;
    private readonly Shapes.Path _readyCheck;
    private readonly Ellipse _readyDot;
    private readonly TextBlock _errTitle, _errDetail;
    private readonly Button _retryBtn, _siteBtn, _quitBtn;

    private UpdateInfo _info;
    private bool _forced;
    /// <summary>
    /// Becomes true after the first successful DragMove; from then on DPI changes no longer
    /// re-centre the window.
    /// </summary>
    private bool _dragged;
    /// <summary>
    /// Set by CloseAnimated and by Closed. It stops a second close, stops the apply timer from
    /// installing, and stops Retry from acting after its await.
    /// </summary>
    private bool _closing;
    private State _state = State.None;
    private UpdateJob? _job;
    /// <summary>
    /// Holds the 1.5 second pause between the Ready panel and Updater.Apply; it is stopped on
    /// close.
    /// </summary>
    private DispatcherTimer? _applyTimer;

    private UpdateWindow(UpdateInfo info, bool forced)
    {
        _info = info;
        _forced = forced;

        // With no system frame and a transparent background, the rounded card and its shadow are
        // the whole visible window. SizeToContent sizes the window from the 460 wide card plus its
        // 24 margin.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Title = Lang.T("OldSnap 更新", "OldSnap Update");
        FontFamily = (FontFamily)FindResource("UiFont");
        UseLayoutRounding = true;
        ShowInTaskbar = true;
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/oldsnap.ico"));

        var fg = UiTheme.B("W.Fg");
        var mut = UiTheme.B("W.Mut");
        var mono = (FontFamily)FindResource("MonoFont");

        var logo = new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/oldsnap-64.png")),
            Width = 44, Height = 44, VerticalAlignment = VerticalAlignment.Top,
        };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);

        _title = new TextBlock
        {
            Foreground = fg, FontSize = 17, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 28, 0),
        };
        _sub = new TextBlock
        {
            Foreground = mut, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            LineHeight = 18, Margin = new Thickness(0, 4, 0, 0),
        };

        var heading = new StackPanel
        {
            Margin = new Thickness(14, 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        heading.Children.Add(_title);
        heading.Children.Add(_sub);

        var hero = new Grid();
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hero.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(heading, 1);
        hero.Children.Add(logo);
        hero.Children.Add(heading);

        _closeBtn = new Button
        {
            Style = (Style)FindResource("W.Icon"),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -6, -10, 0),
            Content = new Shapes.Path { Style = (Style)FindResource("IconPath"), Data = (Geometry)FindResource("I.Close") },
            ToolTip = Lang.T("关闭", "Close"),
        };
        // In forced mode this button is hidden, and CloseAnimated would refuse anyway.
        _closeBtn.Click += (_, _) => CloseAnimated();
        Grid.SetColumnSpan(_closeBtn, 2);
        hero.Children.Add(_closeBtn);

        _skipBtn = new Button
        {
            Style = (Style)FindResource("W.Icon"),
            Content = Lang.T("跳过这个版本", "Skip this version"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(-8, 0, 0, 0),
        };
        // Stores the skipped version in settings before closing, and SaveSoon queues the write.
        _skipBtn.Click += (_, _) => { App.Settings.SkippedVersion = _info.Version; App.Settings.SaveSoon(); CloseAnimated(); };

        _laterBtn = new Button { Style = (Style)FindResource("W.Ghost"), Content = Lang.T("稍后", "Later"), Padding = new Thickness(14, 8, 14, 8) };
        _laterBtn.Click += (_, _) => CloseAnimated();

        _updateBtn = new Button { Style = (Style)FindResource("W.Accent"), Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(8, 0, 0, 0) };
        // Only a trusted package is downloaded inside the window; otherwise the user is sent to
        // the download site.
        _updateBtn.Click += (_, _) => { if (_info.Trusted) StartDownload(); else OpenSite(); };

        var buttonsA = Buttons(_skipBtn, _laterBtn, _updateBtn);

        _metaA = new TextBlock
        {
            Foreground = mut, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            LineHeight = 17, Margin = new Thickness(2, 10, 2, 14),
        };
        // Buttons are docked first at the bottom, the meta text above them, and the notes box is
        // added last so it fills the space left over.
        DockPanel.SetDock(buttonsA, Dock.Bottom);
        DockPanel.SetDock(_metaA, Dock.Bottom);

        var notesHost = NotesBox(out _notesA);

        var availablePanel = new DockPanel();
        availablePanel.Children.Add(buttonsA);
        availablePanel.Children.Add(_metaA);
        availablePanel.Children.Add(notesHost);
        _pAvail = availablePanel;

        _downLabel = new TextBlock { Foreground = fg, FontSize = 13, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 3) };
        _pct = new TextBlock { Foreground = fg, FontFamily = mono, FontSize = 22, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right, Text = "0%" };

        var downHead = new Grid();
        downHead.Children.Add(_downLabel);
        downHead.Children.Add(_pct);

        _track = new Grid { Height = 8, Margin = new Thickness(0, 10, 0, 0) };
        var trackBg = new Border { CornerRadius = new CornerRadius(4), Background = UiTheme.B("W.Track") };
        // Starts at zero width; RenderProgress animates it to the fraction of the track width.
        _fill = new Border { CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        _fill.SetResourceReference(Border.BackgroundProperty, "AccentBrush");

        // 进度条顶上的一道光。
        var shimmer = new Border
        {
            Width = 90, HorizontalAlignment = HorizontalAlignment.Left,
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 0),
                new GradientStop(Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF), 0.5),
                new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 1),
            }, new Point(0, 0.5), new Point(1, 0.5)),
            RenderTransform = new TranslateTransform(-90, 0),
            IsHitTestVisible = false,
        };
        // The shimmer lives inside the fill, so it only sweeps across the part of the bar already
        // filled.
        var fillClip = new Grid();
        fillClip.Children.Add(shimmer);
        _fill.Child = fillClip;
        // A RectangleGeometry is fixed in size, so the clip is rebuilt whenever the fill's width
        // changes. Its radius of 4 matches CornerRadius, which keeps the shimmer inside the
        // rounded fill.
        _fill.SizeChanged += (_, _) => _fill.Clip = new RectangleGeometry(new Rect(0, 0, _fill.ActualWidth, _fill.ActualHeight), 4, 4);

        _track.Children.Add(trackBg);
        _track.Children.Add(_fill);
        ((TranslateTransform)shimmer.RenderTransform).BeginAnimation(TranslateTransform.XProperty,
            Anim.Decor(new DoubleAnimation(-90, 420, new Duration(TimeSpan.FromMilliseconds(1500))) { RepeatBehavior = RepeatBehavior.Forever }));

        _stats = new TextBlock { Foreground = mut, FontFamily = mono, FontSize = 11.5, Margin = new Thickness(0, 9, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };

        var downInner = new StackPanel();
        downInner.Children.Add(downHead);
        downInner.Children.Add(_track);
        downInner.Children.Add(_stats);

        _cancelBtn = new Button { Style = (Style)FindResource("W.Ghost"), Content = Lang.T("取消", "Cancel"), Padding = new Thickness(14, 8, 14, 8) };
        // After a cancel the job reports Cancelled, and OnJob returns to the offer, or starts
        // again when forced.
        _cancelBtn.Click += (_, _) => _job?.Cancel();
        // With a null left and right, cancel sits alone in the right-aligned group.
        var cancelRow = Buttons(null, _cancelBtn, null);
        cancelRow.Margin = new Thickness(0, 14, 0, 0);

        var downNotes = NotesBox(out _notesD);
        downNotes.Margin = new Thickness(0, 16, 0, 0);

        // The progress block is docked at the top and the cancel row at the bottom; the notes fill
        // the middle as the last child.
        var downPanel = new DockPanel();
        DockPanel.SetDock(downInner, Dock.Top);
        DockPanel.SetDock(cancelRow, Dock.Bottom);
        downPanel.Children.Add(downInner);
        downPanel.Children.Add(cancelRow);
        downPanel.Children.Add(downNotes);
        _pDown = downPanel;
        // 校验和就绪都只停几百毫秒，却是整套更新里最值得被看见的两拍。
        var spinnerHost = new Grid { Width = 44, Height = 44, HorizontalAlignment = HorizontalAlignment.Center };
        spinnerHost.Children.Add(new Ellipse { Stroke = UiTheme.B("W.Track"), StrokeThickness = 3 });
        // A quarter arc from the top point to the right point of a circle with radius 20.5 centred
        // at 22,22, which keeps the 3 wide stroke inside the 44 box. It spins about that centre
        // once every 900 ms.
        var sweep = new Shapes.Path
        {
            Data = Geometry.Parse("M22,1.5 A20.5,20.5 0 0 1 42.5,22"),
            StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            RenderTransform = new RotateTransform(0, 22, 22),
        };
        sweep.SetResourceReference(Shapes.Shape.StrokeProperty, "AccentBrush");
        ((RotateTransform)sweep.RenderTransform).BeginAnimation(RotateTransform.AngleProperty,
            Anim.Decor(new DoubleAnimation(0, 360, new Duration(TimeSpan.FromMilliseconds(900))) { RepeatBehavior = RepeatBehavior.Forever }));
        spinnerHost.Children.Add(sweep);
        _pVerify = Centered(spinnerHost, Lang.T("正在校验安装包", "Verifying the package"), Lang.T("核对 SHA-256 和数字签名，确认文件完整、没被改过", "Checking SHA-256 and the signature to make sure nothing was altered"), null);

        var readyHost = new Grid { Width = 56, Height = 56, HorizontalAlignment = HorizontalAlignment.Center };
        // Starts faint and at 0.4 scale; AnimateCheck springs it up to full size when Ready
        // appears.
        _readyDot = new Ellipse
        {
            Opacity = 0.18, RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(0.4, 0.4),
        };
        _readyDot.SetResourceReference(Shapes.Shape.FillProperty, "AccentBrush");
        // WPF scales dash lengths and the offset by StrokeThickness 3, giving a dash and gap of 33
        // each. The tick is about 31 long (10.3 + 20.9), so an offset of 11 shows only gap and
        // hides it, while an offset of 0 shows it whole.
        _readyCheck = new Shapes.Path
        {
            Data = Geometry.Parse("M17,29 L24.5,36 L39,21"),
            StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round, StrokeDashArray = new DoubleCollection { 11, 11 }, StrokeDashOffset = 11,
        };
        _readyCheck.SetResourceReference(Shapes.Shape.StrokeProperty, "W.AccentText");
        readyHost.Children.Add(_readyDot);
        readyHost.Children.Add(_readyCheck);
        _pReady = Centered(readyHost, Lang.T("装好就重启，几秒钟", "Restarting to finish, just a few seconds"), Lang.T("OldSnap 会自己关掉再打开，你什么都不用做", "OldSnap will close and reopen by itself. Nothing for you to do"), null);

        // 出错不能是死胡同
        var errHost = new Grid { Width = 44, Height = 44, HorizontalAlignment = HorizontalAlignment.Center };
        var errRing = new Ellipse { Opacity = 0.16 };
        errRing.SetResourceReference(Shapes.Shape.FillProperty, "W.Danger");
        // A vertical stroke with a second 0.1 long segment below it; the round caps turn that
        // segment into a dot.
        var errMark = new Shapes.Path { Data = Geometry.Parse("M22,13 V24.5 M22,30.5 V30.6"), StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        errMark.SetResourceReference(Shapes.Shape.StrokeProperty, "W.Danger");
        errHost.Children.Add(errRing);
        errHost.Children.Add(errMark);
        // Created empty and handed to Centered for styling; ShowError writes their text later.
        _errTitle = new();
        _errDetail = new();
        _quitBtn = new Button
        {
            Style = (Style)FindResource("W.Icon"),
            Content = Lang.T("退出 OldSnap", "Quit OldSnap"),
            Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(-8, 0, 0, 0),
        };
        _quitBtn.SetResourceReference(Control.ForegroundProperty, "W.Danger");
        // PrepareQuit must come first so the forced window's Closing guard lets the quit close it.
        _quitBtn.Click += (_, _) => { PrepareQuit(); App.Quit(); };
        _siteBtn = new Button { Style = (Style)FindResource("W.Ghost"), Content = Lang.T("去官网下载", "Download from website"), Padding = new Thickness(14, 8, 14, 8) };
        _siteBtn.Click += (_, _) => OpenSite();
        _retryBtn = new Button { Style = (Style)FindResource("W.Accent"), Content = Lang.T("重试", "Try again"), Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(8, 0, 0, 0) };
        _retryBtn.Click += (_, _) => Retry();

        // Title and sub are null, so the passed blocks keep their own text, which ShowError fills
        // in.
        _pError = Centered(errHost, null, null, Buttons(_quitBtn, _siteBtn, _retryBtn), _errTitle, _errDetail);

        // The fixed height keeps the card the same size whichever panel is showing, so the window
        // doesn't resize on each swap.
        _host = new Grid { Height = 270, Margin = new Thickness(0, 20, 0, 0) };
        // Every panel gets its own TranslateTransform here; Go casts RenderTransform to it for the
        // slide-in.
        foreach (var p in new FrameworkElement[] { _pAvail, _pDown, _pVerify, _pReady, _pError })
        {
            p.Visibility = Visibility.Collapsed;
            p.Opacity = 0;
            p.RenderTransform = new TranslateTransform();
            _host.Children.Add(p);
        }

        var body = new StackPanel();
        body.Children.Add(hero);
        body.Children.Add(_host);

        _card = new Border
        {
            Width = 460,
            Margin = new Thickness(24),
            Padding = new Thickness(28, 26, 28, 22),
            Background = UiTheme.B("W.Bg"),
            BorderBrush = UiTheme.B("W.Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Child = body,
            Opacity = 0,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _scale,
        };
        _frame = CardShadow.Wrap(_card, _shadow, 16);

        Content = _frame;

        MouseLeftButtonDown += OnCardMouseDown;
        PreviewKeyDown += OnKeyDown;
        // Cancelling here also stops system close requests on a forced window. The exceptions are
        // an explicit quit and dispatcher shutdown.
        Closing += (_, e) => { if (_forced && !_quitting && !Dispatcher.HasShutdownStarted) e.Cancel = true; };
        // The hook needs the window handle, which only exists once SourceInitialized fires.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(OnHwndMessage);
        // Centering waits for Loaded so the real content size is known. Begin runs after the
        // entrance animation has started.
        Loaded += (_, _) =>
        {
            Center();
            Anim.To(_frame, OpacityProperty, 1, 180);
            Anim.To(_scale, ScaleTransform.ScaleXProperty, 1, 320, Anim.Spring);
            Anim.To(_scale, ScaleTransform.ScaleYProperty, 1, 320, Anim.Spring);
            Begin();
        };
        // _open is cleared only if it still points to this window. The job is read before Detach
        // so a running download can still go on in the background.
        Closed += (_, _) =>
        {
            _closing = true;
            _applyTimer?.Stop();
            _applyTimer = null;
            if (ReferenceEquals(_open, this)) _open = null;
            UiTheme.Changed -= OnThemeChanged;
            var job = _job;
            Detach();
            // 窗口关掉不等于放弃 —— 下载转到后台继续
            if (job is not null && job.Running && !_quitting) Updater.ContinueInToast(job);
        };
        UiTheme.Changed += OnThemeChanged;

        ApplyChrome();
        SetInfo();
    }

    /// <summary>
    /// Fades the shadow to the new theme's opacity over 280 ms instead of jumping.
    /// </summary>
    private void OnThemeChanged()
    {
        Anim.To(_shadow, DropShadowEffect.OpacityProperty, UiTheme.ShadowOpacity, 280);
    }

    // 左边一个按钮，右边一组
    private static Grid Buttons(Button? left, Button? mid, Button? right)
    {
        var g = new Grid();
        if (left is not null) g.Children.Add(left);

        var group = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        if (mid is not null) group.Children.Add(mid);
        if (right is not null) group.Children.Add(right);
        g.Children.Add(group);
        return g;
    }

    /// <summary>
    /// The notes TextBlock is returned through out so SetInfo can fill it; the scroll viewer is
    /// wrapped in a bordered field.
    /// </summary>
    private Border NotesBox(out TextBlock text)
    {
        text = new TextBlock
        {
            Foreground = UiTheme.B("W.Fg"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            LineHeight = 19, Margin = new Thickness(14, 11, 16, 11),
        };
        var scroll = new ScrollViewer { Style = (Style)FindResource("W.Scroll"), Content = text };
        return new Border
        {
            Background = UiTheme.B("W.Field"),
            BorderBrush = UiTheme.B("W.Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = scroll,
        };
    }

    /// <summary>
    /// A passed block is reused and restyled, otherwise a new one is made. A null title or sub
    /// keeps the block's current text. The icon and texts are centred in the space above the docked
    /// buttons.
    /// </summary>
    private FrameworkElement Centered(FrameworkElement icon, string? title, string? sub, Grid? buttons, TextBlock? titleBlock = null, TextBlock? subBlock = null)
    {
        var titleText = titleBlock ?? new TextBlock();
        titleText.Text = title ?? titleText.Text;
        titleText.Foreground = UiTheme.B("W.Fg");
        titleText.FontSize = 15;
        titleText.FontWeight = FontWeights.SemiBold;
        titleText.TextAlignment = TextAlignment.Center;
        titleText.TextWrapping = TextWrapping.Wrap;
        titleText.Margin = new Thickness(10, 16, 10, 0);

        var subText = subBlock ?? new TextBlock();
        subText.Text = sub ?? subText.Text;
        subText.Foreground = UiTheme.B("W.Mut");
        subText.FontSize = 12;
        subText.LineHeight = 18;
        subText.TextAlignment = TextAlignment.Center;
        subText.TextWrapping = TextWrapping.Wrap;
        subText.Margin = new Thickness(16, 6, 16, 0);

        var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        inner.Children.Add(icon);
        inner.Children.Add(titleText);
        inner.Children.Add(subText);

        var panel = new DockPanel();
        if (buttons is not null)
        {
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
        }
        panel.Children.Add(inner);
        return panel;
    }

    /// <summary>
    /// Called again by MakeForced and Retry when the forced flag changes, so the chrome follows the
    /// current mode.
    /// </summary>
    private void ApplyChrome()
    {
        Topmost = _forced;
        _closeBtn.Visibility = _forced ? Visibility.Collapsed : Visibility.Visible;
        _cancelBtn.Visibility = _forced ? Visibility.Collapsed : Visibility.Visible;
        _quitBtn.Visibility = _forced ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rewrites every text that depends on _info, including both notes blocks and the download
    /// label, so it is safe to call again after _info changes. The size suffix is dropped when
    /// FormatSize returns an empty string.
    /// </summary>
    private void SetInfo()
    {
        var v = _info.Version;
        var size = Updater.FormatSize(_info.Size);

        if (_forced)
        {
            _title.Text = Lang.T("这个版本需要更新后才能继续用", "This version needs an update to keep working");
            _sub.Text = _info.BelowMinVersion
                ? Lang.T("旧版本和服务器不兼容了，更新到 " + v + " 就能接着用。", "This version no longer works with the server. Updating to " + v + " fixes that.")
                : Lang.T("更新到 " + v + " 才能接着用，这次改了什么写在下面。", "Update to " + v + " to keep going. Here's what changed.");
        }
        else
        {
            _title.Text = Lang.T("OldSnap " + v + " 可以更新了", "OldSnap " + v + " is available");
            _sub.Text = Lang.T("当前 " + Cloud.Version, "You have " + Cloud.Version) + (size.Length > 0 ? Lang.T(" · 下载约 " + size, " · about " + size) : "");
        }

        var notes = _info.Notes;
        foreach (var n in new[] { _notesA, _notesD })
        {
            // Empty notes get a placeholder in the muted colour instead of showing a blank box.
            n.Text = notes.Length > 0 ? notes : Lang.T("这次没写更新说明。", "No release notes this time.");
            n.Foreground = UiTheme.B(notes.Length > 0 ? "W.Fg" : "W.Mut");
        }

        if (_info.Trusted)
        {
            _updateBtn.Content = Lang.T("立即更新", "Update now");
            _metaA.Text = Lang.T("安装包有数字签名，下载后校验通过才会替换。更新完会自动重启。",
                "The package is signed and verified before anything is replaced. OldSnap restarts by itself.");
        }
        else
        {
            _updateBtn.Content = Lang.T("去官网下载", "Download from website");
            _metaA.Text = Updater.SignatureMessage();
        }

        _downLabel.Text = Lang.T("正在下载 " + v, "Downloading " + v);
    }

    // 从可跳过变成强制
    private void MakeForced(UpdateInfo info)
    {
        _info = info;
        _forced = true;
        ApplyChrome();
        SetInfo();
        if (_state is State.Available or State.None) Begin();
    }

    // ---- Drive ----
    // The window starts a download only when it wants one. Open() can be asked
    // again while one is already running (a second click on "Check for updates"),
    // and then it must not throw the finished file away and start over.
    private void Begin()
    {
        // A job is reused only for the same version and only while it is running or Ready. A
        // failed or cancelled job, or a job for another version, leads to a new decision below.
        var running = Updater.Job;
        if (running is not null && running.Info.Version == _info.Version &&
            (running.Running || running.Stage == UpdateJob.Stages.Ready))
        {
            Attach(running);
            return;
        }

        if (!_forced)
        {
            Go(State.Available);
            return;
        }

        // A forced update with an untrusted package can't be installed here, so it goes straight
        // to the error panel with its site and quit buttons.
        if (_info.Trusted) StartDownload();
        else ShowError(new UpdateFailure(Updater.SignatureMessage()));
    }

    private void StartDownload() => Attach(Updater.StartDownload(_info));

    /// <summary>
    /// The subscription changes only when the job is a different one. OnJob runs at once so the
    /// panel matches a job that may already be verifying or Ready.
    /// </summary>
    private void Attach(UpdateJob job)
    {
        if (!ReferenceEquals(_job, job))
        {
            Detach();
            _job = job;
            _job.Changed += OnJob;
        }

        // The window owns the download while it is open — make sure the ambient
        // toast from a background check is gone, or both surfaces show the same.
        Updater.HideToast();
        OnJob();
    }

    /// <summary>
    /// Unsubscribing matters because the job can outlive the window once it moves to a toast.
    /// </summary>
    private void Detach()
    {
        if (_job is not null) _job.Changed -= OnJob;
        _job = null;
    }

    /// <summary>
    /// Maps the job's stage to a panel. For Verifying the bar is rendered before the swap so the
    /// last progress value is drawn first.
    /// </summary>
    private void OnJob()
    {
        var job = _job;
        if (job is null) return;

        switch (job.Stage)
        {
            case UpdateJob.Stages.Downloading:
                Go(State.Downloading);
                RenderProgress(job.Progress);
                break;

            case UpdateJob.Stages.Verifying:
                RenderProgress(job.Progress);
                Go(State.Verifying);
                break;

            case UpdateJob.Stages.Ready:
                // A job can fire Changed more than once while Ready. This guard keeps the install
                // timer from restarting each time.
                if (_state != State.Ready)
                {
                    Go(State.Ready);

                    // 让「就绪」停顿 1.5 秒再装
                    _applyTimer?.Stop();
                    // The tick stops the timer first so Apply runs at most once. It also skips the
                    // install if the window is closing or hidden, and any failure from Apply lands
                    // on the error panel.
                    _applyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                    _applyTimer.Tick += (_, _) =>
                    {
                        _applyTimer?.Stop();
                        if (_closing || !IsVisible) return;
                        try { Updater.Apply(job.File); } catch (Exception e) { ShowError(e); }
                    };
                    _applyTimer.Start();
                }
                break;

            case UpdateJob.Stages.Failed:
                ShowError(job.Error);
                break;

            // A forced update can't be dropped, so a cancel starts a new download right away.
            case UpdateJob.Stages.Cancelled:
                if (_forced) StartDownload();
                else Go(State.Available);
                break;
        }
    }

    /// <summary>
    /// Example: with Received above 0 and a fraction of 0.987, the label reads 98%, because it
    /// floors. A negative fraction means the total size is unknown, so the label reads an ellipsis
    /// and the bar fills the track at reduced opacity.
    /// </summary>
    private void RenderProgress(UpdateProgress p)
    {
        var fraction = p.Fraction;

        if (p.Received <= 0)
        {
            _pct.Text = "0%";
            _stats.Text = Lang.T("正在连接下载服务器…", "Connecting to the download server…");
        }
        else
        {
            _pct.Text = fraction >= 0 ? $"{Math.Floor(fraction * 100):0}%" : "…";
            _stats.Text = p.Stats();
        }

        // Before layout the track reports 0 width, so 404 stands in for the track width.
        var max = _track.ActualWidth > 0 ? _track.ActualWidth : 404;

        if (fraction < 0 && p.Received > 0)
        {
            // 不知道总大小时拉不出一条有意义的进度条
            _fill.Opacity = 0.45;
            Anim.To(_fill, WidthProperty, max, 200);
            return;
        }

        _fill.Opacity = 1;
        // Example: a fraction of 0.25 on a 402 wide track animates the fill to 100.5. The inner
        // Math.Max keeps a negative fraction from producing a negative width while Received is
        // still 0.
        Anim.To(_fill, WidthProperty, Math.Max(0, max * Math.Max(0, fraction)), 180, Anim.Out);
    }

    /// <summary>
    /// An UpdateFailure supplies its own title and detail; any other exception gets a generic title
    /// with its message as the detail. An empty detail is collapsed so the title stays centred.
    /// </summary>
    private void ShowError(Exception? ex)
    {
        if (ex is UpdateFailure f)
        {
            _errTitle.Text = f.Message;
            _errDetail.Text = f.Detail ?? "";
        }
        else
        {
            _errTitle.Text = Lang.T("更新没装上", "The update didn't install");
            _errDetail.Text = ex?.Message ?? "";
        }

        _errDetail.Visibility = string.IsNullOrEmpty(_errDetail.Text) ? Visibility.Collapsed : Visibility.Visible;
        _retryBtn.IsEnabled = true;
        Go(State.Error);
    }

    /// <summary>
    /// The button is disabled while the fetch runs so repeated clicks can't start overlapping
    /// fetches. ShowError enables it again on every failure path.
    /// </summary>
    private async void Retry()
    {
        _retryBtn.IsEnabled = false;

        UpdateInfo? fresh;
        try
        {
            // The fetch is cancelled after 20 seconds, and that cancellation lands in the catch
            // like any other error.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            fresh = await Updater.FetchAsync(cts.Token);
        }
        catch (Exception e)
        {
            ShowError(new UpdateFailure(Cloud.Explain(e), null, retry: true));
            return;
        }
        // The window was closed during the fetch, so nothing is shown or attached to it.
        if (_closing) return;

        // 不再需要更新 —— 提示一下就关掉
        if (fresh is null)
        {
            // _forced is cleared before CloseAnimated, otherwise the forced guard would keep the
            // window open.
            if (_forced) Updater.ReleaseForced();
            _forced = false;
            ToastHost.Show(Lang.T("已经是最新版本", "You're up to date"), Cloud.Version, null, null, 0, ToastKind.Info);
            CloseAnimated();
            return;
        }

        // 又变成可跳过的（服务端放宽了 min）也放开这扇门。
        if (_forced && !fresh.BelowMinVersion)
        {
            // The update is still offered, but since it no longer blocks the app, the close and
            // cancel buttons come back.
            Updater.ReleaseForced();
            _forced = false;
            ApplyChrome();
        }
        _info = fresh;
        SetInfo();

        if (fresh.Trusted) StartDownload();
        else ShowError(new UpdateFailure(Updater.SignatureMessage()));
    }

    private static void OpenSite() => Cloud.OpenUrl("https://updates.example/#download");

    // ---- Animated swap ----
    private FrameworkElement? Panel(State s) => s switch
    {
        State.Available => _pAvail,
        State.Downloading => _pDown,
        State.Verifying => _pVerify,
        State.Ready => _pReady,
        State.Error => _pError,
        _ => null,
    };

    /// <summary>
    /// Calling Go with the current state does nothing. The first panel appears instantly; later
    /// ones fade in over 220 ms and slide up 8 after a 70 ms delay, while the old panel fades out
    /// over 140 ms.
    /// </summary>
    private void Go(State s)
    {
        if (_state == s) return;

        var from = Panel(_state);
        var to = Panel(s);
        var first = _state == State.None;
        _state = s;

        if (to is not null)
        {
            to.Visibility = Visibility.Visible;
            var ty = (TranslateTransform)to.RenderTransform;
            if (first) { Anim.Set(to, OpacityProperty, 1); Anim.Set(ty, TranslateTransform.YProperty, 0); }
            else
            {
                Anim.To(to, OpacityProperty, 1, 220, null, from: 0, delayMs: 70);
                Anim.To(ty, TranslateTransform.YProperty, 0, 320, Anim.Out, from: 8, delayMs: 70);
            }
        }

        if (from is not null && from != to)
        {
            Anim.To(from, OpacityProperty, 0, 140, Anim.In, onDone: () =>
            {
                // The old panel is collapsed only if it hasn't become current again during the
                // fade, which happens with a quick A to B to A switch.
                if (Panel(_state) != from) from.Visibility = Visibility.Collapsed;
            });
        }

        // Each entry into Ready replays the ring and the tick from their start values.
        if (s == State.Ready) AnimateCheck();
    }

    /// <summary>
    /// The ring starts 80 ms in and the tick 220 ms in, so the circle grows before the tick draws.
    /// </summary>
    private void AnimateCheck()
    {
        var ringScale = (ScaleTransform)_readyDot.RenderTransform;
        Anim.To(ringScale, ScaleTransform.ScaleXProperty, 1, 420, Anim.Spring, from: 0.4, delayMs: 80);
        Anim.To(ringScale, ScaleTransform.ScaleYProperty, 1, 420, Anim.Spring, from: 0.4, delayMs: 80);
        Anim.To(_readyCheck, Shapes.Shape.StrokeDashOffsetProperty, 0, 420, Anim.Out, from: 11, delayMs: 220);
    }

    // ---- Placement ----
    private void Center()
    {
        try
        {
            // Example: a work area 1920 wide and 1040 tall at the origin, a window of 600 by 500
            // and a scale of 1.5 give x = 660 and y = 270 - 30 = 240. The upward shift of 20 is
            // scaled by the monitor scale and clamped at 0.
            var mon = Screens.AtCursor();
            var rect = Screens.RectOf(this);
            int w = rect.Width, h = rect.Height;
            // A zero size means there is nothing to measure yet, so the window stays where it is.
            if (w <= 0 || h <= 0) return;

            int x = mon.Work.X + (mon.Work.Width - w) / 2;
            int y = mon.Work.Y + Math.Max(0, (mon.Work.Height - h) / 2 - (int)(20 * mon.Scale));
            // 让它在更小的显示器上落得下——强制更新的窗口装不下时标题栏和按钮一起不见
            Screens.Place(this, x, y, w, h, allowShrink: _forced);
        }
        catch { }
    }

    /// <summary>
    /// A minimized or hidden window is restored and shown before Activate. Toggling Topmost off and
    /// on pushes a forced window back above other topmost windows.
    /// </summary>
    private void Bring()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        if (!IsVisible) Show();
        Activate();
        if (_forced) { Topmost = false; Topmost = true; }
        Anim.To(_scale, ScaleTransform.ScaleXProperty, 1, 320, Anim.Spring, from: 0.98);
        Anim.To(_scale, ScaleTransform.ScaleYProperty, 1, 320, Anim.Spring, from: 0.98);
    }

    // 强制更新时只有正在退出才能关掉
    private void CloseAnimated()
    {
        // The timer is stopped so the install can't start during the 150 ms fade-out; Close runs
        // only when the fade ends.
        if (_closing || (_forced && !_quitting)) return;
        _closing = true;
        _applyTimer?.Stop();

        Anim.To(_scale, ScaleTransform.ScaleXProperty, 0.96, 150, Anim.In);
        Anim.To(_scale, ScaleTransform.ScaleYProperty, 0.96, 150, Anim.In);
        Anim.To(_frame, OpacityProperty, 0, 150, Anim.In, onDone: Close);
    }

    // DPI 变了就重新居中；用户拖过之后就不再动它
    private nint OnHwndMessage(nint h, int msg, nint w, nint l, ref bool handled)
    {
        if (msg == WM_DPICHANGED && !_dragged)
            Dispatcher.BeginInvoke(new Action(Center), System.Windows.Threading.DispatcherPriority.Loaded);
        return IntPtr.Zero;
    }

    // ---- Input ----
    private void OnCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A drag starts only from layout and text elements, so presses on buttons do their normal
        // click. DragMove throws if the left button is no longer down, and that is swallowed.
        if (e.OriginalSource is Border or Grid or StackPanel or DockPanel or TextBlock or Image)
        {
            try { DragMove(); _dragged = true; } catch { }
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; that is how
        // Alt+F4 is seen here.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            e.Handled = true;
            if (!_forced) CloseAnimated();
        }
        else if (key == Key.F4 && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && _forced)
        {
            // Alt+F4 is swallowed for a forced window, so it can't even reach the Closing guard.
            e.Handled = true;
        }
    }
}
