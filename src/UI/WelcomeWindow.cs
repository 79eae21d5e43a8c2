using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using OldSnap.Core;
using OldSnap.Onboarding;

namespace OldSnap.UI;

/// <summary>第一次运行（和装好之后）的欢迎窗：登录、外观、快捷键、开机启动，一页一样。
/// 每页的改动当场生效；走完或者中途关掉都算看过（WelcomeDone），以后不再自己弹出来。</summary>
public sealed class WelcomeWindow : OnboardWindow
{
    /// <summary>
    /// Only one exists at a time; _open is cleared when it closes, so Open builds a fresh one after.
    /// </summary>
    public static bool IsOpen => _open != null;
    private static WelcomeWindow? _open;

    public static void Open()
    {
        // A second Open (another copy started, Settings → Setup guide) brings the open one forward.
        if (_open != null)
        {
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
            return;
        }
        _open = new WelcomeWindow();
        _open.Show();
        _open.Activate();
    }

    // Pages are built afresh each time they are entered, so a page shows the settings as they are now.
    private readonly Func<WelcomePage>[] _pages;
    private readonly Grid _host = new() { Margin = new Thickness(48, 78, 48, 84), VerticalAlignment = VerticalAlignment.Top };
    private readonly TextBlock _counter;
    private readonly Button _prev, _next;
    private int _index = -1;

    private WelcomeWindow() : base(600, 470)
    {
        Title = Lang.T("欢迎使用 OldSnap", "Welcome to OldSnap");
        _pages = [() => new SignInPage(() => { if (_index == 0) Next(); }), () => new LookPage(), () => new HotkeysPage(), () => new StartupPage()];

        // ── 顶栏：徽标 + 名字 + 第几页，右边直接跳过 ──
        var head = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(Ob.Logo(22));
        var ttl = Ob.Text("OldSnap", 14, "W.Fg", true);
        ttl.Margin = new Thickness(10, 0, 0, 0);
        ttl.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(ttl);
        _counter = new TextBlock { FontFamily = Ob.Mono, FontSize = 11.5,
            Margin = new Thickness(12, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _counter.SetResourceReference(TextBlock.ForegroundProperty, "W.Faint");
        head.Children.Add(_counter);

        var skip = Ob.Btn(Lang.T("跳过", "Skip"), "W.Icon", CloseAnimated, new Thickness(10, 5, 10, 5));
        skip.HorizontalAlignment = HorizontalAlignment.Right;
        skip.ToolTip = "Esc";

        var topbar = new Grid { Margin = new Thickness(40, 18, 32, 0), Height = 34, VerticalAlignment = VerticalAlignment.Top };
        topbar.Children.Add(head);
        topbar.Children.Add(skip);

        // ── 底部：上一步 · 下一步 ──
        _prev = Ob.Btn("←  " + Lang.T("上一步", "Back"), "W.Icon", () => Go(_index - 1, -1), new Thickness(10, 6, 12, 6));
        _prev.HorizontalAlignment = HorizontalAlignment.Left;
        _next = Ob.Btn(Lang.T("下一步", "Next"), "W.Accent", Next, new Thickness(20, 9, 20, 9));
        _next.HorizontalAlignment = HorizontalAlignment.Right;
        _next.MinWidth = 108;
        var nav = new Grid { Margin = new Thickness(32, 0, 32, 22), Height = 42, VerticalAlignment = VerticalAlignment.Bottom };
        nav.Children.Add(_prev);
        nav.Children.Add(_next);

        Inner.Children.Add(topbar);
        Inner.Children.Add(_host);
        Inner.Children.Add(nav);

        PreviewKeyDown += OnKey;
        Loaded += (_, _) => Go(0, 0);
        Closed += (_, _) =>
        {
            _open = null;
            // A hotkey box still recording holds the global hotkeys off; closing gives them back.
            if (HotkeyBox.Recording) App.Me.ResumeHotkeys();
            App.Settings.WelcomeDone = true;
            App.Settings.Save();
        };
    }

    private void Next()
    {
        // The last page's button reads Done and closes the window.
        if (_index >= _pages.Length - 1) { CloseAnimated(); return; }
        Go(_index + 1, 1);
    }

    private void Go(int i, int dir)
    {
        if (i < 0 || i >= _pages.Length || i == _index || IsClosing) return;
        Ob.Slide(_host, _pages[i]().Build(), dir, dist: 40);
        _index = i;
        _counter.Text = $"{i + 1:00} / {_pages.Length:00}";
        _prev.Visibility = i > 0 ? Visibility.Visible : Visibility.Hidden;
        _next.Content = i == _pages.Length - 1 ? Lang.T("完成", "Done") : Lang.T("下一步", "Next");
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // While a hotkey box is recording, every key is the new combination, Esc and Enter included.
        if (HotkeyBox.Recording) return;
        if (e.Key == Key.Escape) CloseAnimated();
        // A focused button takes Enter itself; anywhere else Enter moves on.
        else if (e.Key == Key.Enter && e.OriginalSource is not ButtonBase) Next();
        else return;
        e.Handled = true;
    }
}
