using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OldSnap.Core;

namespace OldSnap.Setup;

/// <summary>
/// 安装 / 卸载的进度条。Begin(秒) 起一条缓出曲线，约那么久走满；Target 是真实进度，
/// 条子永远不超过它。下面一行小字是当前步骤（Stage）。
/// </summary>
internal sealed class SmoothProgress : Decorator
{
    private readonly Border _track, _fill;
    private readonly Stopwatch _clock = new();
    private double _seconds = 1, _shown, _lastT;
    private bool _hooked, _full;
    private TaskCompletionSource? _finish;

    public StageText Stage { get; } = new();

    /// <summary>真实进度 0..1，做完一步往前挪一次。</summary>
    public double Target { get; set; }

    public SmoothProgress()
    {
        _fill = new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        _fill.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        _track = new Border { Height = 6, CornerRadius = new CornerRadius(3), Child = _fill };
        _track.SetResourceReference(Border.BackgroundProperty, "W.Track");
        // The fill follows the track's width, so a resize never leaves it short or overflowing.
        _track.SizeChanged += (_, _) => Draw();
        Stage.View.Margin = new Thickness(0, 12, 0, 0);
        var sp = new StackPanel();
        sp.Children.Add(_track);
        sp.Children.Add(Stage.View);
        Child = sp;
    }

    /// <summary>从 0 开始，大约 seconds 秒走满（真实进度跟不上时停在 Target）。</summary>
    public void Begin(double seconds)
    {
        _seconds = Math.Max(0.05, seconds);
        _shown = 0; _lastT = 0; _full = false;
        Target = 0;
        _clock.Restart();
        Draw();
        Hook(true);
    }

    /// <summary>走到头，画满之后才完成。</summary>
    public Task FinishAsync()
    {
        Target = 1;
        // Not running (Begin never called, or stopped): there is nothing left to animate.
        if (!_hooked) { _shown = 1; Draw(); return Task.CompletedTask; }
        _finish ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        return _finish.Task;
    }

    /// <summary>原地停住（失败或窗口关了）；等着的 FinishAsync 也放行。</summary>
    public void Stop()
    {
        Hook(false);
        _clock.Stop();
        _finish?.TrySetResult();
        _finish = null;
    }

    private void Hook(bool on)
    {
        if (on == _hooked) return;
        _hooked = on;
        if (on) CompositionTarget.Rendering += OnFrame;
        else CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        // The frame after the bar was drawn full is the one that lets FinishAsync return.
        if (_full) { _full = false; Hook(false); _finish?.TrySetResult(); _finish = null; return; }
        double t = _clock.Elapsed.TotalSeconds;
        double dt = Math.Min(0.05, Math.Max(0, t - _lastT)); _lastT = t;
        // The eased curve sets the pace; real progress caps it; Approach smooths jumps of the cap.
        double goal = Math.Min(SetupUi.Clamp01(Target), SetupUi.OutCubic(t / _seconds));
        _shown = Anim.Approach(_shown, goal, dt, 0.08);
        if (_finish != null && goal >= 1 && _shown >= 0.995) { _shown = 1; _full = true; }
        Draw();
    }

    private void Draw() => _fill.Width = Math.Max(0, _track.ActualWidth * SetupUi.Clamp01(_shown));

    /// <summary>进度条下面那行步骤说明；换字时旧的往上淡出，新的从下面淡入。</summary>
    public sealed class StageText
    {
        private readonly TextBlock _a, _b;
        private TextBlock _cur;

        public Grid View { get; } = new() { ClipToBounds = true };

        public StageText()
        {
            _a = SetupUi.Txt("", 12.5, "W.Mut", FontWeights.Normal);
            _b = SetupUi.Txt("", 12.5, "W.Mut", FontWeights.Normal);
            _b.Opacity = 0;
            _a.TextTrimming = _b.TextTrimming = TextTrimming.CharacterEllipsis;
            View.Children.Add(_a);
            View.Children.Add(_b);
            _cur = _a;
        }

        public void Set(string text, bool animate)
        {
            if (_cur.Text == text) return;
            if (!animate)
            {
                _cur.Text = text;
                Anim.Set(ReferenceEquals(_cur, _a) ? _b : _a, UIElement.OpacityProperty, 0);
                Anim.Set(_cur, UIElement.OpacityProperty, 1);
                Anim.Set(SetupUi.EnsureTranslate(_cur), TranslateTransform.YProperty, 0);
                return;
            }
            var old = _cur;
            _cur = ReferenceEquals(old, _a) ? _b : _a;
            _cur.Text = text;
            Anim.To(old, UIElement.OpacityProperty, 0, 160, Anim.In);
            Anim.To(SetupUi.EnsureTranslate(old), TranslateTransform.YProperty, -8, 200, Anim.In);
            Anim.To(_cur, UIElement.OpacityProperty, 1, 220, Anim.Out, from: 0, delayMs: 80);
            Anim.To(SetupUi.EnsureTranslate(_cur), TranslateTransform.YProperty, 0, 320, Anim.Out, from: 8, delayMs: 80);
        }
    }
}
