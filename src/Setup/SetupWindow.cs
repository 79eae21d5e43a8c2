/*
 * Runs a setup window that compares the installed version with Cloud.Version to choose between a
 * first install, an update or a reinstall. It builds four step panels (welcome, installing, done,
 * error) and stacks them in one slot, and ShowStep hands the old and new steps to Swap to switch
 * between them. Pressing the install button copies the welcome checkboxes into InstallOptions.
 * RunInstall then feeds Installer.InstallAsync progress into the bar and moves to the done or
 * error step. Result records the outcome, and Finished is raised from OnShellClosed. While Busy is
 * set, closing, skipping, Enter and a second install are all refused.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OldSnap.Core;

namespace OldSnap.Setup;

/// <summary>首次安装向导 / 更新。左侧是 HeroPanel 面板。</summary>
internal sealed class SetupWindow : SetupShell
{
    /// <summary>
    /// Starts as Cancelled and is changed only by ChoosePortable (Portable) and a successful
    /// RunInstall (Installed), so the close button, the "open installed" button and a failed
    /// install all leave it Cancelled.
    /// </summary>
    public SetupResult Result { get; private set; } = SetupResult.Cancelled;
    /// <summary>
    /// Exposes the same instance that RunInstall fills from the checkboxes, so it matches the
    /// user's choices only after an install attempt has begun.
    /// </summary>
    public InstallOptions Options => _opt;

    /// <summary>
    /// Raised once the shell reports it has closed, which is the point where Result and Options are
    /// final.
    /// </summary>
    public event Action<SetupWindow>? Finished;

    private readonly InstallOptions _opt = new();
    private readonly HeroPanel _hero;
    private readonly Button _close;
    private readonly Grid _welcome, _installing, _done, _error;
    private readonly CheckBox _cbDesk, _cbAuto, _cbLaunch;
    private readonly Button _installBtn, _doneBtn, _retryBtn;
    private readonly SmoothProgress _bar;
    private readonly CheckBadge _badge;
    private readonly TextBlock _doneTitle, _doneLine;
    private readonly WrapPanel _donePills;
    private readonly ErrorBadge _errBadge;
    private readonly TextBlock _errText;
    /// <summary>
    /// Holds one of "install", "reinstall" or "update"; it is set once below and picks the
    /// headings, button words, version badge and done title.
    /// </summary>
    private readonly string _mode;

    /// <summary>
    /// The step now showing, passed to Swap as the outgoing panel on the next change; null until
    /// the Loaded handler runs.
    /// </summary>
    private FrameworkElement? _current;
    /// <summary>
    /// The button OnEnter clicks; it is null during the installing step, so Enter does nothing
    /// there.
    /// </summary>
    private Button? _primary;

    public SetupWindow()
        : base(760, 480, OldSnap.Core.Lang.T("安装 OldSnap", "Install OldSnap"))
    {
        bool installed = Installer.IsInstalled;
        string cur = installed ? Installer.InstalledVersion : "";
        string newV = Cloud.Version;
        // Not installed gives "install". Installed with a version equal to Cloud.Version, ignoring
        // case, gives "reinstall". Any other installed version, older or newer, gives "update".
        _mode = !installed ? "install"
              : string.Equals(cur, newV, StringComparison.OrdinalIgnoreCase) ? "reinstall" : "update";

        // A fresh install starts with both options ticked; update and reinstall mirror the current
        // state instead.
        bool desktopOn = true, autoStartOn = true;
        if (_mode != "install")
        {
            // If probing the shortcut path throws, desktopOn keeps its default of true.
            try { desktopOn = System.IO.File.Exists(WindowsShell.ShortcutPath(true)); } catch { }
            // A missing settings object falls back to ticked.
            autoStartOn = App.Settings?.AutoStart ?? true;
        }

        // ——— 两栏布局 ———
        Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        Root.ColumnDefinitions.Add(new ColumnDefinition());

        _hero = new HeroPanel(300, 478, 96, 34);
        Root.Children.Add(_hero);

        var right = new Grid();
        Grid.SetColumn(right, 1);
        Root.Children.Add(right);

        // Every step grid is added to this one slot later, so they overlap and only visibility
        // decides which one is seen.
        var slot = new Grid { Margin = new Thickness(40, 40, 40, 32) };
        right.Children.Add(slot);

        _close = SetupUi.CloseButton();
        _close.Margin = new Thickness(0, 12, 12, 0);
        // Clicks are ignored while an install runs; SetCloseEnabled also hides and disables the
        // button then.
        _close.Click += (_, _) => { if (!Busy) CloseAnimated(); };
        right.Children.Add(_close);

        // ─── ① 欢迎 / 或 更新 ───
        string heading = _mode == "update" ? OldSnap.Core.Lang.T("更新 OldSnap", "Update OldSnap")
                       : _mode == "reinstall" ? OldSnap.Core.Lang.T("重新安装 OldSnap", "Reinstall OldSnap")
                       : OldSnap.Core.Lang.T("安装 OldSnap", "Install OldSnap");
        Title = heading;

        string lede = _mode == "update" ? OldSnap.Core.Lang.T("设置和登录都会保留，装完接着用。", "Your settings and sign-in stay. Pick up where you left off.")
                    : _mode == "reinstall" ? OldSnap.Core.Lang.T("会覆盖现在的程序文件，设置和登录不受影响。", "This replaces the program files. Settings and sign-in stay.")
                    : OldSnap.Core.Lang.T("截图、标注、识别文字、原图翻译、录屏，一个快捷键全搞定。", "Capture, mark up, grab text, translate in place, record. One hotkey does it all.");

        // Elements are collected in display order; Step puts each one in its own Auto row.
        var welcomeTop = new System.Collections.Generic.List<UIElement>();
        if (_mode != "install")
        {
            var versionText = new TextBlock { FontFamily = SetupUi.Mono, FontSize = 11.5 };
            // Update shows installed → new; reinstall shows only the new version with a "same as
            // this one" note.
            if (_mode == "update")
            {
                versionText.Inlines.Add(SetupUi.RunOf(OldSnap.Core.Lang.T("已安装 ", "Installed "), "W.Mut", false));
                versionText.Inlines.Add(SetupUi.RunOf(cur, "W.Mut", true));
                versionText.Inlines.Add(SetupUi.RunOf("  →  ", "W.Faint", true));
                versionText.Inlines.Add(SetupUi.RunOf(newV, "W.AccentText", true));
            }
            else
            {
                versionText.Inlines.Add(SetupUi.RunOf(OldSnap.Core.Lang.T("已安装 ", "Installed "), "W.Mut", false));
                versionText.Inlines.Add(SetupUi.RunOf(newV, "W.AccentText", true));
                versionText.Inlines.Add(SetupUi.RunOf(OldSnap.Core.Lang.T("，和这个版本一样", ", same as this one"), "W.Mut", false));
            }
            var versionBadge = new Border
            {
                CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 4, 10, 4),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14),
                Child = versionText,
            };
            versionBadge.SetResourceReference(Border.BackgroundProperty, "W.Pill");
            welcomeTop.Add(versionBadge);
        }
        welcomeTop.Add(SetupUi.Txt(heading, 26, "W.Fg", FontWeights.SemiBold, segoe: false));
        var ledeTb = SetupUi.Txt(lede, 13.5, "W.Mut", FontWeights.Normal, segoe: true);
        ledeTb.Margin = new Thickness(0, 8, 0, 0);
        ledeTb.LineHeight = 21;
        welcomeTop.Add(ledeTb);

        _cbDesk  = Check(OldSnap.Core.Lang.T("在桌面放一个快捷方式", "Add a desktop shortcut"), desktopOn);
        _cbAuto  = Check(OldSnap.Core.Lang.T("开机后在托盘待命", "Start with Windows, wait in the tray"), autoStartOn);
        _cbLaunch = Check(OldSnap.Core.Lang.T("装好后马上打开", "Open OldSnap when done"), true);

        var card = new StackPanel();
        card.Children.Add(_cbDesk);
        card.Children.Add(Hairline());
        card.Children.Add(_cbAuto);
        card.Children.Add(Hairline());
        card.Children.Add(_cbLaunch);
        var cardWrap = new Border
        {
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 2, 16, 2), Margin = new Thickness(0, 22, 0, 0),
            Child = card,
        };
        cardWrap.SetResourceReference(Border.BackgroundProperty, "W.Card");
        cardWrap.SetResourceReference(Border.BorderBrushProperty, "W.Line");
        welcomeTop.Add(cardWrap);

        var pathWrap = new StackPanel { Margin = new Thickness(2, 18, 0, 0) };
        pathWrap.Children.Add(SetupUi.Txt(OldSnap.Core.Lang.T("安装位置", "Install location"), 11.5, "W.Mut", FontWeights.Normal, segoe: false));
        var pathTb = SetupUi.Txt(Installer.InstallDir, 11.5, "W.Fg", FontWeights.Normal, segoe: false);
        pathTb.FontFamily = SetupUi.Mono;
        pathTb.TextTrimming = TextTrimming.CharacterEllipsis;
        pathTb.Margin = new Thickness(0, 4, 0, 0);
        pathTb.ToolTip = Installer.InstallDir;
        pathWrap.Children.Add(pathTb);
        var safeTb = SetupUi.Txt(OldSnap.Core.Lang.T("只装给当前 Windows 账户，不用管理员权限。", "Just for your Windows account. No admin rights needed."), 11.5, "W.Faint",
            FontWeights.Normal, segoe: true);
        safeTb.Margin = new Thickness(0, 4, 0, 0);
        pathWrap.Children.Add(safeTb);
        welcomeTop.Add(pathWrap);

        // 次按钮：「不安装，直接用」
        var skipBtn = SetupUi.Btn(OldSnap.Core.Lang.T("不安装，直接用", "Just run it without installing"), "W.Icon", 12.5);
        skipBtn.HorizontalAlignment = HorizontalAlignment.Left;
        skipBtn.ToolTip = OldSnap.Core.Lang.T("会记住这个选择，以后打开也不再问。", "We'll remember. It won't ask again.");
        // Skipping is saved to settings, so the choice persists and setup is not offered again.
        skipBtn.Click += (_, _) => ChoosePortable();

        string actionWord = _mode == "update" ? OldSnap.Core.Lang.T("更新", "Update")
                          : _mode == "reinstall" ? OldSnap.Core.Lang.T("重新安装", "Reinstall")
                          : OldSnap.Core.Lang.T("安装", "Install");
        _installBtn = SetupUi.Btn(actionWord, "W.Accent", 14, new Thickness(26, 10, 26, 10));
        _installBtn.MinWidth = 128;
        // The install button and the retry button both call RunInstall, which reads the checkboxes
        // again each time; a retry therefore uses whatever is still ticked on the welcome step.
        _installBtn.Click += (_, _) => RunInstall();

        var welcomeBottom = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        welcomeBottom.ColumnDefinitions.Add(new ColumnDefinition());
        welcomeBottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        welcomeBottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        skipBtn.VerticalAlignment = VerticalAlignment.Center;
        welcomeBottom.Children.Add(skipBtn);
        // Only a reinstall offers this button, which launches the existing copy with an empty
        // argument and closes with Result left Cancelled.
        if (_mode == "reinstall")
        {
            var openExisting = SetupUi.Btn(OldSnap.Core.Lang.T("打开已安装的 OldSnap", "Open installed OldSnap"), "W.Ghost", 13, new Thickness(14, 10, 14, 10));
            openExisting.Margin = new Thickness(0, 0, 10, 0);
            openExisting.Click += (_, _) => { Installer.LaunchInstalled(""); Result = SetupResult.Cancelled; CloseAnimated(); };
            Grid.SetColumn(openExisting, 1);
            welcomeBottom.Children.Add(openExisting);
        }
        Grid.SetColumn(_installBtn, 2);
        welcomeBottom.Children.Add(_installBtn);

        // With center false the content sits at the top and the button row is pushed to the bottom
        // by a star row.
        _welcome = Step(welcomeTop.ToArray(), welcomeBottom, center: false);

        // ─── ② 安装中 ───
        var titleInstall = SetupUi.Txt(_mode == "update" ? OldSnap.Core.Lang.T("正在更新…", "Updating…") : OldSnap.Core.Lang.T("正在安装…", "Installing…"), 24, "W.Fg",
            FontWeights.SemiBold, segoe: false);
        var subInstall = SetupUi.Txt(OldSnap.Core.Lang.T("几秒钟就好。", "This takes a few seconds."), 13, "W.Mut", FontWeights.Normal, segoe: false);
        subInstall.Margin = new Thickness(0, 8, 0, 0);
        _bar = new SmoothProgress { Margin = new Thickness(0, 34, 0, 0) };
        var exeTb = SetupUi.Txt(Installer.InstalledExe, 11, "W.Faint", FontWeights.Normal, segoe: false);
        exeTb.FontFamily = SetupUi.Mono;
        exeTb.TextTrimming = TextTrimming.CharacterEllipsis;
        exeTb.Margin = new Thickness(0, 14, 0, 0);

        // Has no button row; with center true the content is held between two equal star rows.
        _installing = Step(new UIElement[] { titleInstall, subInstall, _bar, exeTb }, null, center: true);

        // ─── ③ 完成 ───
        _badge = new CheckBadge(72) { Margin = new Thickness(0, 6, 0, 24) };
        _doneTitle = SetupUi.Txt("", 26, "W.Fg", FontWeights.SemiBold, segoe: false);
        _doneLine = SetupUi.Txt("", 13.5, "W.Mut", FontWeights.Normal, segoe: true);
        _doneLine.Margin = new Thickness(0, 8, 0, 0);
        _doneLine.LineHeight = 21;
        _donePills = new WrapPanel { Margin = new Thickness(0, 20, 0, 0) };

        // The label stays empty until ShowDone sets it from LaunchAfter.
        _doneBtn = SetupUi.Btn("", "W.Accent", 14, new Thickness(26, 10, 26, 10));
        _doneBtn.MinWidth = 128;
        _doneBtn.HorizontalAlignment = HorizontalAlignment.Right;
        _doneBtn.Margin = new Thickness(0, 18, 0, 0);
        _doneBtn.Click += (_, _) => CloseAnimated();

        _done = Step(new UIElement[] { _badge, _doneTitle, _doneLine, _donePills }, _doneBtn, center: false);

        // ─── ④ 出错 ───
        _errBadge = new ErrorBadge(52) { Margin = new Thickness(0, 6, 0, 22) };
        var errTitle = SetupUi.Txt(OldSnap.Core.Lang.T("没装上", "Couldn't install"), 24, "W.Fg", FontWeights.SemiBold, segoe: false);
        _errText = SetupUi.Txt("", 13, "W.Danger", FontWeights.Normal, segoe: true);
        _errText.Margin = new Thickness(0, 10, 0, 0);
        _errText.LineHeight = 20;
        var tip = SetupUi.Txt(OldSnap.Core.Lang.T("详细记录在 setup.log，发给我们能更快查到原因。", "Details are in setup.log. Send it to us and we'll find the cause faster."), 12, "W.Mut", FontWeights.Normal, segoe: true);
        tip.Margin = new Thickness(0, 12, 0, 0);

        var errSkipBtn = SetupUi.Btn(OldSnap.Core.Lang.T("不安装，直接用", "Just run it without installing"), "W.Icon", 12.5);
        errSkipBtn.HorizontalAlignment = HorizontalAlignment.Left;
        errSkipBtn.VerticalAlignment = VerticalAlignment.Center;
        errSkipBtn.Click += (_, _) => ChoosePortable();

        var logBtn = SetupUi.Btn(OldSnap.Core.Lang.T("打开日志文件夹", "Open log folder"), "W.Ghost", 13, new Thickness(14, 10, 14, 10));
        logBtn.Margin = new Thickness(0, 0, 10, 0);
        logBtn.Click += (_, _) =>
        {
            try { System.IO.Directory.CreateDirectory(AppSettings.Dir); } catch { }
            Theme.OpenFolder(AppSettings.Dir, System.IO.File.Exists(Installer.LogFile) ? Installer.LogFile : null);
        };

        _retryBtn = SetupUi.Btn(OldSnap.Core.Lang.T("重试", "Retry"), "W.Accent", 14, new Thickness(26, 10, 26, 10));
        _retryBtn.MinWidth = 110;
        _retryBtn.Click += (_, _) => RunInstall();

        var errBottom = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        errBottom.ColumnDefinitions.Add(new ColumnDefinition());
        errBottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        errBottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(logBtn, 1);
        Grid.SetColumn(_retryBtn, 2);
        errBottom.Children.Add(errSkipBtn);
        errBottom.Children.Add(logBtn);
        errBottom.Children.Add(_retryBtn);

        _error = Step(new UIElement[] { _errBadge, errTitle, _errText, tip }, errBottom, center: false);

        // —— 默认隐藏、叠在同一个区域上 ——
        foreach (var s in new Grid[] { _welcome, _installing, _done, _error })
        {
            s.Visibility = Visibility.Collapsed;
            s.Opacity = 0;
            slot.Children.Add(s);
        }

        // The first step is shown only after load, with _current still null, so Swap receives no
        // outgoing step.
        Loaded += (_, _) =>
        {
            ShowStep(_welcome, _installBtn);
            _installBtn.Focus();
        };
    }

    // ————— 流程控制 —————

    private static CheckBox Check(string text, bool on)
    {
        var cb = new CheckBox
        {
            Style = SetupUi.St("W.Check"),
            Content = text,
            IsChecked = on,
            Margin = new Thickness(0, 10, 0, 10),
        };
        return cb;
    }

    private static Border Hairline()
    {
        var b = new Border { Height = 1 };
        b.SetResourceReference(Border.BackgroundProperty, "W.Line");
        return b;
    }

    /// <summary>
    /// Builds a row layout for one step. For example, center true with four top elements gives row
    /// 0 as a star row, rows 1–4 as Auto rows and row 5 as a star row. Center false with four top
    /// elements and a bottom gives rows 0–3 as Auto rows, row 4 as a star row and row 5 as an Auto
    /// row for the bottom.
    /// </summary>
    private static Grid Step(UIElement[] top, UIElement? bottom, bool center)
    {
        // 自顶向下堆叠，按钮压在底部；center=true 时顶上再加一个占满的空行，内容垂直居中
        var g = new Grid();
        int row = 0;
        if (center)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            row = 1;
        }
        foreach (var e in top)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(e, row++);
            g.Children.Add(e);
        }
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Moves past the star spacer so the bottom element lands beneath it.
        row++;
        if (bottom != null)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(bottom, row);
            g.Children.Add(bottom);
        }
        return g;
    }

    private void ShowStep(FrameworkElement step, Button? primary)
    {
        // Records the new step and primary button before calling Swap, so OnEnter targets the new
        // step's button at once.
        var from = _current;
        _current = step;
        _primary = primary;
        Swap(from, step);
    }

    /// <summary>
    /// Disabling alone would not hide the button; turning off hit-testing keeps it from taking
    /// clicks while it fades out.
    /// </summary>
    private void SetCloseEnabled(bool on)
    {
        _close.IsEnabled = on;
        Anim.To(_close, OpacityProperty, on ? 1 : 0, 200, Anim.Out);
        _close.IsHitTestVisible = on;
    }

    /// <summary>
    /// If settings are missing, the portable choice is not saved, but Result still becomes Portable
    /// and the window closes.
    /// </summary>
    private void ChoosePortable()
    {
        if (Busy) return;
        if (App.Settings != null) { App.Settings.Portable = true; App.Settings.Save(); }
        Result = SetupResult.Portable;
        CloseAnimated();
    }

    /// <summary>
    /// Runs as async void from click handlers. Every exception from the install and bar steps is
    /// caught inside, and Busy is set before the first await so a second click or Enter is turned
    /// away.
    /// </summary>
    private async void RunInstall()
    {
        if (Busy) return;
        Busy = true;
        SetCloseEnabled(false);

        // IsChecked is nullable; comparing with true treats an indeterminate box as unticked.
        _opt.DesktopShortcut = _cbDesk.IsChecked == true;
        _opt.AutoStart = _cbAuto.IsChecked == true;
        _opt.LaunchAfter = _cbLaunch.IsChecked == true;

        ShowStep(_installing, null);
        _bar.Stage.Set(OldSnap.Core.Lang.T("准备中", "Getting ready"), animate: false);
        // The value is 1.6 × Anim.Scale with a floor of 0.6; for example, a Scale of 0.25 gives
        // 0.4, which is raised to 0.6.
        _bar.Begin(Math.Max(0.6, 1.6 * Anim.Scale));

        // Progress<T> posts its callback to the synchronization context it was created on, here
        // the UI thread, so the handler can set the bar directly. An empty stage keeps the
        // previous label.
        var progress = new Progress<(double pct, string stage)>(p =>
        {
            _bar.Target = p.pct;
            if (!string.IsNullOrEmpty(p.stage))
                _bar.Stage.Set(p.stage, true);
        });

        string? error = null;
        try
        {
            // No cancellation token is passed, so once started the install runs to completion or
            // failure.
            await Installer.InstallAsync(_opt, progress, CancellationToken.None);
            await _bar.FinishAsync();
            // The bar finishes and a short pause follows before the done step is shown.
            await System.Threading.Tasks.Task.Delay(Anim.T(160));
        }
        catch (Exception ex)
        {
            Installer.Log("install failed: " + ex);
            // An InvalidOperationException that wraps an inner exception has its message shown as
            // is; any other failure is shown after a "Something went wrong:" prefix.
            error = ex is System.InvalidOperationException && ex.InnerException != null
                ? ex.Message
                : OldSnap.Core.Lang.T("出了点问题：", "Something went wrong: ") + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, before the next step is chosen, so the close
            // button comes back on both the done and error screens.
            _bar.Stop();
            Busy = false;
            SetCloseEnabled(true);
        }

        if (error == null)
        {
            // Installed is set only after InstallAsync and the bar finish both complete without
            // throwing.
            Result = SetupResult.Installed;
            ShowDone();
        }
        else
        {
            ShowError(error);
        }
    }

    private void ShowDone()
    {
        _doneTitle.Text = _mode == "update" ? OldSnap.Core.Lang.T("更新好了", "Updated") : OldSnap.Core.Lang.T("装好了", "All set");
        _doneLine.Text = _opt.LaunchAfter ? OldSnap.Core.Lang.T("接下来会带你设置快捷键、登录，30 秒搞定。", "Next we'll set up your hotkey and sign-in. Takes 30 seconds.") :
                                             OldSnap.Core.Lang.T("以后在开始菜单搜 OldSnap 就能打开。", "Search OldSnap in the Start menu to open it any time.");

        // Clearing first keeps pills from piling up if ShowDone runs again after a retry. The
        // Start menu and Installed apps pills are always added; the other two follow the chosen
        // options.
        _donePills.Children.Clear();
        _donePills.Children.Add(SetupUi.DonePill(OldSnap.Core.Lang.T("开始菜单", "Start menu")));
        if (_opt.DesktopShortcut) _donePills.Children.Add(SetupUi.DonePill(OldSnap.Core.Lang.T("桌面快捷方式", "Desktop shortcut")));
        if (_opt.AutoStart) _donePills.Children.Add(SetupUi.DonePill(OldSnap.Core.Lang.T("开机启动", "Starts with Windows")));
        _donePills.Children.Add(SetupUi.DonePill(OldSnap.Core.Lang.T("已登记到「已安装的应用」", "Listed in Installed apps")));

        _doneBtn.Content = _opt.LaunchAfter ? OldSnap.Core.Lang.T("开始使用", "Get started") : OldSnap.Core.Lang.T("完成", "Done");
        ShowStep(_done, _doneBtn);
        // Runs after ShowStep so the pills animate within the visible step.
        SetupUi.Stagger(_donePills, 420, 60, 6);

        _badge.Play(160);
        _hero.Burst(26);
        _doneBtn.Focus();
    }

    private void ShowError(string message)
    {
        _errText.Text = message;
        // Retry becomes the primary button, so Enter runs the install again.
        ShowStep(_error, _retryBtn);
        _errBadge.Play(260);
    }

    /// <summary>
    /// Clicks the current primary button only when it is enabled, visible and no install is
    /// running. It returns true to show that Enter was handled and false to leave it to the shell.
    /// </summary>
    protected override bool OnEnter()
    {
        if (_primary is { IsEnabled: true } p && p.IsVisible && !Busy)
        {
            // Raising ClickEvent runs the same Click handlers that a mouse click would.
            p.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, p));
            return true;
        }
        return false;
    }

    protected override void OnShellClosed()
    {
        // Stops the hero and progress animations before notifying listeners that the window has
        // closed.
        _hero.Stop();
        _bar.Stop();
        Finished?.Invoke(this);
    }
}
