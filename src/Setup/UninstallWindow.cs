/*
 * A three-step uninstall dialog: confirm, working, goodbye. The constructor builds all three steps
 * as stacked, hidden grids, and Loaded shows the confirm step. The Uninstall button calls
 * RunUninstall, which sets Busy, switches to the working step and feeds Installer progress into
 * the SmoothProgress bar. If the run succeeds, the goodbye step opens and a per-frame countdown
 * closes the window. If it fails, the confirm step returns with a retry title. Go records which
 * button Enter should click through OnEnter, and OnShellClosed tears down the animations and
 * raises Finished.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using OldSnap.Core;

namespace OldSnap.Setup;

/// <summary>
/// Confirm → working → goodbye. Hero panel on the left, content on the right, no sidebar.
/// </summary>
internal sealed class UninstallWindow : SetupShell
{
    /// <summary>
    /// Raised from OnShellClosed on every close, whether the user cancelled, finished or the
    /// countdown ran out; handlers read Uninstalled to tell these apart.
    /// </summary>
    public event Action<UninstallWindow>? Finished;

    /// <summary>
    /// Set true only after UninstallAsync, the bar's finish animation and the short delay have all
    /// completed without throwing.
    /// </summary>
    public bool Uninstalled { get; private set; }

    readonly HeroPanel _hero;
    readonly TextBlock _title;
    readonly Button _close;
    readonly Grid _confirm;
    readonly Grid _working;
    readonly Grid _bye;
    readonly CheckBox _cbData;
    readonly TextBlock _dataHint;
    readonly Button _cancelBtn;
    readonly Button _doneBtn;
    readonly SmoothProgress _bar;

    /// <summary>
    /// The countdown length, and also the divisor for the bar's width, so ScaleX runs from 1 to 0
    /// over these seconds.
    /// </summary>
    const double AutoCloseSeconds = 6;
    readonly ScaleTransform _countScale = new(1, 1);
    readonly Stopwatch _countClock = new();
    readonly Border _countTrack;

    public UninstallWindow() : base(560, 400, Lang.T("卸载 OldSnap", "Uninstall OldSnap"))
    {
        Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        Root.ColumnDefinitions.Add(new ColumnDefinition());

        _hero = new HeroPanel(210, 398, 72, 24);
        Root.Children.Add(_hero);

        var right = new Grid();
        Grid.SetColumn(right, 1);
        Root.Children.Add(right);

        var body = new Grid { Margin = new Thickness(32, 36, 30, 26) };
        right.Children.Add(body);

        _close = SetupUi.CloseButton();
        _close.Margin = new Thickness(0, 10, 10, 0);
        // Clicks are ignored while Busy, so the window cannot be closed in the middle of an
        // uninstall.
        _close.Click += (s, e) => { if (!Busy) CloseAnimated(); };
        right.Children.Add(_close);

        // A thin strip along the bottom of the right column, kept invisible until StartCountdown
        // fades it in. Its fill shrinks toward its left edge through _countScale.
        _countTrack = new Border { Height = 2, VerticalAlignment = VerticalAlignment.Bottom, Opacity = 0 };
        _countTrack.SetResourceReference(Border.BackgroundProperty, "W.Line");
        _countFill = new Border { RenderTransformOrigin = new Point(0, 0.5), RenderTransform = _countScale };
        _countFill.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        _countTrack.Child = _countFill;
        right.Children.Add(_countTrack);

        // Confirm
        _title = SetupUi.Txt(Lang.T("卸载 OldSnap？", "Uninstall OldSnap?"), 22, "W.Fg", FontWeights.SemiBold);
        var bodyText = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 20,
            Margin = new Thickness(0, 10, 0, 0) };
        bodyText.SetResourceReference(TextBlock.ForegroundProperty, "W.Mut");
        bodyText.Inlines.Add(SetupUi.RunOf(OldSnap.Core.Lang.T("截图文件不会删，保存在 ", "Your screenshots won't be deleted. They're in "), "W.Mut"));
        var folder = SetupUi.RunOf(App.Settings?.SaveFolder ?? "", "W.Fg", true);
        folder.FontSize = 12;
        bodyText.Inlines.Add(folder);
        bodyText.Inlines.Add(SetupUi.RunOf(OldSnap.Core.Lang.T("。", "."), "W.Mut"));

        _cbData = new CheckBox { Style = SetupUi.St("W.Check"),
            Content = OldSnap.Core.Lang.T("同时删除设置和登录信息", "Also delete settings and sign-in"),
            IsChecked = false, Margin = new Thickness(0, 22, 0, 0) };

        _dataHint = SetupUi.Txt(OldSnap.Core.Lang.T(
            "会先退出登录，这台电脑占的设备名额会空出来。",
            "We'll sign you out first, so this PC's device slot is freed."),
            11.5, "W.Faint", FontWeights.Normal, wrap: true);
        _dataHint.Margin = new Thickness(28, 6, 0, 0);
        _dataHint.Opacity = .6;
        // The hint is never hidden, only dimmed, so checking the box changes brightness without
        // shifting the layout.
        _cbData.Checked += (_, _) => Anim.To(_dataHint, UIElement.OpacityProperty, 1, 220);
        _cbData.Unchecked += (_, _) => Anim.To(_dataHint, UIElement.OpacityProperty, .6, 220);

        _cancelBtn = SetupUi.Btn(OldSnap.Core.Lang.T("取消", "Cancel"), "W.Accent", 13.5, new Thickness(24, 10, 24, 10));
        _cancelBtn.MinWidth = 104;
        _cancelBtn.Click += (_, _) => CloseAnimated();

        var bar = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var remove = SetupUi.Btn(OldSnap.Core.Lang.T("卸载", "Uninstall"), "W.Ghost", 13, new Thickness(18, 10, 18, 10));
        remove.SetResourceReference(Control.ForegroundProperty, "W.Danger");
        remove.Margin = new Thickness(0, 0, 10, 0);
        remove.Click += (_, _) => RunUninstall();
        bar.Children.Add(remove);
        bar.Children.Add(_cancelBtn);

        var hintBox = new Border { Child = _dataHint };
        // Not centered: the content hangs from the top and the star row pushes the button bar to
        // the bottom.
        _confirm = Step([_title, bodyText, _cbData, hintBox], bar, false);

        // Working — centered progress bar
        var workTitle = SetupUi.Txt(OldSnap.Core.Lang.T("正在卸载…", "Uninstalling…"), 22, "W.Fg", FontWeights.SemiBold);
        _bar = new SmoothProgress { Margin = new Thickness(0, 30, 0, 0) };
        _working = Step([workTitle, _bar], null, true);

        // Goodbye — centered
        var bye = SetupUi.Txt(Lang.T("已卸载", "Uninstalled"), 22, "W.Fg", FontWeights.SemiBold);
        var thanks = SetupUi.Txt(Lang.T("谢谢你用过 OldSnap。", "Thanks for using OldSnap."),
            13.5, "W.Mut", FontWeights.Normal, wrap: true);
        thanks.Margin = new Thickness(0, 10, 0, 0);
        var feedback = new Button
        {
            Style = SetupUi.St("W.Icon"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(-6, 14, 0, 0),
            Content = SetupUi.Txt(Lang.T("告诉我们为什么卸载 →", "Tell us why you're leaving →"),
                12.5, "W.AccentText", FontWeights.Normal),
        };
        feedback.Click += (_, _) => Cloud.OpenUrl("https://screen-capture.example/feedback?from=uninstall");
        _doneBtn = SetupUi.Btn(Lang.T("完成", "Done"), "W.Ghost", 13, new Thickness(22, 10, 22, 10));
        _doneBtn.MinWidth = 96;
        _doneBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        _doneBtn.Margin = new Thickness(0, 16, 0, 0);
        _doneBtn.Click += (_, _) => CloseAnimated();
        _bye = Step([bye, thanks, feedback], _doneBtn, true);

        // All steps share the same body cell; each starts collapsed and transparent, and Go/Swap
        // reveals one at a time.
        foreach (var g in new[] { _confirm, _working, _bye })
        {
            g.Visibility = Visibility.Collapsed;
            g.Opacity = 0;
            body.Children.Add(g);
        }

        // Cancel, not Uninstall, is the first primary button and has focus, so pressing Enter
        // right away cancels.
        Loaded += (_, _) => { Go(_confirm, _cancelBtn); _cancelBtn.Focus(); };
    }

    /// <summary>
    /// Rows + star spacers: wrapped text can't push the buttons off, and the two gaps always match.
    /// </summary>
    static Grid Step(UIElement[] top, UIElement? bottom, bool center)
    {
        var g = new Grid();
        int next = 0;
        // In centered mode, a leading star row balances the trailing one so the content sits in
        // the middle. With three top elements the rows are star, auto, auto, auto, star, auto, and
        // the bottom element lands in row 5.
        if (center)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            next = 1;
        }
        foreach (var e in top)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(e, next++);
            g.Children.Add(e);
        }
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Skips past the star row so the bottom element goes in the row after it. For the
        // four-element confirm step, next goes from 4 to 5.
        next++;
        if (bottom != null)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(bottom, next);
            g.Children.Add(bottom);
        }
        return g;
    }

    FrameworkElement? _current;
    Button? _primary;

    void Go(FrameworkElement step, Button? primary)
    {
        // The first call has no previous step, so Swap receives null for prev.
        var prev = _current;
        _current = step;
        _primary = primary;
        Swap(prev, step);
    }

    async void RunUninstall()
    {
        // Stops a second run from starting through a repeated click or Enter while one is already
        // in progress.
        if (Busy) return;
        Busy = true;

        // The close button is disabled and made click-through for the whole run; it comes back
        // once the run has ended.
        _close.IsEnabled = false;
        _close.IsHitTestVisible = false;
        Anim.To(_close, UIElement.OpacityProperty, 0, 200, Anim.Out);

        bool withData = _cbData.IsChecked == true;
        Go(_working, null);
        _bar.Stage.Set(OldSnap.Core.Lang.T("准备中", "Getting ready"), false);
        // The bar's start duration follows the animation scale but never drops below half a
        // second.
        _bar.Begin(Math.Max(0.5, 1.4 * Anim.Scale));
        // Progress<T> is created on the UI thread, so its reports are posted back there and can
        // touch the bar directly. A null or empty Text leaves the current stage label in place.
        var progress = new Progress<(double Value, string? Text)>(p =>
        {
            _bar.Target = p.Value;
            if (!string.IsNullOrEmpty(p.Text)) _bar.Stage.Set(p.Text!, true);
        });

        // Any exception, including one from FinishAsync, leaves done false and counts as a
        // failure.
        bool done = false;
        try
        {
            await Installer.UninstallAsync(withData, progress);
            await _bar.FinishAsync();
            await Task.Delay(Anim.T(200));
            done = true;
        }
        catch (Exception ex)
        {
            // The failure is only logged; the user sees it through the changed title on the
            // confirm step.
            Installer.Log("uninstall failed: " + ex);
        }
        finally
        {
            _bar.Stop();
            // Busy is cleared before the close button is restored, so it works again right away.
            Busy = false;
        }

        // Uninstalled is true only when UninstallAsync finished. A failure goes back to the confirm
        // step, which says so, and the user can try again or cancel.
        Uninstalled = done;
        _close.IsEnabled = true;
        _close.IsHitTestVisible = true;
        Anim.To(_close, UIElement.OpacityProperty, 1, 260, Anim.Out);
        if (!done)
        {
            // This title is not reset afterwards, so it stays for later retries as well.
            _title.Text = Lang.T("卸载没有完成，再试一次？", "Uninstall didn't finish. Try again?");
            Go(_confirm, _cancelBtn);
            _cancelBtn.Focus();
            return;
        }
        Go(_bye, _doneBtn);
        // The hero dissolves only on success; the failure path returned above.
        _hero.Dissolve();
        _doneBtn.Focus();
        StartCountdown();
    }

    void StartCountdown()
    {
        // Every call resets the time left, the bar and the clock, and _counting keeps the
        // Rendering handler from being attached twice.
        _countLeft = AutoCloseSeconds;
        _countScale.ScaleX = 1;
        Anim.To(_countTrack, UIElement.OpacityProperty, 1, 400, Anim.Out, 0, 600);
        _countClock.Restart();
        _countLast = 0;
        if (_counting) return;
        _counting = true;
        CompositionTarget.Rendering += OnCountdown;
    }

    void StopCountdown()
    {
        if (!_counting) return;
        _counting = false;
        CompositionTarget.Rendering -= OnCountdown;
    }

    double _countLeft = AutoCloseSeconds;
    double _countLast;
    bool _counting;
    readonly Border _countFill;

    void OnCountdown(object? sender, EventArgs e)
    {
        double now = _countClock.Elapsed.TotalSeconds;
        // The step is clamped to between 0 and 0.1 s, so a two-second stall between frames removes
        // only 0.1 s. The countdown pauses instead of jumping ahead.
        double dt = Math.Min(0.1, Math.Max(0, now - _countLast));
        _countLast = now;
        // While the pointer is over the window the countdown holds, but the bar keeps redrawing at
        // its current width. For example, 3 s left with a 0.016 s frame gives 2.984 s and ScaleX
        // of about 0.497.
        if (!IsMouseOver) _countLeft -= dt;
        _countScale.ScaleX = Math.Max(0, _countLeft / AutoCloseSeconds);
        if (_countLeft <= 0)
        {
            StopCountdown();
            CloseAnimated();
        }
    }

    protected override bool OnEnter()
    {
        // Works only when a primary button exists (the working step has none), is enabled and
        // visible, and no run is busy. Returning true marks Enter as handled.
        if (_primary is { IsEnabled: true, IsVisible: true } && !Busy)
        {
            _primary.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, _primary));
            return true;
        }
        return false;
    }

    protected override void OnShellClosed()
    {
        // Detaches the Rendering handler so OnCountdown stops once the window has closed, even if
        // it closed before the countdown ended.
        StopCountdown();
        _hero.Stop();
        _bar.Stop();
        Finished?.Invoke(this);
    }
}
