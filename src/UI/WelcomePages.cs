/*
 * Builds the pages of the first-run window. Each subclass supplies only Body; Build stacks the
 * heading, the lede and that body, then staggers their entrance. Every control reads App.Settings
 * when its page is built, and on change writes the new value there, saves and applies it at once.
 * A page built again therefore shows what was chosen before.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using OldSnap.Core;
using OldSnap.UI;

namespace OldSnap.Onboarding;

/// <summary>欢迎窗里的一页：大标题、一句说明，下面是这一页要设的东西。
/// 改动当场生效、当场存，和设置窗里那一项是同一回事。</summary>
internal abstract class WelcomePage(string heading, string lede)
{
    /// <summary>
    /// Pages read and write the shared settings object directly; they keep no copy.
    /// </summary>
    protected static AppSettings S => App.Settings;
    protected abstract UIElement Body();

    public StackPanel Build()
    {
        var col = new StackPanel();
        col.Children.Add(Ob.Title(heading, 24));
        var sub = Ob.Body(lede);
        sub.Margin = new Thickness(0, 8, 0, 24);
        col.Children.Add(sub);
        col.Children.Add(Body());
        Ob.Stagger(col, 90, 60, 8);
        return col;
    }

    /// <summary>左边一行字、右边一个控件。</summary>
    protected static Grid Row(string label, UIElement control)
    {
        // The label column takes the leftover width and the control column fits its content, so
        // controls line up on the right.
        var g = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = Ob.Text(label, 13.5, "W.Fg", false, false);
        text.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(text);
        // Only a FrameworkElement has VerticalAlignment; any other UIElement keeps its own.
        if (control is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        g.Children.Add(control);
        return g;
    }

    /// <summary>
    /// Every page change is saved through SaveSoon.
    /// </summary>
    protected static void Save() => S.SaveSoon();
}

/// <summary>登录（可以跳过）。登好了就自己翻到下一页。</summary>
internal sealed class SignInPage(Action signedIn) : WelcomePage(
    Lang.T("欢迎使用 OldSnap", "Welcome to OldSnap"),
    Lang.T("登录后能用 AI：识别文字自动纠错、原图翻译、对着截图提问。不登录也行，截图、标注、识别文字、贴图、录屏都照常能用。",
           "Sign in for the AI features: text fixes, in-place translation and asking about a shot. Capture, annotate, recognize text, pin and record all work without an account."))
{
    protected override UIElement Body()
    {
        // When already signed in, the page shows only the account's e-mail and no button; a null
        // Me leaves just the prefix.
        if (Cloud.SignedIn)
        {
            var who = Ob.Text(Lang.T("已登录 ", "Signed in as ") + (Cloud.Me?.Email ?? ""), 13, "W.Fg", false, false);
            var pill = Ob.Box("W.Pill", null, 10, new Thickness(12, 7, 14, 7), who);
            pill.HorizontalAlignment = HorizontalAlignment.Left;
            return pill;
        }
        // Declared before assignment so the click handler can reach its own button.
        Button? btn = null;
        btn = Ob.Btn(Lang.T("登录", "Sign in"), "W.Accent", async () =>
        {
            // The button stays off while the sign-in window is up, so a second click cannot stack another wait.
            btn!.IsEnabled = false;
            bool ok = await LoginWindow.ShowAsync();
            // Re-enabled whether sign-in worked or not; signedIn runs only on success.
            btn.IsEnabled = true;
            // The callback from WelcomeWindow moves on only if the window is still on this page.
            if (ok) signedIn();
        }, new Thickness(22, 9, 22, 9));
        btn.HorizontalAlignment = HorizontalAlignment.Left;
        return btn;
    }
}

/// <summary>外观：界面深浅和强调色。</summary>
internal sealed class LookPage() : WelcomePage(
    Lang.T("挑个顺眼的样子", "Pick a look"),
    Lang.T("设置、登录、引导这些窗口的深浅和强调色。以后在「设置 → 通用」里随时能改。",
           "Light or dark, and an accent color, for settings, sign-in and these guides. You can change them any time in Settings → General."))
{
    protected override UIElement Body()
    {
        // Same order and stored values as Settings → General: 0 System, 1 Light, 2 Dark.
        var seg = new ObSeg([Lang.T("跟随系统", "System"), Lang.T("浅色", "Light"), Lang.T("深色", "Dark")],
            S.UiTheme == "light" ? 1 : S.UiTheme == "dark" ? 2 : 0);
        seg.Changed += i =>
        {
            // The reverse mapping, so index 0 stores "system".
            S.UiTheme = i == 2 ? "dark" : i == 1 ? "light" : "system";
            Save();
            UiTheme.Apply(true);
        };

        var swatches = new StackPanel { Orientation = Orientation.Horizontal };
        // One ring per swatch; only the ring of the selected accent is visible.
        var rings = new List<Ellipse>();
        foreach (var hex in Theme.Accents)
        {
            var brush = new SolidColorBrush(Anim.Hex(hex));
            var ring = new Ellipse { Width = 26, Height = 26, Stroke = brush, StrokeThickness = 1.8,
                Opacity = string.Equals(hex, S.Accent, StringComparison.OrdinalIgnoreCase) ? 1 : 0 };
            rings.Add(ring);
            // The hand cursor also tells the card not to start a window drag from here.
            var cell = new Grid { Width = 30, Height = 30, Margin = new Thickness(6, 0, 0, 0),
                Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
            cell.Children.Add(ring);
            cell.Children.Add(new Ellipse { Width = 18, Height = 18, Fill = brush });
            cell.MouseLeftButtonUp += (_, _) =>
            {
                S.Accent = hex;
                Save();
                Theme.ApplyAccent(hex);
                // Every ring animates, the clicked one to 1 and the rest to 0, so exactly one
                // stays visible.
                foreach (var r in rings) Anim.To(r, UIElement.OpacityProperty, r == ring ? 1 : 0, 180);
            };
            swatches.Children.Add(cell);
        }

        var col = new StackPanel();
        col.Children.Add(Row(Lang.T("界面主题", "Theme"), seg));
        col.Children.Add(Row(Lang.T("强调色", "Accent color"), swatches));
        return col;
    }
}

/// <summary>四个全局快捷键，和「设置 → 快捷键」里同样的录制框。</summary>
internal sealed class HotkeysPage() : WelcomePage(
    Lang.T("快捷键", "Hotkeys"),
    Lang.T("点一下框，按下新的组合就行。被别的软件占用会马上提示，并给出几个现在可用的组合。",
           "Click a box and press a new combination. If another app has it, you'll see a few free alternatives."))
{
    protected override UIElement Body()
    {
        // The fallbacks after the getter and setter are the ones Settings → Hotkeys offers.
        var col = new StackPanel();
        col.Children.Add(Row(Lang.T("截图", "Capture"),
            new HotkeyBox(() => S.CaptureHotkey, v => S.CaptureHotkey = v, "Ctrl+D1", "F1", "Ctrl+Alt+A", "Ctrl+Shift+A", "Alt+D1", "Ctrl+Alt+D1")));
        col.Children.Add(Row(Lang.T("贴图", "Pin"),
            new HotkeyBox(() => S.PinHotkey, v => S.PinHotkey = v, "Ctrl+D2", "F3", "Ctrl+Alt+P", "Alt+D2", "Ctrl+Alt+D2")));
        col.Children.Add(Row(Lang.T("录屏", "Record"),
            new HotkeyBox(() => S.RecordHotkey, v => S.RecordHotkey = v, "Ctrl+D3", "Ctrl+Alt+R", "Alt+D3", "Ctrl+Shift+R", "Ctrl+Alt+D3")));
        col.Children.Add(Row(Lang.T("识别文字", "Recognize text"),
            new HotkeyBox(() => S.OcrHotkey, v => S.OcrHotkey = v, "Ctrl+D4", "Ctrl+Alt+O", "Alt+D4", "Ctrl+Shift+O", "Ctrl+Alt+D4")));
        return col;
    }
}

/// <summary>开机启动。</summary>
internal sealed class StartupPage() : WelcomePage(
    Lang.T("开机时自动运行", "Start with Windows"),
    Lang.T("开着的话，登录 Windows 后 OldSnap 就在托盘里等着，按快捷键就能截图。",
           "With this on, OldSnap waits in the tray after you sign in to Windows, ready for your hotkey."))
{
    protected override UIElement Body()
    {
        // IsChecked is set before the handlers are attached, so building the page does not write
        // the setting.
        var sw = new ToggleButton { Style = Ob.S("W.Switch"), IsChecked = S.AutoStart };
        // Each toggle saves and then calls Launch.Apply.
        void Set(bool on) { S.AutoStart = on; Save(); Launch.Apply(); }
        sw.Checked += (_, _) => Set(true);
        sw.Unchecked += (_, _) => Set(false);
        return Row(Lang.T("开机时自动运行", "Run at sign-in"), sw);
    }
}
