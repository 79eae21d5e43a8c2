/*
 * Provides the app's single settings window: a sidebar of page links next to a scrolling content
 * area, with pages built on demand. Open reuses one static instance. The constructor registers
 * each page's builder with AddPage, and Go builds or reuses the requested page, swaps it into the
 * host and slides the highlight pill. Built pages are cached in _pages and dropped on activation,
 * on a language change, or when account, feature or theme events arrive. The page builders create
 * controls with the small factories (Row, Card, Switch, Seg, SliderRow, Ghost, Accent) and write
 * user choices straight into App.Settings, then call Save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using OldSnap.Core;

namespace OldSnap.UI;

/// <summary>设置窗口：左侧导航 + 右侧分页内容。</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// The one open window. The Closed handler sets it back to null, so the next Open constructs a
    /// fresh window instead of reusing a closed one.
    /// </summary>
    static SettingsWindow? _open;
    public static void Open(string? page = null)
    {
        OldSnap.Core.WpfRenderWake.Ensure("settings");

        // 已经开着就提到前面（复用同一个窗口更自然）

        if (_open == null) { _open = new SettingsWindow(); _open.Show(); }
        // Activate runs on every call, so asking to open an already-open window brings it forward
        // instead of creating a second one.
        _open.Activate();
        // The requested page ends up shown either way: Go runs after Show, and the Loaded handler
        // only falls back to "general" while _page is still null. An id that AddPage never
        // registered is ignored by Go.
        if (page != null) _open.Go(page);
    }

    /// <summary>
    /// The rounded card that holds the whole layout. Its RenderTransform is the shared _scale, so
    /// open and close animations grow and shrink it around its centre.
    /// </summary>
    readonly Border _card;
    /// <summary>
    /// The shadowed wrapper that CardShadow.Wrap returns around the card. It becomes the window
    /// Content, and its opacity is what the open and close animations fade.
    /// </summary>
    readonly Grid _frame;
    /// <summary>
    /// Column of nav items, each 36 px high. Go relies on that fixed height when it computes the
    /// pill offset as index × 36.
    /// </summary>
    readonly StackPanel _nav;
    /// <summary>
    /// The single highlight that slides under the current nav item. It ignores hit testing, so
    /// clicks pass through to the item drawn above it.
    /// </summary>
    readonly Border _navPill;
    readonly TextBlock _pageTitle;
    readonly ContentControl _host;
    readonly ScrollViewer _scroll;
    /// <summary>
    /// Starts at 0.97 so the card springs up to full size on Loaded. CloseAnimated shrinks it back
    /// to 0.97.
    /// </summary>
    readonly ScaleTransform _scale = new(0.97, 0.97);
    readonly TranslateTransform _navPillMove = new();
    /// <summary>
    /// Page id → builder. Go treats an id as valid only if it is a key here.
    /// </summary>
    readonly Dictionary<string, Func<UIElement>> _builders = [];
    /// <summary>
    /// Cache of built pages by id. Removing an entry is how the code forces a page to be rebuilt
    /// the next time Go shows it.
    /// </summary>
    readonly Dictionary<string, UIElement> _pages = [];
    /// <summary>
    /// The language the cached pages were built in. Go clears the whole cache when Lang.Zh no
    /// longer matches.
    /// </summary>
    bool _pagesZh = Lang.Zh;
    /// <summary>
    /// Nav items in registration order. An item's index in this list sets the pill's vertical
    /// offset.
    /// </summary>
    readonly List<(string Id, Border Item)> _navItems = [];
    /// <summary>
    /// Id of the page on screen. It stays null until the first Go, which is how Loaded and Go
    /// detect the first display.
    /// </summary>
    string _page;
    /// <summary>
    /// The card shadow. Its opacity follows UiTheme.ShadowOpacity at construction and is
    /// re-animated by OnThemeChanged.
    /// </summary>
    readonly DropShadowEffect _shadow =
        new() { BlurRadius = 40, ShadowDepth = 12, Direction = 270, Opacity = UiTheme.ShadowOpacity, Color = Colors.Black };
    /// <summary>
    /// Brushes read once in the constructor. Every page built later uses these same objects rather
    /// than looking the resources up again.
    /// </summary>
    readonly Brush _fg, _mut, _line, _hover;

    /// <summary>
    /// Private constructor: only Open creates the window, which keeps the single-instance rule in
    /// _open.
    /// </summary>
    SettingsWindow()
    {
        WindowStyle = WindowStyle.None;
        // A transparent, frameless window, so only the rounded card and its shadow are visible.
        // The 20 px card margin set below leaves room for the shadow inside the 820×620 window.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Width = 820; Height = 620;
        Title = Lang.T("OldSnap 设置", "OldSnap Settings");
        FontFamily = (FontFamily)FindResource("UiFont");
        UseLayoutRounding = true;
        ShowInTaskbar = true;
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/oldsnap.ico"));

        // These four brushes must be set before AddPage runs further down, because AddPage uses
        // _mut and _fg for every nav item.
        _fg = UiTheme.B("W.Fg"); _mut = UiTheme.B("W.Mut"); _line = UiTheme.B("W.Line"); _hover = UiTheme.B("W.Hover");

        // 左侧栏
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 20, 0, 22) };
        brand.Children.Add(new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/oldsnap-64.png")),
            Width = 28, Height = 28
        });
        // Applies to the logo image, which is the panel's first child at this point.
        RenderOptions.SetBitmapScalingMode(brand.Children[0], BitmapScalingMode.HighQuality);
        brand.Children.Add(new TextBlock { Text = "OldSnap", Foreground = _fg, FontSize = 16, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });

        // Uses the same 10 px side margins as the pill, so the pill lines up exactly under the
        // items.
        _nav = new StackPanel { Margin = new Thickness(10, 0, 10, 0) };

        // 高亮条：一个绝对定位的滑块，点哪项就滑到哪（不是每项各自一条）
        _navPill = new Border
        {
            Height = 36,
            CornerRadius = new CornerRadius(9),
            Background = UiTheme.B("W.Pill"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 0, 10, 0),
            RenderTransform = _navPillMove,
            IsHitTestVisible = false
        };
        // The small accent bar at the pill's left edge. Go sets its vertical alignment to Center.
        _navPill.Child = new Border
        {
            Width = 3, Height = 16, CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 0)
        };
        ((Border)_navPill.Child).SetResourceReference(Border.BackgroundProperty, "AccentBrush");

        // Pages are registered in display order. That order sets both the nav list and each item's
        // index, so "general" is index 0 and the pill starts at Y = 0.
        AddPage("general", Lang.T("通用", "General"), "M12,8.5 A3.5,3.5 0 1 1 12,15.5 A3.5,3.5 0 1 1 12,8.5 Z M12,3 V5.5 M12,18.5 V21 M3,12 H5.5 M18.5,12 H21 M5.6,5.6 L7.4,7.4 M16.6,16.6 L18.4,18.4 M5.6,18.4 L7.4,16.6 M16.6,7.4 L18.4,5.6",
            BuildGeneral);
        AddPage("capture", Lang.T("截图与录屏", "Capture & record"), "M4.5,9 V5.5 A1,1 0 0 1 5.5,4.5 H9 M15,4.5 H18.5 A1,1 0 0 1 19.5,5.5 V9 M19.5,15 V18.5 A1,1 0 0 1 18.5,19.5 H15 M9,19.5 H5.5 A1,1 0 0 1 4.5,18.5 V15",
            BuildCapture);
        AddPage("features", Lang.T("功能", "Features"), "M4.5,7 H11 M15.5,7 H19.5 M4.5,17 H8.5 M13,17 H19.5 M13.25,4.5 V9.5 M10.75,14.5 V19.5",
            BuildFeatures);
        AddPage("hotkeys", Lang.T("快捷键", "Hotkeys"), "M5,7 H19 A1.5,1.5 0 0 1 20.5,8.5 V15.5 A1.5,1.5 0 0 1 19,17 H5 A1.5,1.5 0 0 1 3.5,15.5 V8.5 A1.5,1.5 0 0 1 5,7 Z M7,10.5 H7.01 M10.5,10.5 H10.51 M14,10.5 H14.01 M17,10.5 H17.01 M8,13.5 H16",
            BuildHotkeys);
        // A null icon makes AddPage use the filled spark geometry in the accent colour instead of
        // a stroked outline.
        AddPage("ai", "AI", null, BuildAi);
        AddPage("account", Lang.T("账户", "Account"), "M12,12 A3.8,3.8 0 1 0 12,4.4 A3.8,3.8 0 1 0 12,12 Z M4.5,20 C5.5,16.2 8.4,14.5 12,14.5 C15.6,14.5 18.5,16.2 19.5,20",
            BuildAccount);
        AddPage("update", Lang.T("更新", "Updates"), "M19.5,12 A7.5,7.5 0 1 1 17.3,6.7 M19.5,4.5 V8.5 H15.5",
            BuildUpdate);
        AddPage("about", Lang.T("关于", "About"), "M12,3.8 A8.2,8.2 0 1 1 11.99,3.8 Z M12,11 V16 M12,8 H12.01",
            BuildAbout);

        // The pill and the nav share one grid cell, and the pill is added first so it draws
        // underneath the items.
        var navStack = new Grid();
        navStack.Children.Add(_navPill);
        navStack.Children.Add(_nav);

        // The sidebar uses a DockPanel: the brand at the top, the version at the bottom, and the
        // nav stack filling the rest.
        var left = new DockPanel { Background = UiTheme.B("W.Side") };
        DockPanel.SetDock(brand, Dock.Top);
        left.Children.Add(brand);
        // 底部的版本号：安装位置看不到，不少人不确定自己装的是哪个版本
        var ver = new TextBlock
        {
            Text = "v" + Cloud.Version,
            Foreground = _mut,
            FontFamily = (FontFamily)FindResource("MonoFont"),
            FontSize = 11,
            Margin = new Thickness(20, 0, 0, 16)
        };
        // The version text is docked at the bottom before navStack is added. With LastChildFill,
        // navStack, the last child, takes the space in between.
        DockPanel.SetDock(ver, Dock.Bottom);
        left.Children.Add(ver);
        left.Children.Add(navStack);
        // DragMove throws InvalidOperationException when the left button is not actually down at
        // the time of the call, so the exception is swallowed.
        left.MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };

        // 右侧：标题行 + 滚动内容
        _pageTitle = new TextBlock { Foreground = _fg, FontSize = 20, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        // The close button runs CloseAnimated rather than Close, so closing by button, like
        // Escape, plays the shrink-and-fade animation first.
        var close = new Button { Style = (Style)FindResource("W.Icon"), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, Content = new System.Windows.Shapes.Path { Style = (Style)FindResource("IconPath"), Data = (System.Windows.Media.Geometry)FindResource("I.Close") },
            ToolTip = Lang.T("关闭", "Close") };
        close.Click += delegate { CloseAnimated(); };

        // A transparent background, not a null one, makes the empty parts of the header
        // hit-testable, so the whole 64 px strip can drag the window.
        var header = new Grid { Height = 64, Margin = new Thickness(32, 8, 16, 0), Background = Brushes.Transparent };
        header.Children.Add(_pageTitle);
        header.Children.Add(close);
        header.MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };

        _host = new ContentControl();
        // Pages go inside the ContentControl, which sits in a padded border inside the
        // ScrollViewer. Go resets the scroll position on each page switch.
        _scroll = new ScrollViewer { Style = (Style)FindResource("W.Scroll"), Content = new Border { Padding = new Thickness(32, 0, 32, 28), Child = _host } };

        var right = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        right.Children.Add(header);
        right.Children.Add(_scroll);

        var shell = new Grid();
        // A fixed 212 px sidebar column. The content column takes the remaining width.
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(212) });
        shell.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(right, 1);
        shell.Children.Add(left);
        shell.Children.Add(right);

        // A 1 px border with a corner radius of 16. The sidebar clip below uses a radius of 15 so
        // it sits inside this border.
        _card = new Border
        {
            Margin = new Thickness(20), Background = UiTheme.B("W.Bg"),
            BorderBrush = _line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            Opacity = 0, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _scale, Child = shell
        };
        shell.Clip = null;
        // The wrapper, not the card, becomes the window content. That is why the fades target
        // _frame.
        _frame = CardShadow.Wrap(_card, _shadow, 16);
        Content = _frame;

        // 左栏用 Clip 跟着右下角走（不裁掉卡片的圆角描边）
        _card.SizeChanged += (_, _) => left.Clip = new RectangleGeometry(
            new Rect(0, 0, 232, _card.ActualHeight - 2), 15, 15);

        // Loaded fades the frame in over 160 ms and springs the scale from 0.97 to 1 over 300 ms.
        // It then shows "general" only when no page was requested yet.
        Loaded += delegate
        {
            Anim.To(_frame, OpacityProperty, 1, 160);

            Anim.To(_scale, ScaleTransform.ScaleXProperty, 1, 300, Anim.Spring);
            Anim.To(_scale, ScaleTransform.ScaleYProperty, 1, 300, Anim.Spring);

            if (_page == null) Go("general");
        };
        // Unhooks every static event this window subscribed to. Otherwise the closed window would
        // stay referenced by those events and keep receiving them. If a hotkey box was recording,
        // global hotkeys are resumed.
        Closed += delegate { _open = null; Cloud.Changed -= OnAccountChanged; UiTheme.Changed -= OnThemeChanged; Features.Changed -= OnFeaturesChanged;
            if (HotkeyBox.Recording) App.Me.ResumeHotkeys();
        };
        // The subscriptions here are matched one for one by the removals in the Closed handler
        // above.
        UiTheme.Changed += OnThemeChanged;
        Features.Changed += OnFeaturesChanged;
        // Escape does nothing while a hotkey box is recording, so Esc can be captured there
        // without closing the window.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape && !HotkeyBox.Recording) { CloseAnimated(); e.Handled = true; } };
        Cloud.Changed += OnAccountChanged;
        // Each time the window is activated, cached pages other than the current one are dropped.
        // Switching to them afterwards builds them fresh.
        Activated += delegate { DropCachedPagesExceptCurrent(); };
    }

    /// <summary>页面一旦建出来就一直留着：每次打开都会建一堆控件和数据绑定。
    /// 切到的时候把其它页面丢掉，这个页面会在下次切过来时重新建一份。</summary>
    void DropCachedPagesExceptCurrent()
    {
        // Keys are copied with ToList before the loop, because removing entries while enumerating
        // the dictionary's live key collection would throw.
        if (_pages.Count == 0) return;
        foreach (var key in _pages.Keys.ToList())
            if (key != _page) _pages.Remove(key);
    }

    // 暗阴影跟着主题走
    void OnThemeChanged()
    {
        // Only the shadow's opacity follows the theme here, animated over 280 ms to the new
        // UiTheme.ShadowOpacity.
        Anim.To(_shadow, DropShadowEffect.OpacityProperty, UiTheme.ShadowOpacity, 280);
    }

    void OnFeaturesChanged()
    {
        // The page is rebuilt only if it is cached and lite mode differs from the value recorded
        // when it was built. A plain feature switch also raises Features.Changed, but with lite
        // unchanged it returns here, so the page is not rebuilt under the user's cursor.
        if (!_pages.ContainsKey("features") || _featuresLite == Features.Lite) return;
        _pages.Remove("features");      // 开关的开合取决于轻量模式，换一换
        // The page is re-shown only when it is on screen. Otherwise it is removed from the cache,
        // and the next visit builds it from scratch.
        if (_page == "features") Go("features", force: true);
    }

    // 登录状态变了就刷新账户页和 AI 页
    void OnAccountChanged() => Dispatcher.BeginInvoke(() =>
    {
        _pages.Remove("account");
        _pages.Remove("ai");
        // Both the account and AI pages depend on sign-in state. Whichever one is showing is
        // rebuilt with force so it reflects the new account at once.
        if (_page == "account" || _page == "ai") Go(_page, force: true);
    });

    void AddPage(string id, string title, string? icon, Func<UIElement> build)
    {
        // Only the builder is stored here. Nothing is built until Go first asks for this id.
        _builders[id] = build;

        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        // Icons are SVG-style path strings parsed with Geometry.Parse. Each is drawn at 24 px with
        // Stretch.None, then scaled to 0.72 by the layout transform, about 17 px on screen.
        if (icon != null)
            stack.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(icon),
                Width = 24, Height = 24, Stretch = Stretch.None,
                Stroke = _mut, StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                LayoutTransform = new ScaleTransform(0.72, 0.72),
                VerticalAlignment = VerticalAlignment.Center
            });
        else
            stack.Children.Add(new System.Windows.Shapes.Path
            {
                Data = (Geometry)FindResource("I.Spark"),
                Width = 24, Height = 24, Stretch = Stretch.None,
                LayoutTransform = new ScaleTransform(0.72, 0.72),
                VerticalAlignment = VerticalAlignment.Center
            }.Also(p => p.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "AccentBrush")));
        // The label keeps Tag "label" to mark it inside the item.
        stack.Children.Add(new TextBlock { Text = title, Foreground = _fg, FontSize = 13.5, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Tag = "label" });

        // The item's Tag holds the page title, which Go casts back to a string and shows in the
        // header.
        var item = new Border
        {
            Height = 36, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(9),
            Background = Brushes.Transparent, Child = stack, Cursor = System.Windows.Input.Cursors.Hand, Tag = title
        };
        // The current page gets no hover fill, since the pill already marks it. Leaving any item
        // always resets the fill to transparent.
        item.MouseEnter += (_, _) => { if (_page != id) item.Background = _hover; };
        item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
        // Marking the press handled keeps the sidebar's DragMove handler from seeing it, so
        // clicking an item does not start a window drag. Navigation happens on release.
        item.MouseLeftButtonDown += (_, e) => e.Handled = true;
        item.MouseLeftButtonUp += (_, e) => { e.Handled = true; Go(id); };

        _nav.Children.Add(item);
        _navItems.Add((id, item));
    }

    /// <summary>
    /// Go switches the visible page. It builds the page when it is missing or force is set, moves
    /// the pill, updates the title, then fades and slides the page in.
    /// </summary>
    void Go(string id, bool force = false)
    {
        // An unknown id, or the page already shown, does nothing unless force is true. Rebuild
        // paths such as OnAccountChanged pass force to redraw the current page.
        if (!_builders.ContainsKey(id) || (_page == id && !force)) return;
        // On the very first display the pill is placed directly instead of animating from 0.
        var first = _page == null;
        _page = id;
        // The index is always found: AddPage adds to _builders and _navItems together, and the
        // check above has already confirmed the id.
        int idx = _navItems.FindIndex(x => x.Id == id);
        var item = _navItems[idx].Item;

        // Clears any hover fill left on the clicked item, since it is now the current one and the
        // pill shows behind it.
        item.Background = Brushes.Transparent;

        _pageTitle.Text = (string)item.Tag;
        // Item height times index. For example, "hotkeys" is the fourth page registered (index 3),
        // so the pill moves to Y = 108.
        double y = idx * 36;

        if (first) _navPillMove.Y = y;
        else Anim.To(_navPillMove, TranslateTransform.YProperty, y, 320, Anim.Spring);

        ((Border)_navPill.Child).VerticalAlignment = VerticalAlignment.Center;

        // After a language change every cached page is discarded, so each page is rebuilt with
        // text in the current language.
        if (_pagesZh != Lang.Zh) { _pages.Clear(); _pagesZh = Lang.Zh; }
        // A forced call always rebuilds, replacing the cached copy. Otherwise the cached page is
        // reused as it was left.
        if (force || !_pages.TryGetValue(id, out var page))
        {
            page = _builders[id]();
            _pages[id] = page;
        }

        // A page that has no TranslateTransform, or only a frozen one, gets a new, animatable
        // transform before the slide-in.
        if (page.RenderTransform is not TranslateTransform tl || tl.IsFrozen)
        {
            tl = new TranslateTransform();
            page.RenderTransform = tl;
        }
        _host.Content = page;
        // A new page always starts scrolled to the top, even if a cached copy was left scrolled
        // down.
        _scroll.ScrollToTop();

        // Every switch replays the entry animation: opacity goes from 0 to 1 over 180 ms, and the
        // Y offset eases to 0 over 280 ms.
        Anim.To(page, OpacityProperty, 1, 180, from: 0);
        Anim.To(tl, TranslateTransform.YProperty, 0, 280, Anim.Out, 10);
    }

    void CloseAnimated()
    {
        // The guard stops a second Escape or close click from restarting the animation. The flag
        // is never reset, because the window closes at the end.
        if (_closing) return;
        _closing = true;
        Anim.To(_scale, ScaleTransform.ScaleXProperty, 0.97, 150, Anim.In);
        Anim.To(_scale, ScaleTransform.ScaleYProperty, 0.97, 150, Anim.In);
        // The shrink and the fade both take 150 ms, and Close is called only from the fade's
        // onDone, so the window disappears after the animation.
        Anim.To(_frame, OpacityProperty, 0, 150, Anim.In, onDone: Close);
    }
    bool _closing;

    /// <summary>
    /// The plan list is fetched once per window and shared by every account-page rebuild. It stays
    /// null after a failed fetch, so the next build tries again.
    /// </summary>
    List<Cloud.Plan>? _plans;
    /// <summary>
    /// BuildFeatures records this value, and OnFeaturesChanged compares it against the current
    /// Features.Lite.
    /// </summary>
    bool _featuresLite;     // 这一页建出来时的轻量模式，变了就重建
    /// <summary>
    /// The monthly/yearly choice lives on the window rather than the page, so it survives the
    /// forced rebuilds that the toggle itself triggers.
    /// </summary>
    bool _yearly;

    // ---------------- 小件工厂 ----------------

    TextBlock H(string text) => new()
    { Text = text, Foreground = _mut, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 20, 0, 8) };

    /// <summary>设置行：左边是说明，右边是控件。</summary>
    UIElement Row(string label, string? sub, UIElement? control)
    {
        // A two-column row: the description takes the remaining width and the control column is
        // only as wide as the control. MinHeight keeps rows even when there is no subtitle.
        var g = new Grid { MinHeight = 44, Margin = new Thickness(0, 2, 0, 2) };
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(new TextBlock { Text = label, Foreground = _fg, FontSize = 13.5 });
        // The subtitle is skipped for null or empty text, so rows without it are shorter and keep
        // the label centred.
        if (!string.IsNullOrEmpty(sub))
            text.Children.Add(new TextBlock { Text = sub, Foreground = _mut, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), LineHeight = 17 });
        g.Children.Add(text);

        if (control != null)
        {
            // Only FrameworkElements can be centred vertically. Other UIElements are placed as
            // they are.
            if (control is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            g.Children.Add(control);
        }
        return g;
    }

    /// <summary>多行叙述文（说明/警告）：不许截断。</summary>
    TextBlock Note(string text) => new()
    {
        Text = text,
        Foreground = _mut,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 18,
        Margin = new Thickness(2, 10, 2, 0)
    };

    /// <summary>
    /// Card wraps the given rows in a padded, bordered panel.
    /// </summary>
    Border Card(params UIElement[] rows)
    {
        var stack = new StackPanel();
        for (int i = 0; i < rows.Length; i++)
        {
            // A 1 px divider goes before every row except the first. A single row has no divider,
            // and passing no rows gives an empty card.
            if (i > 0) stack.Children.Add(new Border { Height = 1, Background = _line, Margin = new Thickness(0, 2, 0, 2) });
            stack.Children.Add(rows[i]);
        }
        return new Border
        {
            Background = UiTheme.B("W.Card"), BorderBrush = _line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Child = stack, Padding = new Thickness(16, 6, 16, 6)
        };
    }

    /// <summary>开关：点一下就把新状态交给回调。</summary>
    ToggleButton Switch(bool on, Action<bool> changed)
    {
        // Click fires only on user interaction, so setting IsChecked here does not call the
        // callback. The callback gets the state after the toggle.
        var sw = new ToggleButton { Style = (Style)FindResource("W.Switch"), IsChecked = on };
        sw.Click += (_, _) => changed(sw.IsChecked == true);
        return sw;
    }

    /// <summary>
    /// Seg builds a row of ghost buttons that acts as a single-choice selector.
    /// </summary>
    UIElement Seg(string[] labels, int selected, Action<int> changed)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var buttons = new List<Button>();
        for (int i = 0; i < labels.Length; i++)
        {
            // Copies the loop variable, so each click handler keeps its own button index instead
            // of sharing the loop variable.
            int idx = i;
            var b = new Button { Content = labels[i], Style = (Style)FindResource("W.Ghost"), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0) };
            buttons.Add(b);
            panel.Children.Add(b);
            // A click re-marks every button, selecting only the clicked one, then reports the
            // index. Clicking the already-selected button still calls the callback.
            b.Click += (_, _) => { for (int j = 0; j < buttons.Count; j++) Mark(buttons[j], j == idx); changed(idx); };
        }
        // Marks the starting choice. If selected is out of range, such as -1, no button starts
        // highlighted.
        for (int i = 0; i < buttons.Count; i++) Mark(buttons[i], i == selected);

        return new Border { Background = UiTheme.B("W.Field"), CornerRadius = new CornerRadius(9), Padding = new Thickness(3), Child = panel };
    }

    void Mark(Button b, bool on)
    {
        if (on)
        {
            // The selected state uses resource references, so its colours follow later theme or
            // accent changes while the page stays open.
            b.SetResourceReference(Button.BorderBrushProperty, "AccentBrush");
            b.SetResourceReference(Button.BackgroundProperty, "W.Btn");
            b.SetResourceReference(Button.ForegroundProperty, "W.Fg");
        }
        else
        {
            // The unselected state gets fixed transparent brushes, but its text colour still
            // follows the W.Mut resource.
            b.BorderBrush = Brushes.Transparent;
            b.Background = Brushes.Transparent;
            b.SetResourceReference(Button.ForegroundProperty, "W.Mut");
        }
    }

    UIElement SliderRow(double min, double max, double step, double value, Func<double, string> fmt, Action<double> changed)
    {
        // Snapping to ticks restricts values to Minimum plus multiples of step. For example, with
        // 0.5–2.0 and step 0.1 the slider stops at 0.5, 0.6 and so on up to 2.0.
        var sl = new Slider
        {
            Style = (Style)FindResource("W.Slider"), Width = 170,
            Minimum = min, Maximum = max, TickFrequency = step, IsSnapToTickEnabled = true, Value = value,
            VerticalAlignment = VerticalAlignment.Center
        };
        var val = new TextBlock { Text = fmt(value), Foreground = _mut, FontFamily = (FontFamily)FindResource("MonoFont"), FontSize = 12, Width = 48, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // ValueChanged fires at each snapped step while dragging, so the readout and the setting
        // update continuously, not only on release.
        sl.ValueChanged += (_, e) => { val.Text = fmt(e.NewValue); changed(e.NewValue); };
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { sl, val } };
    }

    Button Ghost(string text, Action? click)
    {
        var b = new Button { Content = text, Style = (Style)FindResource("W.Ghost") };
        // With a null click, no handler is attached here. Callers such as BuildUpdate add their
        // own Click handler afterwards.
        if (click != null) b.Click += (_, _) => click();
        return b;
    }

    Button Accent(string text, Action? click)
    {
        var b = new Button { Content = text, Style = (Style)FindResource("W.Accent") };
        if (click != null) b.Click += (_, _) => click();
        return b;
    }

    // ---------------- 各页 ----------------

    static void Save() => App.Settings.SaveSoon();

    /// <summary>重新启动本程序（改了界面语言之后用）</summary>
    static void Restart(string extra = "--restart")
    {
        // Settings are written immediately with Save rather than SaveSoon, so the new process
        // reads the latest values.
        App.Settings.Save();
        // If the new process cannot be started, the method returns without quitting, so the
        // running copy stays open.
        try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, extra) { UseShellExecute = true }); }
        catch { return; }
        App.Quit();
    }

    UIElement BuildGeneral()
    {
        // Every control on this page writes straight into this settings object, then calls Save.
        var s = App.Settings;
        var page = new StackPanel();

        // 改过语言之后亮一个"重启生效"按钮，点一下就按新语言重开，不用自己手动关了再开
        var restart = Accent(Lang.T("重启生效", "Restart now"), () => Restart());
        // The restart button stays hidden until the language selector is first clicked.
        restart.Visibility = Visibility.Collapsed;

        // "zh" maps to index 1 and "en" to index 2. Any other stored value, including empty,
        // selects index 0, "follow system", which saves as "auto".
        int langIdx = s.Language == "zh" ? 1 : s.Language == "en" ? 2 : 0;
        var lang = new StackPanel { Orientation = Orientation.Horizontal };
        lang.Children.Add(Seg([Lang.T("跟随系统", "System"), "中文", "English"], langIdx,
            i => { s.Language = i == 2 ? "en" : i == 1 ? "zh" : "auto"; Save(); restart.Visibility = Visibility.Visible; }));
        restart.Margin = new Thickness(8, 0, 0, 0);
        lang.Children.Add(restart);

        // 强调色
        var accents = new StackPanel { Orientation = Orientation.Horizontal };
        // In Chinese the names come from Theme.AccentNames, otherwise from the four English names
        // here. Names are read by the swatch index i, so each list must have an entry for every
        // accent in Theme.Accents.
        var names = Lang.Zh ? Theme.AccentNames : ["Amber", "Ice", "Mint", "Coral"];
        var rings = new List<System.Windows.Shapes.Ellipse>();
        for (int i = 0; i < Theme.Accents.Length; i++)
        {
            string hex = Theme.Accents[i];
            var col = Anim.Hex(hex);
            // The stored accent is compared case-insensitively, so "#ffb020" and "#FFB020" count
            // as the same colour.
            bool on = string.Equals(hex, s.Accent, StringComparison.OrdinalIgnoreCase);

            // 选中的那个外面套一圈环
            var t = new Grid { Width = 26, Height = 26, Margin = new Thickness(4, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent, ToolTip = names[i] };
            // The ring is always in the tree, with opacity 1 when selected and 0 otherwise.
            // Selection changes animate opacity rather than adding or removing rings.
            var ring = new System.Windows.Shapes.Ellipse { Width = 24, Height = 24, Stroke = new SolidColorBrush(col), StrokeThickness = 1.6, Opacity = on ? 1 : 0, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new ScaleTransform(1, 1) };
            rings.Add(ring);
            t.Children.Add(ring);
            t.Children.Add(new System.Windows.Shapes.Ellipse { Width = 16, Height = 16, Fill = new SolidColorBrush(col) });

            // Saves and applies the accent, then walks every ring: the clicked one fades in over
            // 180 ms and springs its scale to 1, and the others fade out.
            t.MouseLeftButtonUp += (_, _) => { s.Accent = hex; Theme.ApplyAccent(hex); Save();
                foreach (var r in rings) { bool sel = r == ring; Anim.To(r, OpacityProperty, sel ? 1 : 0, 180);
                    if (sel) { var sc = (ScaleTransform)r.RenderTransform; Anim.To(sc, ScaleTransform.ScaleXProperty, 1, 320, Anim.Spring, 0.7); Anim.To(sc, ScaleTransform.ScaleYProperty, 1, 320, Anim.Spring, 0.7); } } };
            accents.Children.Add(t);
        }

        // "light" maps to index 1 and "dark" to index 2. Anything else shows "follow system",
        // which saves as "system".
        int themeIdx = s.UiTheme == "light" ? 1 : s.UiTheme == "dark" ? 2 : 0;

        page.Children.Add(H(Lang.T("外观", "Appearance")));
        page.Children.Add(Card(
            Row(Lang.T("界面主题", "Theme"), Lang.T("设置、登录、引导这些窗口的深浅。跟随系统时，Windows 切换深浅模式这里也跟着变", "For settings, sign-in and onboarding windows. \"System\" follows Windows light/dark mode"),
                Seg([Lang.T("跟随系统", "System"), Lang.T("浅色", "Light"), Lang.T("深色", "Dark")], themeIdx, i =>
                {
                    // The theme is applied right after saving, so this window changes at once.
                    s.UiTheme = i == 2 ? "dark" : i == 1 ? "light" : "system";
                    Save();
                    UiTheme.Apply(true);
                })),
            Row(Lang.T("强调色", "Accent color"), null, accents),
            Row(Lang.T("截图工具栏", "Capture toolbar"), Lang.T("截图时工具栏和面板的深浅，和上面的界面主题分开设置", "Toolbar and panels while capturing, set separately from the theme above"),
                Seg([Lang.T("深色玻璃", "Dark glass"), Lang.T("浅色玻璃", "Light glass")], s.LightToolbar ? 1 : 0, i => { s.LightToolbar = i == 1; Save(); })),
            Row(Lang.T("提示位置", "Notifications"), Lang.T("「已复制」「已保存」这类小提示出现在哪。都在鼠标所在的那块屏幕上", "Where small notices like Copied and Saved appear, on the screen your mouse is on"),
                Seg([Lang.T("屏幕顶部", "Top"), Lang.T("右下角", "Bottom right")], s.ToastPosition == "bottom-right" ? 1 : 0, i =>
                {
                    s.ToastPosition = i == 1 ? "bottom-right" : "top";
                    Save();
                    // A sample notice is shown after each change, so the user sees where notices
                    // will now appear.
                    ToastHost.Show(Lang.T("提示会出现在这里", "Notices will show up here"), null, null, null, 0, ToastKind.Info);
                }))
        ));

        page.Children.Add(H(Lang.T("语言", "Language")));
        page.Children.Add(Card(
            Row(Lang.T("界面语言", "Interface language"), Lang.T("切换后重启一次生效", "Takes effect after a restart"), lang)
        ));

        page.Children.Add(H(Lang.T("启动", "Startup")));
        // The subtitle is picked once, when the page is built, from whether the process is already
        // elevated.
        var adminSub = Launch.IsAdmin
            ? Lang.T("现在就是管理员身份", "Currently running as administrator")
            : Lang.T("开了才能截到以管理员身份运行的程序（任务管理器、部分游戏）。开启后会弹一次系统确认", "Needed to capture apps running as administrator (Task Manager, some games). Windows will ask once");
        page.Children.Add(Card(
            Row(Lang.T("开机时自动运行", "Run at sign-in"), Lang.T("用系统任务计划启动，比普通自启更稳，不会被启动延迟拖慢", "Uses Task Scheduler, more reliable than a Run key"),
                Switch(s.AutoStart, v => { s.AutoStart = v; Save(); Launch.Apply(); })),
            Row(Lang.T("以管理员身份运行", "Run as administrator"), adminSub,
                Switch(s.RunAsAdmin, v =>
                {
                    // Saved immediately rather than with SaveSoon, because the next step may start
                    // an elevated copy and quit this one.
                    s.RunAsAdmin = v;
                    App.Settings.Save();
                    if (v && !Launch.IsAdmin)
                    {
                        // If the elevated relaunch returns true, this instance quits. On false the
                        // user declined, so the setting is turned back off.
                        if (Launch.RelaunchElevated(false)) { App.Quit(); return; }
                        // 用户没同意系统提示：把开关退回去
                        s.RunAsAdmin = false; Save();
                        // The page is rebuilt so the switch shows the stored false value rather
                        // than the "on" position the user just clicked.
                        Go("general", force: true);     // 重建这页，把开关交回真实状态
                        return;
                    }
                    // Reached when turning the switch off, or when already elevated.
                    Launch.Apply();
                }))
        ));

        page.Children.Add(H(Lang.T("保存", "Saving")));
        // Long paths are cut with an ellipsis at 330 px. The full path is still shown as the
        // tooltip-free text.
        var folder = new TextBlock { Text = s.SaveFolder, Foreground = _mut, FontFamily = (FontFamily)FindResource("MonoFont"), FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 330, Margin = new Thickness(0, 3, 0, 0) };
        var saveBtns = new StackPanel { Orientation = Orientation.Horizontal };
        // The folder is created first, so "Open" also works for a folder that does not exist yet.
        // A failure to create it is ignored and the open is still attempted.
        saveBtns.Children.Add(Ghost(Lang.T("打开", "Open"), () => { try { Directory.CreateDirectory(s.SaveFolder); } catch { } Theme.OpenFolder(s.SaveFolder); }));
        var change = Ghost(Lang.T("更改…", "Change…"), () =>
        {
            // The dialog starts in the saved folder if it exists, otherwise in the user's Pictures
            // folder. Nothing is saved unless the dialog returns true.
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Lang.T("选择截图保存位置", "Choose where to save"),
                InitialDirectory = Directory.Exists(s.SaveFolder) ? s.SaveFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) };
            if (dlg.ShowDialog(this) == true) { s.SaveFolder = dlg.FolderName; Save(); folder.Text = dlg.FolderName; }
        });
        change.Margin = new Thickness(6, 0, 0, 0); saveBtns.Children.Add(change);

        // The cast holds because Row always returns a Grid, whose first child is the label's
        // StackPanel. The folder path is appended under the subtitle.
        var saveRow = (Grid)Row(Lang.T("固定文件夹", "Fixed folder"), Lang.T("选「固定文件夹」时直接存到这里；每次选位置时，弹窗也从上次存的地方打开", "Used when saving to a fixed folder. When asking each time, the dialog opens where you last saved"), saveBtns);
        ((StackPanel)saveRow.Children[0]).Children.Add(folder);
        // The fixed-folder row is dimmed to 0.55 while "ask each time" is in effect, and the mode
        // selector below animates it between the two opacities.
        saveRow.Opacity = Output.AskEachTime ? 0.55 : 1;
        var saveMode = Row(Lang.T("保存截图和录屏时", "When saving captures and recordings"),
                Lang.T("每次选位置：按保存、录完、长截图点保存时都问一下存哪。固定文件夹：直接存，不打断。", "Ask each time: you pick a location on every save. Fixed folder: saves straight away without asking."),
                Seg([Lang.T("每次选位置", "Ask each time"), Lang.T("固定文件夹", "Fixed folder")], Output.AskEachTime ? 0 : 1, i =>
                {
                    // Index 1 saves "fixed" and any other index saves "ask". The dimming animation
                    // uses the same index.
                    s.SaveMode = i == 1 ? "fixed" : "ask";
                    Save();
                    Anim.To(saveRow, OpacityProperty, i == 1 ? 1 : 0.55, 200);
                }));
        var copyRow = Row(Lang.T("复制时附带文件", "Copy as a file too"),
                Lang.T("复制截图后，在文件夹里按 Ctrl+V 直接粘贴出一张 PNG。聊天软件里粘贴还是图片；如果某个软件把它粘成了文件附件，关掉这里", "After copying, Ctrl+V in a folder pastes a PNG file. Chat apps still get an image; if an app pastes it as a file attachment, turn this off"),
                Switch(s.CopyAsFile, v => { s.CopyAsFile = v; Save(); }));
        page.Children.Add(Card(saveMode, saveRow, copyRow));

        // ---- 诊断 ----
        var cr = s.CrashReports == "always" ? 1 : s.CrashReports == "never" ? 2 : 0;
        page.Children.Add(H(Lang.T("诊断", "Diagnostics")));
        page.Children.Add(Card(
            Row(Lang.T("崩溃报告", "Crash reports"), Lang.T("只发错误信息和系统版本，不含截图和文字，用户名和路径会先抹掉", "Only error details and system version. No screenshots or text; user names and paths are removed"),
                Seg([Lang.T("出错时问我", "Ask me"), Lang.T("自动发送", "Send automatically"), Lang.T("从不发送", "Never send")], cr,
                    i => { s.CrashReports = i == 2 ? "never" : i == 1 ? "always" : "ask"; Save(); })),
            Row(Lang.T("记录性能数据", "Log performance data"), Lang.T("截图时记下帧率和卡顿位置，写到 perf.log。觉得卡的时候打开，用一阵把文件发给开发者。会稍微多用一点资源，平时关着", "Logs frame times and stalls while capturing to perf.log. Turn on if things feel laggy and send the file to the developer. Uses a little extra power, so leave it off normally"),
                Switch(s.PerfLog, v =>
                {
                    // Only this handler calls SaveSoon on the settings object itself. The rest of
                    // the page uses the static Save wrapper, which makes the same call.
                    s.PerfLog = v; s.SaveSoon();
                    // The perf log path is set to perf.log in the settings directory when the
                    // switch is on, and to null when it is off.
                    Core.Gpu.Perf.FilePath = v ? Path.Combine(AppSettings.Dir, "perf.log") : null;
                    if (v) ToastHost.Show(Lang.T("已开始记录", "Logging on"), Lang.T("文件在「关于 → 配置和日志」里的 perf.log", "perf.log is in About → Settings and logs"), null, null, 0, ToastKind.Info);
                })),
            Row(Lang.T("界面渲染", "Interface rendering"),
                RenderGuard.Software
                    ? Lang.T("现在用的是软件渲染。显卡驱动有问题时更稳，动画会慢一点。改动重启 OldSnap 后生效", "Software rendering is on now. Steadier with buggy graphics drivers, animations a bit slower. Takes effect after restarting OldSnap")
                    : Lang.T("自动：用显卡；界面 7 天内出错两次就改用软件渲染。改动重启 OldSnap 后生效", "Auto uses the graphics card and switches to software if the display fails twice in 7 days. Takes effect after restarting OldSnap"),
                Seg([Lang.T("自动", "Auto"), Lang.T("显卡", "GPU"), Lang.T("软件", "Software")], s.UiRender == "gpu" ? 1 : s.UiRender == "software" ? 2 : 0,
                    i => { s.UiRender = i == 2 ? "software" : i == 1 ? "gpu" : "auto"; if (i != 2) s.RenderFailures = ""; Save(); }))));

        // 体检：实测这台电脑上各一次，失败也写下来
        var testOut = new TextBlock { Foreground = _mut, FontFamily = (FontFamily)FindResource("MonoFont"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, LineHeight = 18, Margin = new Thickness(0, 4, 0, 8), Visibility = Visibility.Collapsed };
        var copyRes = Ghost(Lang.T("复制结果", "Copy results"), () => { if (Output.CopyText(testOut.Text)) ToastHost.Show(Lang.T("已复制", "Copied"), null, null, null, 0, ToastKind.Success); });
        copyRes.Visibility = Visibility.Collapsed;
        copyRes.HorizontalAlignment = HorizontalAlignment.Left; copyRes.Margin = new Thickness(0, 0, 0, 10);
        // The variable is declared first so the click lambda can refer to its own button, to
        // disable it while the test runs.
        Button? runTest = null;
        runTest = Accent(Lang.T("测一下", "Run test"), async () =>
        {
            runTest!.IsEnabled = false;
            testOut.Visibility = Visibility.Visible;
            testOut.Text = Lang.T("正在测，十几秒…", "Testing, takes a few seconds…");
            // The copy button appears only after a successful run. finally re-enables the run
            // button whether the test passed or threw.
            try { testOut.Text = await SelfTest.RunAsync(); copyRes.Visibility = Visibility.Visible; }
            catch (Exception ex) { testOut.Text = ex.Message; }
            finally { runTest.IsEnabled = true; }
        });
        var perf = new StackPanel();
        perf.Children.Add(Row(Lang.T("性能自检", "Performance check"), Lang.T("实测这台电脑上截屏、显示、识别文字各要多久。觉得卡的时候测一下，把结果复制给我", "Measures capture, display and text recognition on this PC. If things feel slow, run it and send me the results"), runTest));
        perf.Children.Add(testOut); perf.Children.Add(copyRes);
        page.Children.Add(Card(perf));

        page.Children.Add(H(Lang.T("帮助", "Help")));
        page.Children.Add(Card(
            Row(Lang.T("使用教学", "Tutorial"), Lang.T("1 分钟动画演示：截图、标注、识别、翻译、AI、贴图、录屏", "A 1-minute animated walkthrough of every feature"), Ghost(Lang.T("观看", "Watch"), () => TutorialWindow.Open())),
            Row(Lang.T("首次引导", "Setup guide"), Lang.T("重新走一遍：登录、外观、快捷键、开机启动", "Run through sign-in, look, hotkeys and startup again"), Ghost(Lang.T("打开", "Open"), () => WelcomeWindow.Open()))
        ));

        return page;
    }

    UIElement BuildCapture()
    {
        // Like the general page, every control here writes into App.Settings and saves right away.
        var s = App.Settings;
        var page = new StackPanel();
        page.Children.Add(H(Lang.T("手感", "Feel")));
        page.Children.Add(Card(
            Row(Lang.T("动效时长", "Animation speed"), Lang.T("数值越小越快", "Lower is faster"),
                SliderRow(0.5, 2.0, 0.1, s.AnimScale, v => $"{v:0.0}×", v => { s.AnimScale = Math.Round(v, 1); Save(); })),
            Row(Lang.T("遮罩深度", "Dim strength"), null,
                SliderRow(0.15, 0.75, 0.05, s.Dim, v => $"{Math.Round(v * 100)}%", v => { s.Dim = Math.Round(v, 2); Save(); })),
            Row(Lang.T("显卡加速截图", "GPU capture"),
                Lang.T("用显卡直接取屏幕画面，截图和录屏更快、更省电。个别电脑截出黑屏或花屏时关掉它", "Grabs the screen straight from the GPU: faster, lighter capture and recording. Turn off if you see black or garbled captures"),
                Switch(s.GpuCapture, v => { s.GpuCapture = v; Save(); Core.Gpu.DesktopDup.Enabled = v; if (!v) Core.Gpu.DesktopDup.Invalidate(); })),
            Row(Lang.T("放大镜", "Magnifier"), Lang.T("鼠标旁显示像素放大和颜色；按 C 复制颜色，Shift 切换 HEX / RGB", "Shows pixels and color next to the cursor. C copies, Shift toggles HEX / RGB"),
                Switch(s.Magnifier, v => { s.Magnifier = v; Save(); }))
        ));

        // IndexOf returns -1 for a rate not in the list. For example, a stored 25 shows "30"
        // highlighted (index 2), though the setting stays 25 until a button is clicked.
        var fpsIdx = Array.IndexOf(new[] { 15, 24, 30, 60 }, s.RecordFps);
        page.Children.Add(H(Lang.T("录屏", "Recording")));
        page.Children.Add(Card(
            Row(Lang.T("默认格式", "Default format"), Lang.T("MP4 清晰、体积小；GIF 在聊天软件里直接播放（最高 15 帧）", "MP4 is sharp and small. GIF plays inline in chats (up to 15 fps)"),
                Seg(["MP4", "GIF"], s.RecordFormat == "gif" ? 1 : 0, i => { s.RecordFormat = i == 1 ? "gif" : "mp4"; Save(); })),
            Row(Lang.T("帧率", "Frame rate"), null,
                Seg(["15", "24", "30", "60"], fpsIdx < 0 ? 2 : fpsIdx,
                    i => { s.RecordFps = new[] { 15, 24, 30, 60 }[i]; Save(); })),
            Row(Lang.T("录制鼠标", "Show cursor"), null,
                Switch(s.RecordCursor, v => { s.RecordCursor = v; Save(); })),
            Row(Lang.T("点击波纹", "Click ripples"), Lang.T("点鼠标的位置画一圈波纹，做教程时更清楚", "Draws a ripple where you click, handy for tutorials"),
                Switch(s.RecordClicks, v => { s.RecordClicks = v; Save(); }))
        ));
        return page;
    }

    /// <summary>功能页：每一项能力一个开关。关掉的项从截图工具栏、托盘菜单和贴图菜单里消失，对应的快捷键也不再响应。</summary>
    UIElement BuildFeatures()
    {
        var s = App.Settings;
        var page = new StackPanel();

        // Records the lite state this page is built under. OnFeaturesChanged rebuilds the page
        // only when that state later changes.
        _featuresLite = Features.Lite;
        page.Children.Add(H(Lang.T("轻量模式", "Lite mode")));
        page.Children.Add(Card(
            Row(Lang.T("轻量模式", "Lite mode"), Lang.T(
                    "只留基础截图（复制、保存、贴图）和常用标注，关掉 AI、识别、翻译、录屏、长截图、一键打码；同时关掉动画、毛玻璃、阴影、放大镜和控件级识别（只吸附窗口），截图打开更快、更省资源。下面你自己的开关不会被改动",
                    "Keeps basic capture (copy, save, pin) and common tools. Turns off AI, OCR, translation, recording, scrolling capture and auto redact, plus animations, glass, shadows, the magnifier and control-level detection (windows only). Faster and lighter. Your own switches below stay as they are"),
                Switch(s.LiteMode, v => App.SetLiteMode(v)))));

        page.Children.Add(H(Lang.T("截图后的功能", "After you capture")));
        // The two cards differ only in the group string, which FeatureRows uses to filter the
        // features.
        page.Children.Add(Card(FeatureRows("action")));
        page.Children.Add(H(Lang.T("标注工具", "Annotation tools")));
        page.Children.Add(Card(FeatureRows("tool")));

        page.Children.Add(new TextBlock
        {
            Text = Lang.T("关掉的功能会从截图工具栏、托盘菜单和贴图菜单里消失，对应的快捷键也不再响应。复制、保存、撤销和取消一直都在",
                          "Switched-off features disappear from the capture toolbar, tray menu and pin menu, and their shortcuts stop working. Copy, save, undo and cancel are always there"),
            Foreground = _mut, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 12, 4, 0), LineHeight = 17
        });

        return page;
    }

    UIElement[] FeatureRows(string group)
    {
        // Read once, so every row in one call is built against the same lite state.
        bool lite = Features.Lite;
        var rows = new List<UIElement>();
        foreach (var f in Features.All)
        {
            if (f.Group != group) continue;
            var sub = Lang.T(f.SubZh, f.SubEn);
            // A switch shows the user's own choice, not whether the feature is currently active.
            // Raising Changed lets other parts react, and OnFeaturesChanged leaves this page alone
            // unless lite mode changed.
            var sw = Switch(Features.UserOn(f.Id), v => { Features.SetUserOn(f.Id, v); Save(); Features.RaiseChanged(); });
            // In lite mode, features not kept in lite are disabled and their subtitle gets a
            // prefix. For example, "Off in lite mode · " followed by the original text, or just
            // the prefix when the original is empty.
            if (lite && !Features.KeptInLite(f.Id))
            {
                sw.IsEnabled = false;
                sub = Lang.T("轻量模式下关闭", "Off in lite mode") + (string.IsNullOrEmpty(sub) ? "" : " · " + sub);
            }
            rows.Add(Row(Lang.T(f.Zh, f.En), sub, sw));
        }
        // Converts to an array so the rows can be passed to Card's params parameter.
        return [.. rows];
    }

    UIElement BuildHotkeys()
    {
        var s = App.Settings;
        var page = new StackPanel();
        page.Children.Add(H(Lang.T("全局快捷键", "Global hotkeys")));
        // Each HotkeyBox gets a getter and setter for its setting, plus the list of combination
        // strings after them. Writing through the setter is how a recorded hotkey reaches
        // App.Settings.
        page.Children.Add(Card(
            Row(Lang.T("截图", "Capture"), null,
                new HotkeyBox(() => s.CaptureHotkey, v => s.CaptureHotkey = v, "Ctrl+D1", "F1", "Ctrl+Alt+A", "Ctrl+Shift+A", "Alt+D1", "Ctrl+Alt+D1")),
            Row(Lang.T("贴图", "Pin"), Lang.T("剪贴板有图贴图，有文字贴文字，都没有就贴上一张截图", "Pins the clipboard image or text, or your last capture"),
                new HotkeyBox(() => s.PinHotkey, v => s.PinHotkey = v, "Ctrl+D2", "F3", "Ctrl+Alt+P", "Alt+D2", "Ctrl+Alt+D2")),
            Row(Lang.T("录屏", "Record"), Lang.T("录制中再按一次停止", "Press again to stop"),
                new HotkeyBox(() => s.RecordHotkey, v => s.RecordHotkey = v, "Ctrl+D3", "Ctrl+Alt+R", "Alt+D3", "Ctrl+Shift+R", "Ctrl+Alt+D3")),
            Row(Lang.T("识别文字", "Recognize text"), Lang.T("选完区域直接出文字", "Recognizes text right after you select"),
                new HotkeyBox(() => s.OcrHotkey, v => s.OcrHotkey = v, "Ctrl+D4", "Ctrl+Alt+O", "Alt+D4", "Ctrl+Shift+O", "Ctrl+Alt+D4"))
        ));
        page.Children.Add(Note(Lang.T("点一下框，按下新的组合就行。被别的软件占用会马上提示，并给出几个现在可用的组合，点一下就换上。", "Click a box and press a new combination. If another app has it, you'll see a few free alternatives you can pick with one click.")));

        page.Children.Add(H(Lang.T("截图时", "While capturing")));
        // 这些不能改，固定在这里列出来
        var fixedRows = new (string K, string zh, string en)[]
        {
            ("R  E  L  A  P", "矩形、椭圆、折线、箭头、画笔", "Rectangle, ellipse, polyline, arrow, pen"),
            ("H  N  T  M  X", "荧光笔、序号、文字、马赛克、橡皮擦", "Highlighter, number, text, mosaic, eraser"),
            ("O  Y  I  V", "识别文字、原图翻译、AI、录屏", "Recognize, translate, AI, record"),
            (Lang.T("滚轮 / [ ]", "Wheel / [ ]"), "调粗细；选中标注时调它", "Thickness; adjusts the selected annotation"),
            ("Delete", "删除选中的标注", "Delete the selected annotation"),
            ("Ctrl+Z / Ctrl+Y", "撤销 / 重做", "Undo / redo"),
            (Lang.T("方向键", "Arrows"), "微调 1px，Shift 10px，Ctrl 调大小", "Nudge 1px, Shift 10px, Ctrl resizes"),
            ("Enter / Ctrl+C", "复制；选中识别出的文字时复制文字", "Copy; copies text if recognized lines are selected"),
            ("F / Ctrl+S", "贴到屏幕 / 保存", "Pin / save"),
            ("Ctrl+A", "全屏", "Full screen"),
            ("Esc / " + Lang.T("右键", "Right-click"), "退一步", "Step back")
        };
        var grid = new Grid();
        // A fixed 150 px key column keeps the descriptions aligned. Long descriptions wrap in the
        // second column.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < fixedRows.Length; i++)
        {
            // Each entry gets its own auto-height row, so a wrapped description makes only its own
            // row taller.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var k = new TextBlock { Text = fixedRows[i].K, Foreground = _fg, FontFamily = (FontFamily)FindResource("MonoFont"), FontSize = 12, Margin = new Thickness(0, 6, 0, 6) };
            var d = new TextBlock { Text = Lang.T(fixedRows[i].zh, fixedRows[i].en), Foreground = _mut, FontSize = 12.5, Margin = new Thickness(0, 6, 0, 6), TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(k, i); Grid.SetRow(d, i); Grid.SetColumn(d, 1);
            grid.Children.Add(k); grid.Children.Add(d);
        }
        page.Children.Add(Card(grid));
        return page;
    }

    UIElement BuildAi()
    {
        var s = App.Settings;
        var page = new StackPanel();

        // Null when no account data is loaded. Everything below treats that the same as having no
        // Pro access.
        var acc = Cloud.Me;

        // 目标语言下拉
        var target = string.IsNullOrEmpty(s.TranslateTarget)
            ? (Lang.Zh ? "zh-Hans" : "en") : s.TranslateTarget;
        var langBtn = Ghost(Languages.Name(target) + "  ▾", null);
        // The menu shows each language in the current interface language and ticks the current
        // target. Picking one saves it and rebuilds the page, so the button label updates.
        langBtn.Click += (_, _) => MenuPopup.ShowAtCursor(Languages.All.Select(l => new MenuEntry
        {
            Text = Lang.Zh ? l.Zh : l.En,
            Check = l.Id == target,
            Click = () => { s.TranslateTarget = l.Id; Save(); Go("ai", force: true); }
        }));

        page.Children.Add(H(Lang.T("识别和翻译", "Recognition and translation")));
        page.Children.Add(Card(
            Row(Lang.T("识别后自动纠错", "Auto-fix recognized text"), Lang.T("本地识别完，AI 再把错字、乱断行改对", "After local OCR, AI fixes wrong characters and broken lines"),
                Switch(s.AutoFixOcr, v => { s.AutoFixOcr = v; Save(); })),
            Row(Lang.T("翻译成", "Translate to"), Lang.T("原文语言自动识别；原图翻译和贴图翻译都用这个", "Source language is detected automatically"), langBtn)
        ));

        // 模型档位
        bool canPro = acc?.ProModel == true;
        page.Children.Add(H(Lang.T("模型", "Model")));
        // Pro starts selected only when it is both saved and allowed. A saved "pro" without access
        // shows Flash.
        var tier = Seg(["Flash", "Pro"], s.AiTier == "pro" && canPro ? 1 : 0, i =>
        {
            // Choosing Pro without access saves nothing and opens the account page, where plans
            // are listed.
            if (i == 1 && !canPro) { Go("account"); return; }
            s.AiTier = i == 1 ? "pro" : "flash"; Save();
        });
        page.Children.Add(Card(
            Row(Lang.T("AI 模型", "AI model"),
                canPro ? Lang.T("Flash 快、省额度；Pro 更聪明，适合长文和代码，每次大约消耗 3 倍额度",
                               "Flash is fast and cheap. Pro is smarter for long text and code, about 3× the quota per use")
                       : Lang.T("Pro 模型需要 Pro 或 Max 会员", "The Pro model needs a Pro or Max plan"),
                tier)
        ));

        page.Children.Add(H(Lang.T("隐私", "Privacy")));
        page.Children.Add(Card(
            new TextBlock
            {
                Text = Lang.T("截图默认只在你的电脑上处理。按 AI 相关按钮时，本地识别出的文字会发到 OldSnap 服务器，再交给 DeepSeek 处理。用「看图」时（文字很少时 AI 也会自动看图），这张截图本身也会发过去，服务器只转发、不保存图片。服务器只记录用量（多少 token），不保存文字和图片。",
                           "Screenshots are processed on your computer by default. When you press an AI button, the text recognized on your computer is sent to OldSnap's server and then to DeepSeek. With See (and when AI looks at the image because there's little text), the screenshot itself is sent too; the server passes it on and doesn't keep it. The server logs usage (token counts), not your text or images."),
                Foreground = _mut, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, LineHeight = 19,
                Margin = new Thickness(0, 10, 0, 10)
            }
        ));
        return page;
    }

    UIElement BuildAccount()
    {
        var page = new StackPanel();

        // The signed-out state shows a short explainer, a sign-in button and the plan list.
        // PlansSection gets null, so no plan is marked as current.
        if (!Cloud.SignedIn)
        {
            var g = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            g.Children.Add(new TextBlock { Text = Lang.T("还没登录", "Not signed in"), Foreground = _fg, FontSize = 16, FontWeight = FontWeights.SemiBold });
            g.Children.Add(new TextBlock { Text = Lang.T("截图、贴图、录屏、标注不用登录，一直免费。AI 识别纠错、原图翻译、AI 问答需要账号，免费账号每月有少量额度。",
                                                         "Capture, pins, recording and annotations are free with no account. AI features need an account; free accounts get a small monthly quota."),
                Foreground = _mut, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, LineHeight = 19,
                Margin = new Thickness(0, 6, 0, 14) });
            // The page is rebuilt only when the login window reports success. A cancelled sign-in
            // leaves it as it was.
            g.Children.Add(Accent(Lang.T("登录 / 注册", "Sign in / sign up"), async () => { if (await LoginWindow.ShowAsync()) Go("account", force: true); }));
            ((Button)g.Children[2]).HorizontalAlignment = HorizontalAlignment.Left;
            page.Children.Add(Card(g));
            page.Children.Add(PlansSection(null));
            return page;
        }

        var me = Cloud.Me;
        // A token without profile data shows a loading note and starts a refresh. OnAccountChanged
        // rebuilds this page when Cloud.Changed next fires.
        if (me == null)     // 已登录（有令牌）但登录时没拉到信息，这里补一次
        {
            page.Children.Add(Note(Lang.T("正在读取账户信息…", "Loading your account…")));
            _ = Refresh();
            return page;
        }

        // --- 账户头 ---
        var head = new Grid();
        var info = new StackPanel();
        info.Children.Add(new TextBlock { Text = me.Email, Foreground = _fg, FontSize = 15, FontWeight = FontWeights.SemiBold });
        var tag = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 3, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = me.PlanName, FontWeight = FontWeights.SemiBold, FontSize = 12, }
        };
        // Paid plans get an accent-filled tag with fixed dark text. Free plans get the hover fill
        // with the normal foreground.
        if (me.IsPaid)
        {
            tag.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            ((TextBlock)tag.Child).Foreground = new SolidColorBrush(Color.FromRgb(0x15, 0x15, 0x15));
        }
        else { tag.Background = _hover; ((TextBlock)tag.Child).Foreground = _fg; }
        // An expiry date is shown as year-month-day, for example 2025-03-07. Without one, the line
        // reads "Free account".
        info.Children.Add(new TextBlock { Text = me.PlanExpires is { } e ? Lang.T("有效期到 " + e.ToString("yyyy-MM-dd"), "Renews or ends " + e.ToString("yyyy-MM-dd")) : Lang.T("免费账户", "Free account"), Foreground = _mut, FontSize = 12, Margin = new Thickness(0, 3, 0, 0) });
        head.Children.Add(info);
        head.Children.Add(tag);

        // --- 额度条 ---
        // 只显示百分比和大概还能用多少次
        var q = me.Quota;
        // Percent is on a 0–100 scale and is turned into a fraction clamped to 0–1. For example,
        // 135 gives 1 and -5 gives 0.
        double pct = Math.Max(0, Math.Min(1, q.Percent / 100));
        var bar = new Grid { Height = 6, Margin = new Thickness(0, 16, 0, 8) };
        bar.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = _hover });
        var fill = new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        fill.SetResourceReference(Border.BackgroundProperty, pct > 0.9 ? "AccentBrush" : "AccentBrush");
        bar.Children.Add(fill);
        // The width is animated once the bar is loaded and has a real width. Before layout,
        // ActualWidth is 0. The 4 px minimum keeps a visible sliver even at 0%.
        bar.Loaded += delegate { Anim.To(fill, FrameworkElement.WidthProperty, Math.Max(4, bar.ActualWidth * pct), 700, Anim.Out, 0); };

        var nums = new Grid();
        nums.Children.Add(new TextBlock { Text = Lang.T($"本月 AI 已用 {q.Percent:0}%", $"AI used this month: {q.Percent:0}%"), Foreground = _fg, FontSize = 12.5 });
        // A PeriodEnd left at DateTime.MinValue counts as unknown, so the reset date is left out.
        string left = Lang.T($"约剩 {q.ApproxLeft} 次", $"~{q.ApproxLeft} uses left")
                    + (q.PeriodEnd > DateTime.MinValue ? Lang.T($" · {q.PeriodEnd:M月d日}重置", $" · resets {q.PeriodEnd:MMM d}") : "");
        // Integer division. For example, 8000 gives 5 and 1599 gives 0. The top-up part appears
        // only when CreditsMicro is above zero.
        if (q.CreditsMicro > 0) left += Lang.T($" · 加油包 约 {q.CreditsMicro / 1600} 次", $" · top-up ~{q.CreditsMicro / 1600}");
        nums.Children.Add(new TextBlock { Text = left, Foreground = _mut, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right });

        // --- 操作 ---
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 8) };
        // The subscription portal button appears only for paid plans. The refresh button's left
        // margin below depends on whether it is there.
        if (me.IsPaid)
            actions.Children.Add(Ghost(Lang.T("管理订阅和发票", "Manage subscription"), async () =>
            {
                // The portal URL is requested when the button is clicked. Any failure becomes an
                // error notice instead of propagating.
                try { Cloud.OpenUrl(await Cloud.PortalUrlAsync()); }
                catch (Exception ex) { ToastHost.Show(Lang.T("打不开订阅管理页", "Couldn't open subscription page"), Cloud.Explain(ex), null, null, 0, ToastKind.Error); }
            }));
        var refresh = Ghost(Lang.T("刷新", "Refresh"), async () => await Refresh());
        refresh.Margin = new Thickness(me.IsPaid ? 6 : 0, 0, 0, 0);
        actions.Children.Add(refresh);
        // The page is rebuilt after sign-out finishes, so it switches to the signed-out layout.
        var logout = Ghost(Lang.T("退出登录", "Sign out"), async () => { await Cloud.LogoutAsync(); Go("account", force: true); });
        logout.Margin = new Thickness(6, 0, 0, 0); actions.Children.Add(logout);

        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 6) };
        panel.Children.Add(head);
        panel.Children.Add(bar);
        panel.Children.Add(nums);
        panel.Children.Add(actions);

        page.Children.Add(Card(panel));

        // An announcement appears only when the account carries non-empty text.
        if (!string.IsNullOrEmpty(me.Announcement))
            page.Children.Add(Note("📣 " + me.Announcement));

        page.Children.Add(PlansSection(me));

        page.Children.Add(H(Lang.T($"已登录的电脑（最多 {me.MaxDevices} 台）", $"Signed-in computers (up to {me.MaxDevices})")));
        var rows = new List<UIElement>();
        foreach (var dev in me.Devices)
        {
            // The current computer shows a plain label. Every other device gets a Remove button
            // that rebuilds the page after a successful removal.
            UIElement tail = dev.Current
                ? new TextBlock { Text = Lang.T("这台电脑", "This computer"), Foreground = _mut, FontSize = 12 }
                : Ghost(Lang.T("移除", "Remove"), async () =>
                {
                    try { await Cloud.RemoveDeviceAsync(dev.Id); Go("account", force: true); }
                    catch (Exception ex) { ToastHost.Show(Lang.T("没能移除这台电脑", "Couldn't remove this computer"), Cloud.Explain(ex), null, null, 0, ToastKind.Error); }
                });
            rows.Add(Row(dev.Name, Lang.T("最近使用 ", "Last used ") + dev.LastSeen, tail));
        }
        // A card is added only when there are devices, because an empty Card would draw an empty
        // bordered box.
        if (rows.Count > 0) page.Children.Add(Card(rows.ToArray()));
        return page;
    }

    /// <summary>
    /// Errors are turned into a notice and not rethrown, so callers can start this without awaiting
    /// it.
    /// </summary>
    async Task Refresh()
    {
        try { await Cloud.RefreshMeAsync(); }
        catch (Exception ex) { ToastHost.Show(Lang.T("读取账户失败", "Couldn't load account"), Cloud.Explain(ex)); }
    }

    /// <summary>会员套餐：按月年切换，点一下就去付款。套餐从服务器拉，没拿到就说明拿不到。</summary>
    UIElement PlansSection(Account? me)
    {
        var wrap = new StackPanel();
        var head = new Grid { Margin = new Thickness(0, 20, 0, 8) };
        head.Children.Add(new TextBlock { Text = Lang.T("会员", "Plans"), Foreground = _mut, FontSize = 11.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        // The toggle stores the choice on the window and rebuilds the whole account page, which
        // calls PlansSection again with the new period.
        var yearSeg = Seg([Lang.T("按月", "Monthly"), Lang.T("按年 省 26%", "Yearly, save 26%")],
            _yearly ? 1 : 0, i => { _yearly = i == 1; Go("account", force: true); });
        ((FrameworkElement)yearSeg).HorizontalAlignment = HorizontalAlignment.Right;
        head.Children.Add(yearSeg);
        wrap.Children.Add(head);

        // Three fixed columns. Extra cards wrap to new rows, so the one-time pack may start a
        // second row.
        var cards = new UniformGrid { Columns = 3 };
        wrap.Children.Add(cards);

        async System.Threading.Tasks.Task load()
        {
            // ??= fetches the plans only when none are cached yet. On failure the error text is
            // added under the header and no cards are shown.
            try { _plans ??= await Cloud.PlansAsync(); }
            catch (Exception ex) { wrap.Children.Add(Note(Cloud.Explain(ex))); return; }

            string period = _yearly ? "year" : "month";
            // Tiers are plans whose id starts with "pro" or "max" and whose interval matches the
            // selected period. The one-time pack, the first plan with interval "once", is added
            // after them regardless of the period.
            var tiers = _plans.Where(p => (p.Id.StartsWith("pro") || p.Id.StartsWith("max")) && p.Interval == period).ToList();
            var pack = _plans.FirstOrDefault(p => p.Interval == "once");

            foreach (var p in tiers) cards.Children.Add(PlanCard(p, me));
            if (pack != null) cards.Children.Add(PlanCard(pack, me));

            wrap.Children.Add(Note(Lang.T("AI 额度按实际调用成本计算，「约 N 次」按一次普通识别纠错估算。长文、Pro 模型每次消耗更多。付款由 Stripe 处理，可以随时取消。",
                "AI quota is measured by actual model cost; \"~N uses\" assumes a typical recognition fix. Long text and the Pro model use more. Payments are handled by Stripe; cancel anytime.")));
        }
        _ = load();
        return wrap;
    }

    UIElement PlanCard(Cloud.Plan p, Account? me)
    {
        // "CNY" gets the yuan sign and any other currency gets a dollar sign.
        string sym = p.Currency == "CNY" ? "¥" : "$";
        // "month" and "year" get per-period suffixes. Any other interval is shown as a one-time
        // purchase.
        string per = p.Interval == "month" ? Lang.T("/月", "/mo") : p.Interval == "year" ? Lang.T("/年", "/yr") : Lang.T(" 一次", " once");

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = p.Name, Foreground = _fg, FontSize = 14, FontWeight = FontWeights.SemiBold });

        var price = new TextBlock { Margin = new Thickness(0, 6, 0, 2) };
        // Whole prices are shown without decimals and others with up to two. For example, 9 shows
        // as "9" and 4.5 as "4.5".
        price.Inlines.Add(new Run(sym + p.Price.ToString(p.Price % 1 == 0 ? "0" : "0.##"))
        { FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = _fg, FontFamily = (FontFamily)FindResource("MonoFont") });
        price.Inlines.Add(new Run(per) { FontSize = 12, Foreground = _mut });
        stack.Children.Add(price);

        string quota = p.Interval == "once" ? Lang.T($"约 {p.ApproxCalls} 次，不过期", $"~{p.ApproxCalls} uses, never expire")
                                            : Lang.T($"每月约 {p.ApproxCalls} 次 AI", $"~{p.ApproxCalls} AI uses / month");
        stack.Children.Add(new TextBlock { Text = quota, Foreground = _mut, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

        // Subscription cards list Pro model access and the device limit. The one-time pack
        // explains instead that it is used after the monthly quota.
        if (p.Interval != "once")
            stack.Children.Add(new TextBlock
            {
                Text = (p.ProModel ? Lang.T("可用 Pro 模型 · ", "Pro model · ") : "") + Lang.T($"{p.MaxDevices} 台电脑", $"{p.MaxDevices} computers"),
                Foreground = _mut, FontSize = 12, Margin = new Thickness(0, 2, 0, 12)
            });
        else
            stack.Children.Add(new TextBlock { Text = Lang.T("用完月额度后自动接着用", "Used after your monthly quota"), Foreground = _mut, FontSize = 12, Margin = new Thickness(0, 2, 0, 12), TextWrapping = TextWrapping.Wrap });

        // A plan is current only when signed in and its id equals the account's plan id.
        bool current = me != null && me.Plan == p.Id;
        var btn = current
            ? Ghost(Lang.T("当前套餐", "Current plan"), () => { })
            : Accent(p.Interval == "once" ? Lang.T("购买", "Buy") : Lang.T("升级", "Upgrade"), async () =>
            {
                // If not signed in, buying first opens the login window, and a cancelled login
                // stops here.
                if (!Cloud.SignedIn) { if (!await LoginWindow.ShowAsync()) return; }
                // The checkout page opens in the browser, and the notice tells the user to come
                // back and refresh. The account does not refresh here by itself.
                try { Cloud.OpenUrl(await Cloud.CheckoutUrlAsync(p.Id)); ToastHost.Show(Lang.T("在浏览器里完成付款", "Finish payment in your browser"), Lang.T("付完回来点「刷新」", "Then click Refresh here"), null, null, 0, ToastKind.Info); }
                catch (Exception ex) { ToastHost.Show(Lang.T("打开付款页失败", "Couldn't open checkout"), Cloud.Explain(ex)); }
            });
        // The current plan's button is disabled, so it reads as a label.
        if (current) btn.IsEnabled = false;
        stack.Children.Add(btn);

        var card = new Border
        {
            Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(14, 14, 14, 14),
            CornerRadius = new CornerRadius(12), Background = UiTheme.B("W.Card"), BorderThickness = new Thickness(1),
            Child = stack
        };
        // Highlighted plans get an accent border. The others use the normal line colour.
        if (p.Highlight) card.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        else card.BorderBrush = _line;
        return card;
    }

    UIElement BuildUpdate()
    {
        var s = App.Settings;
        var page = new StackPanel();

        var status = new TextBlock
        {
            Foreground = _mut, FontSize = 12, Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 250, TextAlignment = TextAlignment.Right
        };
        var check = Accent(Lang.T("检查更新", "Check now"), null);
        check.Click += async (_, _) =>
        {
            // While an update job is running, the button opens the update window instead of
            // starting another check.
            var job = Updater.Job;
            if (job != null && job.Running) { UpdateWindow.Open(job.Info, Updater.Forced != null); return; }

            check.IsEnabled = false;
            status.Text = Lang.T("正在检查…", "Checking…");
            // The check result is a message string that replaces the status text. The button is
            // disabled during the check so it cannot start twice.
            var result = await Updater.CheckAsync(true);
            status.Text = result;
            check.IsEnabled = true;
        };

        // 进度条：一条细线，下载时才显示
        var fill = new Border { CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        fill.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        var track = new Grid { Height = 4, Margin = new Thickness(0, 4, 0, 10), Visibility = Visibility.Collapsed };
        track.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = UiTheme.B("W.Track") });
        track.Children.Add(fill);

        void Show()
        {
            // With no update job there is nothing to show, and the status and bar keep their
            // defaults.
            var j = Updater.Job;
            if (j == null) return;

            switch (j.Stage)
            {
                case UpdateJob.Stages.Downloading:
                    // A negative fraction means the total size is unknown, so the percentage is
                    // left out. For example, 0.427 gives "42% · " before the transfer stats.
                    double f = j.Progress.Fraction;
                    status.Text = (f >= 0 ? $"{Math.Floor(f * 100):0}% · " : "")
                                + (j.Progress.Received > 0 ? j.Progress.Stats() : Lang.T("正在连接…", "Connecting…"));
                    // During a download the button reads "View". Its click handler then sees a
                    // running job and opens the update window.
                    check.Content = Lang.T("查看", "View");
                    track.Visibility = Visibility.Visible;
                    // The fill is animated only once the track has a width. Until then only the
                    // text updates.
                    if (track.ActualWidth > 0)
                        Anim.To(fill, FrameworkElement.WidthProperty, track.ActualWidth * Math.Max(0, f), 180);
                    break;

                case UpdateJob.Stages.Verifying:
                    status.Text = Lang.T("正在校验安装包…", "Verifying…");
                    break;

                case UpdateJob.Stages.Ready:
                    // Ready fills the bar to its full width and shows the downloaded version.
                    status.Text = Lang.T(j.Info.Version + " 下载好了", j.Info.Version + " downloaded");
                    if (track.ActualWidth > 0) Anim.To(fill, FrameworkElement.WidthProperty, track.ActualWidth, 180);
                    break;

                case UpdateJob.Stages.Failed:
                    // Failed shows the job's error message when there is one, and otherwise a
                    // general message.
                    status.Text = j.Error?.Message ?? Lang.T("更新没装上", "The update didn't install");
                    check.Content = Lang.T("检查更新", "Check now");
                    track.Visibility = Visibility.Collapsed;
                    break;

                // Any other stage is shown as a cancelled download, and the bar is hidden.
                default:
                    status.Text = Lang.T("已取消下载", "Download cancelled");
                    check.Content = Lang.T("检查更新", "Check now");
                    track.Visibility = Visibility.Collapsed;
                    break;
            }
        }
        // Sets the status once while building, so a page opened during a download already shows
        // progress.
        Show();
        // Updater.Changed may fire off the UI thread, so Show runs through the Dispatcher. The
        // handler is held only while the page is shown, so the static event neither keeps a
        // dropped page alive nor updates it; coming back shows the current state.
        var hook = new Action(() => Dispatcher.BeginInvoke(Show));
        // Removing before adding keeps the handler subscribed at most once, even if the page is
        // loaded several times as it is swapped in and out.
        page.Loaded += (_, _) => { Updater.Changed -= hook; Updater.Changed += hook; Show(); };
        page.Unloaded += (_, _) => Updater.Changed -= hook;
        Closed += (_, _) => Updater.Changed -= hook;

        var row = new StackPanel();
        // The status text and the check button sit together in the row's control column, with the
        // progress track under the whole row.
        row.Children.Add(Row(Lang.T("当前版本 " + Cloud.Version, "Version " + Cloud.Version), Lang.T("更新包有数字签名，校验不通过不会安装", "Updates are signed; anything that fails verification is never installed"), new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { status, check }
        }));
        row.Children.Add(track);

        page.Children.Add(H(Lang.T("版本", "Version")));
        page.Children.Add(Card(
            row,
            Row(Lang.T("更新通道", "Channel"), Lang.T("测试版先拿到新功能，偶尔会有小问题", "Beta gets new features first and may have rough edges"),
                Seg([Lang.T("稳定版", "Stable"), Lang.T("测试版", "Beta")], s.UpdateChannel == "beta" ? 1 : 0,
                    i => { s.UpdateChannel = i == 1 ? "beta" : "stable"; Save(); })),
            Row(Lang.T("提示新版本", "Tell me about updates"),
                Lang.T("启动后和每小时查一次，有新版本弹个提示，你点了才下载。必须更新的版本不受这个开关影响",
                       "Checks on startup and hourly, and shows a notice. Nothing downloads until you say so. Required updates ignore this switch"),
                Switch(s.AutoUpdate, v => { s.AutoUpdate = v; Save(); }))
        ));

        // The skipped-version note appears only when a version has been skipped.
        if (!string.IsNullOrEmpty(s.SkippedVersion))
            page.Children.Add(Note(Lang.T($"已跳过 {s.SkippedVersion}，手动检查更新时还会显示它。",
                                          $"You skipped {s.SkippedVersion}. Checking manually still shows it.")));

        return page;
    }

    UIElement BuildAbout()
    {
        var page = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };

        // 头部：图标 + 名称
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/oldsnap-256.png")),
            Width = 76, Height = 76
        });
        // Applies to the 76 px icon, which is the head panel's first child at this point.
        RenderOptions.SetBitmapScalingMode(head.Children[0], BitmapScalingMode.HighQuality);
        var title = new StackPanel { Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock { Text = "OldSnap", Foreground = _fg, FontSize = 26, FontWeight = FontWeights.SemiBold });
        title.Children.Add(new TextBlock { Text = Lang.T("会读字的截图工具", "The screenshot tool that reads"), Foreground = _mut, FontSize = 13.5, Margin = new Thickness(0, 2, 0, 0) });
        title.Children.Add(new TextBlock
        {
            Text = "v" + Cloud.Version + " · Windows 10 / 11 x64",
            Foreground = _mut, FontFamily = (FontFamily)FindResource("MonoFont"), FontSize = 11.5, Margin = new Thickness(0, 6, 0, 0)
        });
        head.Children.Add(title);
        page.Children.Add(head);

        // 作者
        var author = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        // An image brush fills a 40 px circle, so the picture is cut to a round shape.
        // UniformToFill crops instead of distorting it.
        var avatarMask = new System.Windows.Shapes.Ellipse { Width = 40, Height = 40, Stroke = _line, StrokeThickness = 1, Fill = new System.Windows.Media.ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/sytetia.png"))) { Stretch = Stretch.UniformToFill } };
        author.Children.Add(avatarMask);
        var who = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        who.Children.Add(new TextBlock { Text = "© 2026 Sample Dev", Foreground = _fg, FontSize = 13.5, FontWeight = FontWeights.SemiBold });
        var handle = new TextBlock { Text = "@sampledev", FontFamily = (FontFamily)FindResource("MonoFont"), FontSize = 12, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 3, 0, 0), ToolTip = "x.com/sampledev" };
        handle.SetResourceReference(TextBlock.ForegroundProperty, "W.AccentText");
        // Clicking the handle opens its profile page through Cloud.OpenUrl.
        handle.MouseLeftButtonUp += (_, _) => Cloud.OpenUrl("https://x.com/sampledev");
        who.Children.Add(handle);
        author.Children.Add(who);
        page.Children.Add(H(Lang.T("作者", "Made by")));
        page.Children.Add(Card(author));

        // 链接
        page.Children.Add(H(Lang.T("链接", "Links")));
        // Each link goes through Cloud.OpenUrl. The last row creates the settings directory first,
        // so opening it works on a fresh install. A failure to create it is ignored.
        page.Children.Add(Card(
            Row(Lang.T("官网", "Website"), "screenshot-app.example", Ghost(Lang.T("打开", "Open"), () => Cloud.OpenUrl("https://screenshot-app.example"))),
            Row(Lang.T("隐私政策", "Privacy Policy"), null, Ghost(Lang.T("查看", "View"), () => Cloud.OpenUrl("https://screenshot-app.example/privacy.html"))),
            Row(Lang.T("服务条款", "Terms of Service"), null, Ghost(Lang.T("查看", "View"), () => Cloud.OpenUrl("https://screenshot-app.example/terms.html"))),
            Row(Lang.T("配置和日志", "Settings and logs"), AppSettings.Dir, Ghost(Lang.T("打开", "Open"), () =>
            { try { Directory.CreateDirectory(AppSettings.Dir); } catch { } Theme.OpenFolder(AppSettings.Dir); }))
        ));

        // 卸载
        if (Setup.Installer.IsRunningInstalled)
        {
            // The uninstall row appears only in an installed copy. It saves settings, starts this
            // executable with --uninstall, and quits only if that start succeeded.
            var un = Ghost(Lang.T("卸载…", "Uninstall…"), () =>
            {
                App.Settings.Save();
                try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--uninstall") { UseShellExecute = true }); }
                catch { return; }
                App.Quit();
            });
            // The label uses the W.Danger resource, so the destructive action stands out and still
            // follows theme changes.
            un.SetResourceReference(Button.ForegroundProperty, "W.Danger");
            page.Children.Add(H(Lang.T("卸载", "Uninstall")));
            page.Children.Add(Card(Row(Lang.T("卸载 OldSnap", "Uninstall OldSnap"), Lang.T("截图文件不会删。也可以在 Windows「设置 → 应用」里卸载", "Your screenshots stay. You can also uninstall from Windows Settings → Apps"), un)));
        }

        // 致谢
        page.Children.Add(H(Lang.T("开源组件", "Open source")));
        // Credit rows pass a null control, so Row adds only the text column.
        page.Children.Add(Card(
            Row("ZXing.Net", Lang.T("二维码识别 · Apache License 2.0", "QR decoding · Apache License 2.0"), null),
            Row("PaddleOCR PP-OCRv6", Lang.T("离线文字识别模型 · Apache License 2.0 · © PaddlePaddle Authors；ONNX 版本来自 RapidOCR 3.10.0（Apache-2.0）", "Offline text recognition models · Apache License 2.0 · © PaddlePaddle Authors; ONNX exports from RapidOCR 3.10.0 (Apache-2.0)"), null),
            Row("ONNX Runtime", Lang.T("本地模型推理 · MIT License · © Microsoft", "Local model inference · MIT License · © Microsoft"), null)
        ));

        return page;
    }
}

internal static class ExtSettings
{
    /// <summary>
    /// Also runs the action on the object and returns the same object. AddPage uses it to set a
    /// resource reference on the spark Path inside a single expression.
    /// </summary>
    public static T Also<T>(this T o, Action<T> f) { f(o); return o; }
}
