/*
 * A borderless, transparent base window for the onboarding screens that draws a rounded card on
 * its own shadow layer and animates showing, hiding, closing and page swaps. The card content is
 * placed in Inner. Both the shadow layer and the card sit in a root grid whose opacity, scale and
 * lift drive every show/hide animation. Dragging the card moves the window unless the press lands
 * on an interactive control. The window follows theme changes for shadow strength until it closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using OldSnap.Core;

namespace OldSnap.UI;

/// <summary>引导窗的通用母类：淡入 + 弹簧成型(0.94→1/上抬14→0)、无边框、
/// 阴影外框、动画关闭/隐藏/换页。</summary>
public abstract class OnboardWindow : Window
{
    protected readonly Grid Inner;
    protected readonly Border Card;
    protected bool IsClosing => _closing;
    readonly Grid _root;
    readonly Border _shadowCard;
    readonly System.Windows.Media.Effects.DropShadowEffect _shadow;
    readonly System.Windows.Media.ScaleTransform _scale = new(0.94, 0.94);
    readonly System.Windows.Media.TranslateTransform _lift = new(0, 14);
    /// <summary>
    /// Set once a close starts. It blocks a second close, stops a later show, and stops a pending
    /// hide from running.
    /// </summary>
    bool _closing;
    const double Pad = 34;     // 阴影画布 = 卡片 + 四周各 34 的阴影空间

    protected OnboardWindow(double w, double h)
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Example: a 600 × 400 card gives a 668 × 468 window.
        Width = w + Pad * 2; Height = h + Pad * 2;
        FontFamily = Ob.UiFont; UseLayoutRounding = true; ShowInTaskbar = true;
        // If the icon resource can't be loaded, the window keeps its default icon.
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(
            "pack://application:,,,/Assets/oldsnap.ico")); } catch { }
        System.Windows.Media.TextOptions.SetTextFormattingMode(this,
            System.Windows.Media.TextFormattingMode.Ideal);

        // 卡片外阴影：独立层，主题切换时不透明度随动
        _shadow = new() { BlurRadius = 50, ShadowDepth = 16, Direction = 270,
            Color = System.Windows.Media.Colors.Black, Opacity = UiTheme.ShadowOpacity,
            RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
        _shadowCard = new Border { Margin = new(Pad), CornerRadius = new(18),
            Effect = _shadow, IsHitTestVisible = false,   // 影子层不吃点击
            CacheMode = new System.Windows.Media.BitmapCache() };
        _shadowCard.SetResourceReference(Border.BackgroundProperty, "W.Bg");

        Inner = new Grid();
        Card = new Border { Margin = new(Pad), CornerRadius = new(18), BorderThickness = new(1),
            Child = Inner };
        Card.SetResourceReference(Border.BackgroundProperty, "W.Bg");
        Card.SetResourceReference(Border.BorderBrushProperty, "W.Line");
        // A radius of 17 is the card's 18 minus its 1 px border, so content is clipped just inside
        // the rounded edge.
        Inner.SizeChanged += (_, _) => Inner.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(0, 0, Inner.ActualWidth, Inner.ActualHeight), 17, 17);

        var group = new System.Windows.Media.TransformGroup();
        group.Children.Add(_scale); group.Children.Add(_lift);
        // Scale works around the centre, and the group scales first, then lifts.
        _root = new Grid { Opacity = 0, RenderTransformOrigin = new(.5, .5),
            RenderTransform = group };
        _root.Children.Add(_shadowCard); _root.Children.Add(Card);
        Content = _root;
        Card.MouseLeftButtonDown += OnCardDown;
        Loaded += (_, _) => AnimateIn();

        UiTheme.Changed += OnTheme;
        // Unsubscribing on close stops the static Changed event from keeping this window alive.
        Closed += (_, _) => UiTheme.Changed -= OnTheme;
    }

    void AnimateIn()
    {
        Anim.To(_root, OpacityProperty, 1, 220);
        Anim.To(_scale, System.Windows.Media.ScaleTransform.ScaleXProperty, 1, 520, Anim.Spring, 0.94);
        Anim.To(_scale, System.Windows.Media.ScaleTransform.ScaleYProperty, 1, 520, Anim.Spring, 0.94);
        Anim.To(_lift, System.Windows.Media.TranslateTransform.YProperty, 0, 520, Anim.Out, 14);
    }
    /// <summary>
    /// BeginInvoke queues the shadow fade on this window's dispatcher, whichever thread raised
    /// Changed.
    /// </summary>
    void OnTheme() => Dispatcher.BeginInvoke(new Action(() =>
        Anim.To(_shadow, System.Windows.Media.Effects.DropShadowEffect.OpacityProperty,
            UiTheme.ShadowOpacity, 280)));

    void OnCardDown(object _, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed || e.Handled) return;
        if (IsInteractive(e.OriginalSource as DependencyObject)) return;   // 按钮/输入框/滑块等不触发拖窗
        // DragMove throws when the left button is no longer pressed, so that case is ignored.
        try { DragMove(); } catch { }
    }

    /// <summary>『这个落点的控件自己处理点击』—— 按钮/输入框/滑块/滚动条/热键框，
    /// 或手形光标的元素。</summary>
    static bool IsInteractive(DependencyObject? d)
    {
        while (d != null)
        {
            if (d is System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.Primitives.TextBoxBase
                or System.Windows.Controls.PasswordBox or System.Windows.Controls.Slider
                or System.Windows.Controls.Primitives.ScrollBar or System.Windows.Controls.Primitives.Thumb
                or HotkeyBox)
                return true;
            if (d is FrameworkElement { Cursor: { } c } && c == System.Windows.Input.Cursors.Hand)
                return true;   // 手形光标 = 可点的落点
            // Visual nodes are walked up the visual tree. Others, such as text elements inside a
            // TextBlock, have no visual parent and are walked up the logical tree.
            d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d) : System.Windows.LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    protected void CloseAnimated()
    {
        if (_closing) return;
        _closing = true;
        Anim.To(_scale, System.Windows.Media.ScaleTransform.ScaleXProperty, 0.97, 170, Anim.In);
        Anim.To(_scale, System.Windows.Media.ScaleTransform.ScaleYProperty, 0.97, 170, Anim.In);
        // Close runs only after the fade completes. Errors from it are ignored.
        Anim.To(_root, OpacityProperty, 0, 170, Anim.In, onDone: () => { try { Close(); } catch { } });
    }
    protected void HideAnimated()
    {
        Anim.To(_scale, System.Windows.Media.ScaleTransform.ScaleXProperty, 0.97, 160, Anim.In);
        Anim.To(_scale, System.Windows.Media.ScaleTransform.ScaleYProperty, 0.97, 160, Anim.In);
        // If a close begins during this fade, Hide is skipped so it can't act on a closing window.
        Anim.To(_root, OpacityProperty, 0, 160, Anim.In, onDone: () => { if (!_closing) Hide(); });
    }
    protected void ShowAnimated()
    {
        if (_closing) return;
        Show(); Activate();
        // The animations restart from 0.94 scale and 14 px lift. Opacity rises from its current
        // value, which is 0 after a hide.
        AnimateIn();
    }

    // 换页：内容淡出 → 重建 → 淡入
    protected void Swap(Action rebuild)
    {
        // rebuild runs only while Inner is fully transparent, so the old and new content are never
        // seen together.
        Anim.To(Inner, OpacityProperty, 0, 130, Anim.In, onDone: () =>
        {
            rebuild();
            Anim.To(Inner, OpacityProperty, 1, 260, Anim.Out);
        });
    }
}
