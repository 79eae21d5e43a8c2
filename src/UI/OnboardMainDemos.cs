/*
 * Two timed onboarding scenes that redraw fully from a single time value on each Frame call, with
 * no state carried between frames. Keyframe tracks built in the constructors give the cursor
 * position and, in the snap scene, the highlighted rectangle. Frame samples these tracks and
 * derives every opacity, press and pop from time windows. The capture scene plays hotkey, flash,
 * drag-select, toolbar, confirm and copied toast. The snap scene hops a selection between window
 * parts and then confirms with a click.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using OldSnap;
using OldSnap.Core;

namespace OldSnap.UI;

// ── 演示：截图（按键胶囊 → 闪白 → 拖选 → 标注条 → 点 √ → 已复制）──
internal sealed class CaptureScene : Scene
{
    readonly DimLayer _dim;
    readonly SelFrame _sel;
    readonly System.Windows.Shapes.Rectangle _flash;
    readonly FakeBar _bar;
    readonly MatrixTransform _barMt;
    readonly GlassTag _keys;
    readonly GlassTag _toast;
    /// <summary>
    /// Starts empty and is passed to KeyPill. Frame presses whatever keycaps it holds, in order.
    /// </summary>
    readonly List<Keycap> _caps;
    readonly Ripple _rip;
    readonly ObPTrack _cur;
    readonly Size _keysSize;
    readonly Size _toastSize;
    readonly Point _ok;

    public override double Length => 6.4;

    public CaptureScene() : base(true)
    {
        _dim = new DimLayer();
        _sel = new SelFrame();
        _flash = new System.Windows.Shapes.Rectangle { Width = SW, Height = SH, Fill = Brushes.White, Opacity = 0 };
        _caps = new List<Keycap>();
        _rip = new Ripple();
        Fx.Children.Add(_flash);
        Fx.Children.Add(_dim.Root);
        Fx.Children.Add(_sel.Root);
        _bar = AddBar(out _barMt);
        Fx.Children.Add(_rip.Root);
        // With no settings loaded, KeysOf receives null for the hotkey.
        _keys = KeyPill(Ob.KeysOf(App.Settings?.CaptureHotkey), _caps);
        _keysSize = _keys.Measure();
        _toast = new GlassTag(10, new Thickness(10, 7, 12, 7));
        _toast.AddIcon("I.Check", 14, true);
        _toast.AddText(OldSnap.Core.Lang.T("已复制到剪贴板", "Copied to clipboard"), 11.5, null, false, false);
        _toast.AddText("   640 × 360", 11, ObPal.GlassMut, true, false);
        Top.Children.Add(_toast.Root);
        _toastSize = _toast.Measure();
        // The cursor target uses pop 1, the bar's settled placement, so the cursor lands where the
        // check button ends up and not where it sits mid-spring.
        _ok = BarPoint(_bar, BarMatrix(_bar, new Rect(P0, P1), 1, 0.6), "I.Check");
        // The cursor waits, moves to P0 by 1.65, rests while the button goes down, drags to P1 by
        // 3.1, rests again, then heads to the check button by 4.7.
        _cur = new ObPTrack(470, 262).K(1, 470, 262, null, 0.1)
            .K(1.65, P0.X, P0.Y, ObEase.Out, 0.12)
            .K(1.75, P0.X, P0.Y, null, 0.1)
            .K(3.1, P1.X, P1.Y, ObEase.InOut, 0.03)
            .K(3.9, P1.X, P1.Y, null, 0.1)
            .K(4.7, _ok.X, _ok.Y, ObEase.Out, -0.12);
    }

    protected override void Frame(double t)
    {
        // The key pill springs in from 0.12 and fades out from 1.35, before the selection starts.
        _keys.Pop((SW - _keysSize.Width) / 2, 22, ObEase.Spring(ObEase.Seg(t, 0.12, 0.42)), 1 - ObEase.Seg(t, 1.35, 0.3));
        for (int i = 0; i < _caps.Count; i++)
        {
            // Keys go down one after another, 0.12 apart, each over 0.07, stay held until 1.05,
            // and release together over 0.16. Example: the third key (i = 2) starts at 0.79 and is
            // fully down at 0.86.
            double at = 0.55 + i * 0.12;
            double press = t < at ? 0
                : t < at + 0.07 ? ObEase.Out3((t - at) / 0.07)
                : t < 1.05 ? 1
                : 1 - ObEase.Out3((t - 1.05) / 0.16);
            _caps[i].SetPress(press);
        }
        // Bump peaks mid-window, so the flash rises to 0.1 opacity and falls back as the screen
        // dims at 0.95.
        _flash.Opacity = 0.1 * ObEase.Bump(ObEase.Seg(t, 0.95, 0.28));
        double fade = ObEase.Out3(ObEase.Seg(t, 5.45, 0.45));
        // Dimming goes to half strength and is cancelled by the same closing fade that hides the
        // selection and the bar.
        double dim = 0.5 * ObEase.Out3(ObEase.Seg(t, 0.95, 0.35)) * (1 - fade);
        var cur = _cur.At(t);
        var sel = Rect.Empty;
        // Before 1.75 the selection is empty. Until 3.1 it follows the cursor, then it is fixed at
        // P1.
        if (t >= 1.75) sel = new Rect(P0, t < 3.1 ? cur : P1);
        _dim.Set(sel, dim);
        _sel.Set(sel, 1 - fade, ObEase.Seg(t, 3.2, 0.45), SizeText(sel, 2.5), 1 - fade, null, null);
        double pop = ObEase.Spring(ObEase.Seg(t, 3.3, 0.5));
        _barMt.Matrix = BarMatrix(_bar, new Rect(P0, P1), pop, 0.6);
        _bar.Root!.Opacity = ObEase.Seg(t, 3.3, 0.18) * (1 - fade);
        // Forced to 0 each frame so no tool ever looks selected in this scene.
        _bar.Indicator!.Opacity = 0;
        // The button is held during the drag (about 1.68 to 3.12), and Press adds a short click at
        // 5.1 on the check button.
        double down = ObEase.Seg(t, 1.68, 0.07) * (1 - ObEase.Seg(t, 3.12, 0.08)) + ObEase.Press(t, 5.1, 0.12);
        Cursor.Set(cur, down, 1);
        _rip.Set(_ok, ObEase.Seg(t, 5.13, 0.5));
        // The toast's bottom edge sits at 316. Its size text is fixed, and it matches P1 − P0 (256
        // × 144) times the 2.5 scale given to SizeText.
        _toast.Pop((SW - _toastSize.Width) / 2, 316 - _toastSize.Height, ObEase.Spring(ObEase.Seg(t, 5.3, 0.45)), 1);
    }

    /// <summary>
    /// Drag start and end corners. The toolbar is placed against the rectangle between them.
    /// </summary>
    static readonly Point P0 = new(150, 84);
    static readonly Point P1 = new(406, 228);
}

// ── 演示：吸附（标题栏 → 侧栏 → 按钮 → 正文 → 窗口，滚轮切换上下层）──
internal sealed class SnapScene : Scene
{
    readonly ObRTrack _rect;
    readonly ObPTrack _cur;
    /// <summary>
    /// Must stay in ascending time order, because Frame keeps the last entry whose time has passed.
    /// </summary>
    readonly (double At, string Text)[] _labels;

    public override double Length => 6.6;

    readonly DimLayer _dim = new();
    readonly SelFrame _sel = new();
    readonly WheelGlyph _wheel = new(OldSnap.Core.Lang.T("滚轮切换上下层", "Scroll to change layer"));
    readonly Ripple _rip = new();

    public SnapScene() : base(true)
    {
        Fx.Children.Add(_dim.Root);
        Fx.Children.Add(_sel.Root);
        Fx.Children.Add(_rip.Root);
        Top.Children.Add(_wheel.Root);
        var desk = Desk;
        // The content area inset by 6 on each side, so the text body highlight is visibly smaller
        // than the window.
        var body = new Rect(desk.Content.X + 6, desk.Content.Y + 6, desk.Content.Width - 12, desk.Content.Height - 12);
        // Each target is reached with an easing and then held with a null-easing key, so the
        // highlight alternates between moving and resting.
        _rect = new ObRTrack(desk.Win2).K(0.8, desk.Win2, null)
            .K(1.12, desk.Title, ObEase.Out).K(1.9, desk.Title, null)
            .K(2.22, desk.Side, ObEase.Out).K(3, desk.Side, null)
            .K(3.32, desk.Button, ObEase.Out).K(3.95, desk.Button, null)
            .K(4.25, body, ObEase.Out).K(4.45, body, null)
            .K(4.75, desk.Win, ObEase.Out);
        _labels = new (double, string)[]
        {
            (0, OldSnap.Core.Lang.T("便签", "Notes")),
            (0.95, OldSnap.Core.Lang.T("标题栏", "Title bar")),
            (2.05, OldSnap.Core.Lang.T("侧栏", "Sidebar")),
            (3.15, OldSnap.Core.Lang.T("按钮", "Button")),
            (4.1, OldSnap.Core.Lang.T("正文", "Content")),
            (4.6, OldSnap.Core.Lang.T("窗口", "Window")),
        };
        // The cursor stops at 366, 254 by 3.3 and stays there for the wheel hint and the final
        // click.
        _cur = new ObPTrack(500, 196).K(0.5, 500, 196, null, 0.1)
            .K(1.05, 214, 16 + desk.Title.Y, ObEase.Out, 0.1)
            .K(1.85, 214, 16 + desk.Title.Y, null, 0.1)
            .K(2.2, 104, 168, ObEase.Out, -0.1)
            .K(2.95, 104, 168, null, 0.1)
            .K(3.3, 366, 254, ObEase.Out, 0.08);
    }

    protected override void Frame(double t)
    {
        var rect = _rect.At(t);
        // The list starts at time 0, so the fallback equals what the loop picks at t = 0.
        string label = _labels[0].Text;
        foreach (var (at, text) in _labels)
            if (t >= at) label = text;
        double done = ObEase.Seg(t, 5.25, 0.45);
        _dim.Set(rect, 0.5);
        // The scroll hint text is shown until the confirm animation (done) starts at 5.25.
        _sel.Set(rect, 1, done, SizeText(rect, 2.5), 1, label,
            done > 0 ? null : OldSnap.Core.Lang.T("滚轮切换上下层", "Scroll to change layer"));
        var cur = _cur.At(t);
        Cursor.Set(cur, ObEase.Press(t, 5.2, 0.12), 1);
        _rip.Set(cur, ObEase.Seg(t, 5.22, 0.5));
        // The wheel glyph shows from 3.6 until about 5.15, and it reports layer 1 only between
        // 3.85 and 4.8. Its rotation value grows steadily with t.
        double wheel = ObEase.Seg(t, 3.6, 0.2) * (1 - ObEase.Seg(t, 4.9, 0.25));
        int layer = t > 3.85 && t < 4.8 ? 1 : 0;
        _wheel.Set(new Point(cur.X + 16, cur.Y + 16), wheel, t * 2.4, layer);
    }
}
