/*
 * Runs a step-by-step tutorial window. Each chapter pairs a live scene that plays on a fixed stage
 * with a caption, and a final frame follows the last chapter. The constructor builds the chapter
 * list first and then the layout, and the first chapter is shown once the window has loaded. Go is
 * the single place where the chapter changes. It stops the clock, replaces the scene, slides in
 * new stage and caption content, updates the navigation, and restarts the clock that drives both
 * the scene and the progress bar through Tick. Only one window exists at a time, tracked in a
 * static field that is cleared when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OldSnap.Core;

namespace OldSnap.UI;

/// <summary>使用教学：每一章都真的把那个功能跑一遍给人看。
///
/// 版面是"舞台 + 图注"的一页式讲章：中间一块 620×360 的舞台里是那一章的真实画面，
/// 舞台下面一只细进度条跟着演示循环走，再下面是这一章该记住的话和按键。</summary>
public sealed class TutorialWindow : OnboardWindow
{
    /// <summary>
    /// The stage size is shared by the host grid, its clip, both frame borders, the progress track,
    /// the caption column and the final frame, so these stay aligned when the size changes.
    /// </summary>
    private const double StageW = 620, StageH = 360;

    // 8 章 + 收尾。
    private readonly List<Chapter> _chapters = new();

    /// <summary>
    /// Only this grid's content slides between chapters; the frames around it stay still.
    /// </summary>
    private readonly Grid _stageHost = new() { Width = StageW, Height = StageH };
    private readonly Grid _captionHost = new();
    private readonly Border _progress;
    /// <summary>
    /// Starts at zero width. Tick and Go set only ScaleX, which is the fraction of the current
    /// scene's loop that has elapsed.
    /// </summary>
    private readonly ScaleTransform _progressScale = new(0, 1);
    private readonly StackPanel _dots = new() { Orientation = Orientation.Horizontal,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Holds the visible 6px dots, not their transparent click wrappers, so UpdateNav can animate
    /// each dot's width and colour.
    /// </summary>
    private readonly List<Border> _dotEls = new();
    private readonly Button _prev, _next;
    private readonly TextBlock _counter;
    private readonly ObClock _clock;

    /// <summary>
    /// The scene currently playing. It is null on the final frame, when a scene fails to build, and
    /// after the window closes. Tick ignores ticks while it is null.
    /// </summary>
    private Scene? _scene;
    /// <summary>
    /// Starts at -1 so the first Go(0, 0) is not rejected by the i == _index guard.
    /// </summary>
    private int _index = -1;

    /// <summary>
    /// Tells whether a tutorial window is currently alive. Open and the Closed handler keep this in
    /// sync through _open.
    /// </summary>
    public static bool IsOpen => _open != null;
    private static TutorialWindow? _open;
    /// <summary>
    /// Raised once when the window closes, whether it was finished, skipped or closed with Esc.
    /// </summary>
    public static event Action? Finished;

    public static void Open()
    {
        // A second Open restores and focuses the existing window instead of creating another one.
        if (_open != null)
        {
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
            return;
        }
        _open = new TutorialWindow();
        _open.Show();
        _open.Activate();
    }

    /// <summary>最后一帧停着的是"已经够用了"那个结尾，不是一章。</summary>
    private int Final => _chapters.Count;

    private TutorialWindow() : base(700, 664)
    {
        Title = Lang.T("OldSnap 使用教学", "How OldSnap works");
        // The clock calls Tick with the elapsed time. Go resets Time to 0 before each Start, so
        // every chapter's scene begins from t = 0.
        _clock = new ObClock(Tick, this);

        // Must run before the dot loop below, which creates one dot per chapter plus one for the
        // final frame from _chapters.Count.
        DefineChapters();

        // ── 顶栏：标题 + 进度 + 直接退出 ──
        var head = new StackPanel { Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(Ob.Logo(22));
        var ttl = Ob.Text(Lang.T("使用教学", "How it works"), 14, "W.Fg", true);
        ttl.Margin = new Thickness(10, 0, 0, 0);
        ttl.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(ttl);
        _counter = new TextBlock { FontFamily = Ob.Mono, FontSize = 11.5,
            Margin = new Thickness(12, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _counter.SetResourceReference(TextBlock.ForegroundProperty, "W.Faint");
        head.Children.Add(_counter);

        // Skip, Esc, the final frame's start button and Next past the end all leave through
        // CloseAnimated.
        var skip = Ob.Btn(Lang.T("跳过", "Skip"), "W.Icon", () => CloseAnimated(),
            new Thickness(10, 5, 10, 5));
        skip.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        skip.ToolTip = "Esc";

        var topbar = new Grid { Margin = new Thickness(40, 18, 32, 0), Height = 34 };
        topbar.Children.Add(head);
        topbar.Children.Add(skip);

        // ── 舞台 ──
        // 切换时只滑画面这一层，外框和它里面的底色是静止的，
        // 这样换章的时候只有画面在动，边框不会跟着露出一道缝。
        _stageHost.Clip = new RectangleGeometry(
            new System.Windows.Rect(0, 0, StageW, StageH), 13, 13);
        // This is the shadowed backing plate behind the frame. Hit testing is off so it never
        // takes clicks meant for the scene.
        var outer = new Border { Width = StageW, Height = StageH,
            CornerRadius = new CornerRadius(14), IsHitTestVisible = false,
            CacheMode = new BitmapCache(), Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 26, ShadowDepth = 8, Direction = 270, Color = Colors.Black,
              Opacity = .35, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance } };
        outer.SetResourceReference(Border.BackgroundProperty, "W.Side");
        // Two pixels wider and taller than the stage, so the 1px border sits outside the 620×360
        // content. The host's clip radius of 13 matches the 14 corner radius minus that border.
        var frame = new Border { Width = StageW + 2, Height = StageH + 2, CornerRadius = new CornerRadius(14),
            Child = _stageHost, BorderThickness = new Thickness(1) };
        frame.SetResourceReference(Border.BorderBrushProperty, "W.Line");
        frame.SetResourceReference(Border.BackgroundProperty, "W.Side");
        var stage = new Grid { Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        stage.Children.Add(outer);
        stage.Children.Add(frame);

        // ── 进度条 ──
        _progress = new Border { Width = StageW, Height = 2, CornerRadius = new CornerRadius(1),
            Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Child = new Border { CornerRadius = new CornerRadius(1),
                RenderTransformOrigin = new System.Windows.Point(0, .5),
                RenderTransform = _progressScale } };
        // The outer Border is the track. The inner Border fills it and is scaled from its left
        // edge (origin x = 0), so a ScaleX of 0.25 fills the first quarter.
        _progress.SetResourceReference(Border.BackgroundProperty, "W.Track");
        ((Border)_progress.Child).SetResourceReference(Border.BackgroundProperty, "AccentBrush");

        // The caption column has the stage's width, so text wraps to the same edge as the picture.
        _captionHost.Width = StageW;
        _captionHost.Margin = new Thickness(0, 18, 0, 0);
        _captionHost.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        _captionHost.VerticalAlignment = VerticalAlignment.Top;

        // ── 底部导航：上一步 · 圆点 · 下一步，全部同一排 ──
        _prev = Ob.Btn("←  " + Lang.T("上一步", "Back"), "W.Icon",
            () => Go(_index - 1, -1), new Thickness(10, 6, 12, 6));
        // Back simply asks Go for the previous index. Go ignores -1, and UpdateNav also disables
        // this button on the first chapter.
        _prev.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Next moves forward, or closes the window when it is already on the final frame.
        _next = Ob.Btn(Lang.T("下一步", "Next"), "W.Accent",
            Next, new Thickness(20, 9, 20, 9));
        _next.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        _next.MinWidth = 108;

        // 圆点外面包一圈透明的点击区，方便直接点。
        // 点击成对处理：down 先把事件吃掉，up 再切章。
        for (int i = 0; i <= _chapters.Count; i++)
        {
            // A per-iteration copy, so each click handler jumps to its own dot rather than to the
            // loop's final value.
            int idx = i;
            var dot = new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3),
                Margin = new Thickness(3, 0, 3, 0), Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            dot.SetResourceReference(Border.BackgroundProperty, "W.Track");
            var hit = new Border { Padding = new Thickness(0, 8, 0, 8),
                Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, Child = dot };
            hit.MouseLeftButtonDown += (_, e) => e.Handled = true;
            // The slide direction comes from where the clicked dot sits relative to the current
            // chapter. Clicking the current dot does nothing because Go rejects i == _index.
            hit.MouseLeftButtonUp += (_, e) => { e.Handled = true; Go(idx, idx > _index ? 1 : -1); };
            _dotEls.Add(dot);
            _dots.Children.Add(hit);
        }
        // The navigation row is bottom-aligned in the same container as the content column, so it
        // stays pinned to the window bottom whatever height the caption takes.
        var nav = new Grid { Margin = new Thickness(32, 0, 32, 22), Height = 42,
            VerticalAlignment = VerticalAlignment.Bottom };
        nav.Children.Add(_prev);
        nav.Children.Add(_dots);
        nav.Children.Add(_next);

        var col = new StackPanel();
        col.Children.Add(topbar);
        col.Children.Add(stage);
        col.Children.Add(_progress);
        col.Children.Add(_captionHost);
        Inner.Children.Add(col);
        Inner.Children.Add(nav);

        // Preview means the window handles these keys before the focused button does. Enter
        // therefore always means Next, even when another button has focus.
        PreviewKeyDown += OnKey;
        // Direction 0 is used for the first chapter because there is no previous content to slide
        // away from.
        Loaded += (_, _) => Go(0, 0);
        // Teardown order: the clock stops first so no Tick reaches a disposed scene, then the
        // scene is released, and then _open is cleared so a later Open builds a fresh window.
        Closed += (_, _) =>
        {
            _clock.Stop();
            _scene?.Dispose(); _scene = null;
            _stageHost.Children.Clear();
            _open = null;
            // A subscriber that throws cannot break the close path; its exception is swallowed.
            try { Finished?.Invoke(); } catch { }
        };
    }

    // ──────────────────────────────────────────────────────────
    // 章节定义
    // ──────────────────────────────────────────────────────────

    private void DefineChapters()
    {
        // Hotkey text is read once when the window is built. A hotkey changed while the tutorial
        // is open keeps its old text in these captions until the window is reopened.
        var s = App.Settings;
        string capK = s.CaptureHotkey.ToString(), ocrK = s.OcrHotkey.ToString(),
            pinK = s.PinHotkey.ToString(), recK = s.RecordHotkey.ToString();
        string wheel = Lang.T("滚轮", "Wheel");

        // 图注里的快捷键跟着用户的设定走，不写死。
        Add(() => new CaptureScene(), Lang.T("截图", "Capture"),
            Lang.T("按 " + capK + "，屏幕先定住，再拖出你要的那块。松手后工具栏就在旁边，Enter 复制，Esc 退出。",
                   "Press " + capK + " and the screen freezes. Drag out the part you want; the toolbar shows up right next to it. Enter copies, Esc cancels."),
            (Ob.KeysOf(s.CaptureHotkey), Lang.T("截图", "Capture")), (new[] { "Enter" }, Lang.T("复制", "Copy")), (new[] { "Esc" }, Lang.T("退出", "Cancel")));

        Add(() => new SnapScene(), Lang.T("智能吸附", "Smart snap"),
            Lang.T("不想拖也行。鼠标停在窗口、侧栏或按钮上，框会自己贴过去，单击就选中。滚轮在上下层之间切换。",
                   "No need to drag. Hover a window, a sidebar or a button and the frame snaps to it. Click to take it, scroll to move between layers."),
            (new[] { wheel }, Lang.T("切换上下层", "Change layer")), (new[] { Lang.T("单击", "Click") }, Lang.T("选中", "Select")));

        Add(() => new AnnotateScene(), Lang.T("标注", "Annotate"),
            Lang.T("R 画框，A 画箭头，还有画笔、马赛克、序号和文字。滚轮调粗细，已经画好的选中后也能调，Del 删掉。",
                   "R draws a box, A an arrow; there's also pen, mosaic, numbers and text. Scroll to change thickness, even on a mark you've already drawn. Del removes it."),
            (new[] { "R" }, Lang.T("矩形", "Box")), (new[] { "A" }, Lang.T("箭头", "Arrow")), (new[] { wheel }, Lang.T("粗细", "Thickness")),
            (new[] { "Del" }, Lang.T("删除", "Delete")), (new[] { "Ctrl", "Z" }, Lang.T("撤销", "Undo")));

        Add(() => new OcrScene(), Lang.T("识别文字 + AI 纠错", "Recognize text + AI fix"),
            Lang.T("框好后按 O，文字就出来了。登录后 AI 会顺手改掉认错的字，改了哪几处会标出来。想一步到位就直接按 "
                   + ocrK + "。",
                   "Press O after selecting and the text comes out. When you're signed in, AI fixes misread characters and marks what it changed. "
                   + ocrK + " does it in one go."),
            (new[] { "O" }, Lang.T("识别文字", "Recognize")),
            (Ob.KeysOf(s.OcrHotkey), Lang.T("框完直接识别", "Select and recognize")));

        Add(() => new TranslateScene(), Lang.T("原图翻译", "Translate in place"),
            Lang.T("按 Y，译文直接盖在原文的位置上，看起来还是原来那张图。点「原文」随时切回去对照。需要登录。",
                   "Press Y and the translation sits exactly where the original text was, so the shot still looks like itself. Click Original to compare. Needs sign-in."),
            (new[] { "Y" }, Lang.T("原图翻译", "Translate")));

        Add(() => new AskScene(), Lang.T("AI 问答", "Ask AI"),
            Lang.T("按 I 打开 AI。让它总结、解释报错，或者直接问截图里的内容。需要登录。",
                   "Press I to open AI. Have it summarize, explain an error, or ask about anything in the shot. Needs sign-in."),
            (new[] { "I" }, "AI"), (new[] { "Enter" }, Lang.T("发送", "Send")));

        Add(() => new PinScene(), Lang.T("贴图", "Pin"),
            Lang.T("按 F，截图就钉在屏幕最上层，可以拖着走。滚轮缩放，Ctrl + 滚轮调透明度，Esc 关掉。剪贴板里的图按 "
                   + pinK + " 也能贴。",
                   "Press F and the shot stays on top of everything. Drag it around, scroll to zoom, Ctrl + scroll for opacity, Esc to close. "
                   + pinK + " pins whatever is on the clipboard."),
            (new[] { "F" }, Lang.T("贴到屏幕", "Pin")), (Ob.KeysOf(s.PinHotkey), Lang.T("贴剪贴板", "Pin clipboard")),
            (new[] { "Ctrl", wheel }, Lang.T("透明度", "Opacity")));

        Add(() => new RecordScene(), Lang.T("录屏", "Record"),
            Lang.T("按 " + recK + " 选一块区域开始录，点到的地方会有一圈波纹。再按一次停止，存成 MP4 或 GIF。",
                   "Press " + recK + ", pick an area and recording starts. Clicks show a ripple. Press it again to stop; you get an MP4 or a GIF."),
            (Ob.KeysOf(s.RecordHotkey), Lang.T("开始 / 停止", "Start / stop")), (new[] { "V" }, Lang.T("截图时录这块", "Record the selection")));
    }

    /// <summary>
    /// Each key hint is a pair of key names and a label. The scene is stored as a factory, so a new
    /// instance is built every time its chapter is entered.
    /// </summary>
    private void Add(Func<Scene> make, string title, string body, params (string[], string)[] keys)
        => _chapters.Add(new Chapter { Make = make, Title = title, Body = body, Keys = keys });

    // ──────────────────────────────────────────────────────────
    //  换章
    // ──────────────────────────────────────────────────────────

    private void Next()
    {
        // On the final frame, Next closes the window. This is what Enter does there, since the
        // Next button is hidden.
        if (_index >= Final) { CloseAnimated(); return; }
        Go(_index + 1, +1);
    }

    private void Go(int i, int dir)
    {
        // This guard makes out-of-range moves, repeats of the current chapter and calls made
        // during closing harmless. Callers such as Back and Left therefore don't need to check
        // bounds.
        if (i < 0 || i > Final || i == _index || IsClosing) return;
        // 先停时钟再换场景，旧场景等画面滑走之后才释放。
        _clock.Stop();
        // The old scene is kept aside, not disposed, so its view can still be drawn while it
        // slides out.
        var oldScene = _scene;
        _scene = null;

        UIElement content;
        if (i < Final)
        {
            // If a scene fails to construct, the stage shows an empty Border and the clock is not
            // started for this chapter.
            try { _scene = _chapters[i].Make(); } catch { _scene = null; }
            content = (UIElement?)_scene?.View ?? new Border();
        }
        else content = BuildFinal();

        // The old scene is disposed in the callback handed to the stage slide, not here.
        Ob.Slide(_stageHost, content, dir, dist: 60, () => oldScene?.Dispose());
        // 图注滑动的距离比舞台短一点。
        Ob.Slide(_captionHost, BuildCaption(i), dir, dist: 28);
        // The index is set before UpdateNav runs, so the counter, dots and buttons all reflect the
        // new chapter.
        _index = i;
        UpdateNav();

        if (_scene != null)
        {
            // Frame 0 is drawn and the bar is reset before the clock starts, so the new chapter
            // never shows the previous chapter's last frame or progress.
            _clock.Time = 0;
            _scene.Render(0);
            _progressScale.ScaleX = 0;
            _clock.Start();
        }
    }

    private void Tick(double t)
    {
        if (_scene == null) return;
        _scene.Render(t);
        // The bar repeats with each loop of the scene. For example, with a Period of 4 and t = 9,
        // 9 % 4 = 1, which gives a ScaleX of 0.25.
        _progressScale.ScaleX = (t % _scene.Period) / _scene.Period;
    }

    private void UpdateNav()
    {
        bool final = _index >= Final;
        // With the current 8 chapters, chapter index 2 shows "03 / 08". The counter is blank on
        // the final frame.
        _counter.Text = final ? "" : $"{_index + 1:00} / {Final:00}";
        _prev.IsEnabled = _index > 0;
        // The label changes to Done on the last real chapter, because the next step leads to the
        // closing frame.
        _next.Content = _index == Final - 1 ? Lang.T("看完了", "Done") : Lang.T("下一步", "Next");
        // The button is set to Hidden rather than Collapsed, so it keeps its space in the row and
        // the dots stay centred.
        _next.Visibility = final ? Visibility.Hidden : Visibility.Visible;

        // 当前章的圆点用弹簧动画撑开。
        Anim.To(_progress, OpacityProperty, final ? 0 : 1, 200);
        // Only the current dot widens to 20. Earlier dots take the faint brush and later ones the
        // track brush, so the row also shows which chapters have been seen.
        for (int i = 0; i < _dotEls.Count; i++)
        {
            bool cur = i == _index;
            Anim.To(_dotEls[i], WidthProperty, cur ? 20 : 6, 380, Anim.Spring);
            _dotEls[i].SetResourceReference(Border.BackgroundProperty,
                cur ? "AccentBrush" : i < _index ? "W.Faint" : "W.Track");
        }
    }

    private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case System.Windows.Input.Key.Escape:
                CloseAnimated(); break;
            case System.Windows.Input.Key.Right: case System.Windows.Input.Key.PageDown:
                // Right and PageDown stop at the final frame instead of closing the window. Only
                // Enter and Next close from there.
                if (_index < Final) { Go(_index + 1, 1); } break;
            case System.Windows.Input.Key.Left: case System.Windows.Input.Key.PageUp:
                // At chapter 0 this asks for -1, which Go ignores, but the key is still marked
                // handled.
                Go(_index - 1, -1); break;
            case System.Windows.Input.Key.Enter:
                Next(); break;
            default:
                // Unlisted keys return before e.Handled is set, so they still reach the focused
                // control.
                return;
        }
        e.Handled = true;
    }

    // ──────────────────────────────────────────────────────────
    //  图注：这一章讲什么 + 该记住的按键
    // ──────────────────────────────────────────────────────────

    private UIElement BuildCaption(int i)
    {
        var col = new StackPanel();
        // Indexes below Final are chapters. Index Final is the closing frame, whose caption only
        // lists the four main hotkeys.
        if (i < Final)
        {
            var ch = _chapters[i];
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            // Chapters are numbered from 1 with two digits, so index 0 shows "01", matching the
            // counter format.
            var num = new TextBlock { Text = (i + 1).ToString("00"), FontFamily = Ob.Mono, FontSize = 12,
                FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 10, 0) };
            num.SetResourceReference(TextBlock.ForegroundProperty, "W.AccentText");
            head.Children.Add(num);
            var title = Ob.Title(ch.Title, 20);
            title.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(title);
            col.Children.Add(head);

            var body = Ob.Body(ch.Body, 13.5);
            body.Margin = new Thickness(0, 6, 0, 0);
            col.Children.Add(body);

            var keysRow = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            // Each tuple is unpacked into its key names and label, one hint per pair, in the order
            // given to Add.
            foreach (var (k, l) in ch.Keys) keysRow.Children.Add(Ob.KeyHint(k, l));
            col.Children.Add(keysRow);
        }
        else
        {
            // These hotkeys are read again from settings each time the final caption is built,
            // unlike the chapter captions, which were fixed at construction.
            var s = App.Settings;
            col.Children.Add(Ob.Title(Lang.T("记住这四个就够了", "These four are all you need"), 20));
            var row = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            row.Children.Add(Ob.KeyHint(Ob.KeysOf(s.CaptureHotkey), Lang.T("截图", "Capture")));
            row.Children.Add(Ob.KeyHint(Ob.KeysOf(s.OcrHotkey), Lang.T("识别文字", "Recognize text")));
            row.Children.Add(Ob.KeyHint(Ob.KeysOf(s.PinHotkey), Lang.T("贴图", "Pin")));
            row.Children.Add(Ob.KeyHint(Ob.KeysOf(s.RecordHotkey), Lang.T("录屏", "Record")));
            col.Children.Add(row);
        }
        // 标题、说明、按键依次错开进场。
        Ob.Stagger(col, 90, 60, 8);
        return col;
    }

    /// <summary>最后一帧：徽标一下子放出来，再把最常用的四个键点出来。</summary>
    private UIElement BuildFinal()
    {
        // 垫背：一团很淡的强调色放射，整块画面就不是一片纯色了。
        var shown = new Grid { Width = StageW, Height = StageH };
        shown.SetResourceReference(Panel.BackgroundProperty, "W.Side");
        // The glow fades from 30% to 8% alpha at the middle and to fully transparent at the edge,
        // so its outline never shows against the background.
        var a = Ob.Accent;
        var aura = new RadialGradientBrush();
        aura.GradientStops.Add(new GradientStop(Anim.WithAlpha(a, .30), 0));
        aura.GradientStops.Add(new GradientStop(Anim.WithAlpha(a, .08), .55));
        aura.GradientStops.Add(new GradientStop(Anim.WithAlpha(a, 0), 1));
        // The brush is frozen because it is never changed after it is built.
        aura.Freeze();
        var auraPop = new ScaleTransform(.6, .6);
        // The ellipse is shifted 60px upward so the glow centres behind the logo rather than the
        // middle of the stage. It starts invisible at 60% scale.
        var disc = new System.Windows.Shapes.Ellipse { Width = 520, Height = 340, Fill = aura,
            IsHitTestVisible = false, RenderTransformOrigin = new System.Windows.Point(.5, .5),
            RenderTransform = auraPop, Opacity = 0,
            Margin = new Thickness(0, -60, 0, 0) };
        shown.Children.Add(disc);
        // 光团淡入，同时慢慢撑开；光团的边淡到透明，没有硬边。
        Anim.To(disc, OpacityProperty, 1, 700, ease: Anim.Out, from: 0, delayMs: 60);
        Anim.To(auraPop, ScaleTransform.ScaleXProperty, 1, 1100, ease: Anim.Out, from: .6, delayMs: 60);
        Anim.To(auraPop, ScaleTransform.ScaleYProperty, 1, 1100, ease: Anim.Out, from: .6, delayMs: 60);

        var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        // The logo begins at 60% scale and transparent. Its fade and spring scale share the same
        // 80ms delay, so it grows while it appears.
        var logo = Ob.Logo(72, large: true);
        var pop = new ScaleTransform(.6, .6);
        logo.RenderTransformOrigin = new System.Windows.Point(.5, .5);
        logo.RenderTransform = pop;
        logo.Opacity = 0;
        Anim.To(logo, OpacityProperty, 1, 260, ease: Anim.Out, from: 0, delayMs: 80);
        // 徽标是弹开放出来的。
        Anim.To(pop, ScaleTransform.ScaleXProperty, 1, 640, Anim.Spring, from: .6, delayMs: 80);
        Anim.To(pop, ScaleTransform.ScaleYProperty, 1, 640, Anim.Spring, from: .6, delayMs: 80);
        inner.Children.Add(logo);

        var copy = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        var t1 = Ob.Title(Lang.T("就这些。", "That's it."), 30);
        t1.TextAlignment = TextAlignment.Center;
        t1.Margin = new Thickness(0, 18, 0, 0);
        copy.Children.Add(t1);
        var t2 = Ob.Body(Lang.T("剩下的用着用着就熟了。忘了快捷键，右键托盘图标都能找到。",
            "The rest you'll pick up as you go. Forgot a shortcut? Right-click the tray icon."), 13.5);
        t2.TextAlignment = TextAlignment.Center;
        t2.MaxWidth = 420;
        t2.Margin = new Thickness(0, 6, 0, 0);
        copy.Children.Add(t2);

        // 两个出口：真的去用，和回头再看一遍。
        var actions = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 0) };
        // Watch again jumps to chapter 0 with a backward slide, the same as clicking the first
        // dot.
        var again = Ob.Btn(Lang.T("再看一遍", "Watch again"), "W.Ghost", () => Go(0, -1), new Thickness(18, 9, 18, 9));
        // Start using it closes the window, which also raises Finished.
        var go = Ob.Btn(Lang.T("开始用", "Start using it"), "W.Accent", CloseAnimated, new Thickness(22, 9, 22, 9));
        go.Margin = new Thickness(10, 0, 0, 0);
        actions.Children.Add(again);
        actions.Children.Add(go);
        copy.Children.Add(actions);

        inner.Children.Add(copy);
        // The delay is longer than the logo's, so the text and buttons come in after the logo has
        // started to pop.
        Ob.Stagger(copy, 220, 70, 10);   // 徽标弹出之后，文字和按钮依次跟上
        shown.Children.Add(inner);
        // Focus is queued for after this method returns, because the returned frame is not yet on
        // the stage at this point.
        Dispatcher.BeginInvoke(new Action(() => go.Focus()),
            System.Windows.Threading.DispatcherPriority.Input);
        return shown;
    }

    /// <summary>
    /// Plain holder for one chapter. Title and Body go into the caption, Make builds a fresh scene
    /// for each visit, and Keys lists the key hints.
    /// </summary>
    private sealed class Chapter
    {
        public string Title;
        public string Body;
        public Func<Scene> Make;
        public (string[], string)[] Keys;
    }
}
