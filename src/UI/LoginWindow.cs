/*
 * Shows one borderless sign-in dialog and reports through a task whether the user ended up signed
 * in. ShowAsync creates the dialog, or brings back the one already open. The constructor builds
 * the card, wires the handlers and plays an entry animation on load. The email path runs OnSend,
 * which checks the address, calls Cloud.SendCodeAsync, switches to the code step and starts a
 * 60-second resend countdown. Then OnLogin verifies the six-digit code. The Google path runs
 * OnGoogle under a cancellation source that closing cancels, and Done and the Closed handler both
 * try to complete the shared _done task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using OldSnap.Core;
using static OldSnap.Core.Lang;
using static OldSnap.Core.UiTheme;

namespace OldSnap.UI;

/// <summary>
/// 账号对话框。无边框、颜色从 UiTheme 取,入场动画用 spring。
/// 两步:填邮箱 → 发码 → 输码。Google 登录和按 Esc 关闭共用一个 CTS 取消。
/// </summary>
public sealed class LoginWindow : Window
{
    /// <summary>
    /// Holds the window now on screen so repeated ShowAsync calls reuse it. The Closed handler
    /// resets it to null, so the next call builds a fresh window.
    /// </summary>
    private static LoginWindow? _open;

    public static Task<bool> ShowAsync(string? reason = null)
    {
        // While a dialog is open, every caller gets that dialog's task instead of a second window,
        // so all of them see the same result.
        if (_open != null) { _open.Activate(); return _open._done.Task; }
        _open = new LoginWindow(reason);
        _open.Show();
        _open.Activate();
        return _open._done.Task;
    }

    private readonly Border _card;
    private readonly Grid _frame;
    private readonly StackPanel _step1, _step2;
    private readonly TextBox _email, _code;
    private readonly Button _sendBtn, _loginBtn, _googleBtn, _resendBtn;
    private readonly TextBlock _error, _codeHint;
    private DispatcherTimer? _resendTimer;
    /// <summary>
    /// Seconds left before another code may be sent. OnSend returns early while it is above zero,
    /// and Refresh derives the resend button's text and enabled state from it.
    /// </summary>
    private int _resendLeft;
    /// <summary>
    /// Cancelled by a new Google attempt, by CloseAnimated and by the Closed handler, so a pending
    /// browser sign-in stops once the dialog goes away.
    /// </summary>
    private CancellationTokenSource? _googleCts;
    /// <summary>
    /// Starts slightly shrunk so the Loaded animation can spring it up to 1. CloseAnimated shrinks
    /// it back to 0.97 while fading out.
    /// </summary>
    private readonly ScaleTransform _scale = new(0.96, 0.96);
    private readonly DropShadowEffect _shadow = new()
    { BlurRadius = 40, ShadowDepth = 12, Direction = 270, Opacity = UiTheme.ShadowOpacity, Color = Colors.Black };
    /// <summary>
    /// Completed either by Done with true or by the Closed handler with Cloud.SignedIn.
    /// TrySetResult keeps whichever comes first.
    /// </summary>
    private readonly TaskCompletionSource<bool> _done = new();
    /// <summary>
    /// _verifying stops a second OnLogin from starting while one is awaited, since the six-digit
    /// auto-submit, Enter and the button can all call it. _closing lets CloseAnimated run its fade
    /// only once.
    /// </summary>
    private bool _verifying, _closing;

    private LoginWindow(string? reason)
    {
        WindowStyle = WindowStyle.None;
        // With no chrome and a transparent background, only the rounded card and its shadow, drawn
        // inside the card's margin, show over the desktop.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        Title = T("登录 OldSnap", "Sign in to OldSnap");
        // FindResource throws when a key is missing, so UiFont and the W.* styles used below must
        // exist in application resources.
        FontFamily = (FontFamily)FindResource("UiFont");
        UseLayoutRounding = true;

        var title = B("W.Fg");
        var muted = B("W.Mut");

        var icon = new System.Windows.Controls.Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/oldsnap-64.png")),
            Width = 44,
            Height = 44,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);

        var head = new TextBlock { Text = T("登录 OldSnap", "Sign in to OldSnap"), Foreground = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 6) };
        // A caller-supplied reason replaces the default text explaining why an account is needed.
        var desc = new TextBlock
        {
            Text = reason ?? T("AI 识别、翻译、问答需要账号。截图、贴图、录屏不登录也能用。", "AI features need an account. Capture, pin and recording work without one."),
            Foreground = muted,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19,
        };

        // Google 按钮(主路径)
        _googleBtn = new Button
        {
            Style = (Style)FindResource("W.Ghost"),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 22, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
        };
        var gContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        gContent.Children.Add(GoogleMark());
        gContent.Children.Add(new TextBlock { Text = T("使用 Google 继续", "Continue with Google"), FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        _googleBtn.Content = gContent;
        _googleBtn.Click += OnGoogle;

        // The two outer star columns split the leftover width evenly, so the two rules flank the
        // auto-sized label on both sides.
        var or = new Grid { Margin = new Thickness(0, 18, 0, 14) };
        or.ColumnDefinitions.Add(new ColumnDefinition());
        or.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        or.ColumnDefinitions.Add(new ColumnDefinition());
        var l1 = new Border { Height = 1, Background = B("W.Line"), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var ow = new TextBlock { Text = T("或者用邮箱", "or use email"), Foreground = muted, FontSize = 11.5, Margin = new Thickness(10, 0, 10, 0) };
        var l2 = new Border { Height = 1, Background = B("W.Line"), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        Grid.SetColumn(ow, 1); Grid.SetColumn(l2, 2);
        or.Children.Add(l1); or.Children.Add(ow); or.Children.Add(l2);

        _email = Input(T("你的邮箱", "Your email"));
        _sendBtn = new Button { Content = T("发送验证码", "Send code"), Style = (Style)FindResource("W.Accent"), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 10, 0, 0) };
        _sendBtn.Click += OnSend;

        _step1 = new StackPanel();
        _step1.Children.Add(Wrap(_email));
        _step1.Children.Add(_sendBtn);

        _codeHint = new TextBlock { Foreground = muted, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        // Passing numericLike turns off the input method editor for this box, so typed digits go
        // straight in.
        _code = Input("000000", numericLike: true);
        _code.FontFamily = (FontFamily)FindResource("MonoFont");
        _code.FontSize = 22;
        _code.TextAlignment = TextAlignment.Center;
        _code.MaxLength = 6;
        // Typing exactly six digits submits at once, without a button press. OnLogin reads neither
        // argument, so null is passed for both.
        _code.TextChanged += (_, _) => { if (System.Text.RegularExpressions.Regex.IsMatch(_code.Text, @"^\d{6}$")) OnLogin(null!, null!); };

        _loginBtn = new Button { Content = T("登录", "Sign in"), Style = (Style)FindResource("W.Accent"), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 10, 0, 0) };
        _loginBtn.Click += OnLogin;

        _resendBtn = new Button { Style = (Style)FindResource("W.Icon"), Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        // Resend reuses OnSend, which reads the email box again and obeys the same countdown
        // guard.
        _resendBtn.Click += OnSend;

        var back = new Button { Style = (Style)FindResource("W.Icon"), Padding = new Thickness(6, 4, 6, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        back.Content = new TextBlock { Text = T("换个邮箱", "Use another email"), FontSize = 12 };
        // Going back leaves any running countdown in place, so a different address still waits
        // until the counter reaches zero.
        back.Click += (_, _) => ShowStep(1);

        // Starts collapsed. ShowStep toggles the two step panels so exactly one is visible.
        _step2 = new StackPanel { Visibility = Visibility.Collapsed };
        _step2.Children.Add(_codeHint);
        _step2.Children.Add(Wrap(_code));
        _step2.Children.Add(_loginBtn);
        _step2.Children.Add(_resendBtn);
        _step2.Children.Add(back);

        // Shared by every path. ShowError with null or empty text hides it.
        _error = new TextBlock { Foreground = B("W.Danger"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };

        var legal = new TextBlock { Foreground = muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 0), LineHeight = 16 };
        legal.Inlines.Add(T("登录即表示同意 ", "By signing in you agree to the "));
        legal.Inlines.Add(Link(T("服务条款", "Terms"), "https://product.example/terms.html"));
        legal.Inlines.Add(T(" 和 ", " and "));
        legal.Inlines.Add(Link(T("隐私政策", "Privacy Policy"), "https://product.example/privacy.html"));
        legal.Inlines.Add(T("。只有用「看图」时截图才会发给 AI，服务器不保存。",
                ". Screenshots are only sent to AI when you use See, and the server doesn't keep them."));

        // 关闭(右上)
        var closeBtn = new Button { Style = (Style)FindResource("W.Icon"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top };
        closeBtn.Content = new System.Windows.Shapes.Path { Style = (Style)FindResource("IconPath"), Data = (Geometry)FindResource("I.Close") };

        closeBtn.Click += (_, _) => CloseAnimated(false);

        var stack = new StackPanel();
        stack.Children.Add(icon);
        stack.Children.Add(head);
        stack.Children.Add(desc);
        stack.Children.Add(_googleBtn);
        stack.Children.Add(or);
        stack.Children.Add(_step1);
        stack.Children.Add(_step2);
        stack.Children.Add(_error);
        stack.Children.Add(legal);

        var root = new Grid();
        root.Children.Add(stack);
        root.Children.Add(closeBtn);

        _card = new Border
        {
            Width = 380,
            Margin = new Thickness(24),
            Padding = new Thickness(28, 26, 28, 24),
            Background = B("W.Bg"),
            BorderBrush = B("W.Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Child = root,
            Opacity = 0,
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = _scale,
        };
        // The open and close animations fade this wrapper, which becomes the window content.
        _frame = CardShadow.Wrap(_card, _shadow, 16);

        Content = _frame;

        // The static event is unsubscribed in Closed, so the closed window isn't kept reachable
        // through it.
        UiTheme.Changed += OnThemeChanged;
        // Dragging starts only when the press lands on a layout container, not on a button or a
        // text box. The empty catch absorbs the exception DragMove throws when the left button is
        // no longer down.
        MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is Border || e.OriginalSource is Grid || e.OriginalSource is StackPanel) { try { DragMove(); } catch { } } };
        // Enter acts on whichever step is visible: it sends a code on step one and verifies on
        // step two.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) CloseAnimated(false); else if (e.Key == Key.Enter) { if (_step1.Visibility == Visibility.Visible) OnSend(null!, null!); else OnLogin(null!, null!); } };
        Loaded += (_, _) =>
        {
            Anim.To(_frame, OpacityProperty, 1, 180);
            Anim.To(_scale, ScaleTransform.ScaleXProperty, 1, 320, ease: Anim.Spring);
            Anim.To(_scale, ScaleTransform.ScaleYProperty, 1, 320, ease: Anim.Spring);
            // Prefills the last saved email once the window has loaded, then focuses the box.
            _email.Text = Cloud.SavedEmail;
            _email.Focus();
        };
        // Runs on every close, including the animated one. It frees the single-instance slot,
        // stops the Google wait and the countdown, and sets the current sign-in state as the
        // result if nothing set one earlier.
        Closed += (_, _) => { _open = null; UiTheme.Changed -= OnThemeChanged; _googleCts?.Cancel(); _resendTimer?.Stop(); _done.TrySetResult(Cloud.SignedIn); };
    }

    /// <summary>
    /// Fades the shadow toward the new theme's opacity over 280 ms instead of jumping to it.
    /// </summary>
    private void OnThemeChanged() => Anim.To(_shadow, DropShadowEffect.OpacityProperty, UiTheme.ShadowOpacity, 280);

    // ---------- 控件工厂 ----------

    private TextBox Input(string placeholder, bool numericLike = false)
    {
        // Tag carries the placeholder text to Wrap, which reads it back for its overlay.
        var tb = new TextBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = B("W.Fg"),
            CaretBrush = (Brush)FindResource("AccentBrush"),
            FontSize = 14,
            Padding = new Thickness(12, 10, 12, 10),
            Tag = placeholder,
            SelectionBrush = (Brush)FindResource("AccentBrush"),
        };
        // 只有输验证码那条是数字输入,关掉输入法
        InputMethod.SetIsInputMethodEnabled(tb, numericLike == false);
        return tb;
    }

    /// <summary>包一层实现 placeholder + 聚焦边框。</summary>
    private Grid Wrap(TextBox tb)
    {
        // Later children draw on top, so the transparent text box sits over the placeholder, and
        // the field border shows through both.
        var g = new Grid();
        var bg = new Border
        {
            Background = B("W.Field"),
            BorderBrush = B("W.Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
        };
        var ph = new TextBlock
        {
            Text = (string)tb.Tag,
            Foreground = B("W.Faint"),
            FontSize = tb.FontSize,
            Margin = new Thickness(13, 10, 13, 10),
            IsHitTestVisible = false,
            TextAlignment = tb.TextAlignment,
            Opacity = .7,
        };
        // The placeholder starts visible, and the first change, such as the prefilled email, hides
        // it. Clearing the box shows it again.
        tb.TextChanged += (_, _) => ph.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A resource reference keeps the focus border following accent changes while focused. On
        // losing focus it returns to the line brush.
        tb.GotKeyboardFocus += (_, _) => bg.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        tb.LostKeyboardFocus += (_, _) => bg.BorderBrush = B("W.Line");
        g.Children.Add(bg); g.Children.Add(ph); g.Children.Add(tb);
        return g;
    }

    private static Hyperlink Link(string text, string url)
    {
        // The underline is removed, and the accent colour comes through a resource reference so it
        // follows theme switches. A click hands the address to Cloud.OpenUrl.
        var h = new Hyperlink(new Run(text))
        {
            TextDecorations = null,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        h.SetResourceReference(TextElement.ForegroundProperty, "W.AccentText");
        h.Click += (_, _) => Cloud.OpenUrl(url);
        return h;
    }

    private static UIElement GoogleMark()
    {
        // Draws four stroked arcs of radius 7 on an 18×18 canvas. The last arc ends with a
        // horizontal bar toward the centre, forming the mark shown on the Google button.
        var c = new Canvas { Width = 18, Height = 18 };
        void Arc(string data, string color)
        {
            var p = new System.Windows.Shapes.Path { Data = Geometry.Parse(data), Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)), StrokeThickness = 3.2 };
            c.Children.Add(p);
        }
        Arc("M15.4,7.6 A7,7 0 0 0 3.2,5.6", "#EA4335");
        Arc("M3.2,5.6 A7,7 0 0 0 3.2,12.4", "#FBBC05");
        Arc("M3.2,12.4 A7,7 0 0 0 14.6,13.6", "#34A853");
        Arc("M14.6,13.6 A7,7 0 0 0 16,9 H9.2", "#4285F4");
        return c;
    }

    private void ShowError(string? msg)
    {
        _error.Text = msg ?? "";
        // Null and empty both hide the label, so ShowError(null) is how earlier messages get
        // cleared.
        _error.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowStep(int step)
    {
        // Only the panel being shown gets the slide-in.
        var shown = step == 1 ? _step1 : _step2;
        var hidden = step == 1 ? _step2 : _step1;
        hidden.Visibility = Visibility.Collapsed;
        shown.Visibility = Visibility.Visible;
        // Step 2 starts 16 px to the right and step 1 starts 16 px to the left. Each fades in over
        // 180 ms while the offset eases to 0 over 280 ms.
        var dir = step == 1 ? -1 : 1;
        var ttx = new TranslateTransform(dir * 16, 0);
        shown.RenderTransform = ttx;
        shown.Opacity = 0;
        Anim.To(shown, OpacityProperty, 1, 180);
        Anim.To(ttx, TranslateTransform.XProperty, 0, 280, ease: Anim.Out);
        ShowError(null);
        // Entering step 2 empties the code box, so the six-digit auto-submit fires only on fresh
        // input.
        if (step == 2) { _code.Text = ""; _code.Focus(); } else _email.Focus();
    }

    // ---------- 发码 ----------

    private async void OnSend(object? sender, RoutedEventArgs e)
    {
        var email = _email.Text.Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            ShowError(T("邮箱格式不对", "That email doesn't look right"));
            return;
        }
        // Returns silently while the countdown runs; this also covers the resend button and Enter.
        if (_resendLeft > 0) return;  // 60s 内别再发
        _sendBtn.IsEnabled = false;
        ShowError(null);
        try
        {
            await Cloud.SendCodeAsync(email);
            _codeHint.Text = T($"验证码已发到 {email}，10 分钟内有效。没收到看看垃圾邮件。", $"We sent a code to {email}. It's valid for 10 minutes. Check spam if you don't see it.");
            // A resend from step 2 stays on that step without calling ShowStep, so a partly typed
            // code is not wiped.
            if (_step2.Visibility != Visibility.Visible) ShowStep(2);
            // The countdown starts only after a successful send, so a failed request doesn't lock
            // the user out for 60 seconds.
            StartResendCountdown(60);
        }
        catch (Exception ex) { ShowError(Cloud.Explain(ex)); }
        finally { _sendBtn.IsEnabled = true; }
    }

    private void StartResendCountdown(int sec)
    {
        _resendLeft = sec;
        // Stopping the old timer before replacing it keeps two timers from both lowering the same
        // counter.
        _resendTimer?.Stop();
        _resendTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        Refresh();
        // Each tick lowers the counter and redraws. Starting from 60, the 60th tick reaches 0,
        // re-enables the button and stops the timer.
        _resendTimer.Tick += (_, _) => { _resendLeft--; Refresh(); if (_resendLeft <= 0) _resendTimer.Stop(); };
        _resendTimer.Start();
    }

    // ---------- 验证 ----------

    private async void OnLogin(object? sender, RoutedEventArgs e)
    {
        if (_verifying) return;
        var code = _code.Text.Trim();
        // Spaces around the code are trimmed first, so " 123456" passes while "12345" or "12a456"
        // shows the six-digit message.
        if (!System.Text.RegularExpressions.Regex.IsMatch(code, @"^\d{6}$")) { ShowError(T("验证码是 6 位数字", "The code is 6 digits")); return; }
        _verifying = true;
        _loginBtn.IsEnabled = false;
        ShowError(null);
        try
        {
            // The address is read again from the email box at this point, rather than kept from
            // the send.
            await Cloud.VerifyAsync(_email.Text.Trim(), code);
            Done();
        }
        catch (CloudException ex) when (ex.Code == "DEVICE_LIMIT")
        {
            // A DEVICE_LIMIT error gets its own explanation. Every other failure is turned into
            // text by Cloud.Explain.
            ShowError(T("这个账号登录的电脑已经满了。到官网账户页移除一台旧电脑再登录。",
                "This account is signed in on too many computers. Remove one on the website's account page, then sign in again."));
        }
        catch (Exception ex) { ShowError(Cloud.Explain(ex)); }
        finally { _verifying = false; _loginBtn.IsEnabled = true; }
    }

    private async void OnGoogle(object? sender, RoutedEventArgs e)
    {
        // Cancelling any earlier source first means only the newest attempt can finish. The button
        // stays disabled until this attempt ends.
        _googleCts?.Cancel();
        _googleCts = new CancellationTokenSource();
        _googleBtn.IsEnabled = false;
        ShowError(null);
        // Relies on the content built in the constructor: the mark is at index 0 of the StackPanel
        // and the caption at index 1. The finally block restores the caption.
        var label = (TextBlock)((StackPanel)_googleBtn.Content).Children[1];
        var old = label.Text;
        label.Text = T("在浏览器里完成登录…", "Finish signing in in your browser…");
        try
        {
            // Waits until the browser flow completes or the token is cancelled. Cancellation
            // counts as the user leaving and shows no error.
            await Cloud.GoogleAsync(_googleCts.Token);
            Done();
        }
        catch (OperationCanceledException) { /* 用户走了 */ }
        catch (Exception ex) { ShowError(Cloud.Explain(ex)); }
        finally { label.Text = old; _googleBtn.IsEnabled = true; }
    }

    private void Done()
    {
        var me = Cloud.Me;
        // The toast names the account and plan when Cloud.Me is available; otherwise it shows only
        // the title.
        ToastHost.Show(T("已登录", "Signed in"), me != null ? me.Email + " · " + me.PlanName : null);
        // Resolving here, before the window closes, means the later TrySetResult in the Closed
        // handler has no effect.
        _done.TrySetResult(true);
        CloseAnimated(true);
    }

    /// <summary>
    /// Cancels the Google wait at once, then shrinks the card to 0.97 and fades it over 150 ms.
    /// Close is called only when the fade finishes.
    /// </summary>
    private void CloseAnimated(bool ok)
    {
        if (_closing) return;
        _closing = true;
        _googleCts?.Cancel();
        Anim.To(_scale, ScaleTransform.ScaleXProperty, .97, 150, ease: Anim.In);
        Anim.To(_scale, ScaleTransform.ScaleYProperty, .97, 150, ease: Anim.In);
        Anim.To(_frame, OpacityProperty, 0, 150, ease: Anim.In, onDone: Close);
    }

    private void Refresh()
    {
        // With 42 seconds left the button shows the countdown and stays disabled. At 0 it shows
        // the resend label and becomes clickable.
        _resendBtn.Content = new TextBlock { Text = _resendLeft > 0 ? T($"{_resendLeft} 秒后可以重发", $"Resend in {_resendLeft}s") : T("重新发送验证码", "Resend code"), FontSize = 12 };
        _resendBtn.IsEnabled = _resendLeft <= 0;
    }
}
