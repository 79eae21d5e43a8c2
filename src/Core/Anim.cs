/*
 * Gives the app one place to run WPF animations: every duration passes through T, which scales it
 * by the user's animation-speed setting, and the shared easing curves are frozen so any UI thread
 * can use them. To starts a DoubleAnimation clock and records it per target and property, and Set
 * clears that record before assigning directly, so only the latest animation on a property can
 * write its end value or call its callback. Approach gives frame-rate independent exponential
 * smoothing for numbers and rectangles. InitFrameRate raises the default animation frame rate to
 * that of the fastest attached monitor, which it finds through user32 display enumeration.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace OldSnap.Core;

/// <summary>动效的统一入口：时长都乘 Settings.AnimScale，曲线共用这几条。</summary>
public static class Anim
{
    /// <summary>
    /// Default curve of To when no ease is passed.
    /// </summary>
    public static IEasingFunction Out { get; } = Frozen(new QuarticEase { EasingMode = EasingMode.EaseOut });
    public static IEasingFunction In { get; } = Frozen(new CubicEase { EasingMode = EasingMode.EaseIn });
    /// <summary>带一点回弹。</summary>
    public static IEasingFunction Spring { get; } = Frozen(new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 });

    // Frozen so the shared curves can be used by windows on any thread.
    static IEasingFunction Frozen(EasingFunctionBase e) { e.Freeze(); return e; }

    /// <summary>设置里的「动效时长」倍数；设置还没读进来时按 1。</summary>
    public static double Scale => App.Settings is { AnimScale: > 0 } s ? s.AnimScale : 1;

    /// <summary>
    /// Negative times clamp to zero before scaling, so 200 ms at a scale of 1.5 becomes 300 ms;
    /// Scale is 1 while settings are missing or AnimScale is not positive.
    /// </summary>
    public static TimeSpan T(double ms) => TimeSpan.FromMilliseconds(Math.Max(0, ms) * Scale);
    public static Duration D(double ms) => new(T(ms));
    /// <summary>一次性（不重复）的关键帧动画的时长。</summary>
    public static Duration Once(double ms) => D(ms);

    /// <summary>装饰性的循环动画：帧率压到 30，省电。</summary>
    public static T Decor<T>(T timeline) where T : Timeline
    {
        // A rate set on the timeline itself takes precedence over the higher default that
        // InitFrameRate installs.
        Timeline.SetDesiredFrameRate(timeline, 30);
        return timeline;
    }

    // The clock last started on each (target, property). A completion that is no longer the
    // latest is ignored, so a replaced animation can neither write its end value nor call onDone.
    static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, AnimationClock>> Running = new();

    /// <summary>把 dp 动画到 to。结束后值落到属性本身、动画撤掉，之后直接赋值照常生效。</summary>
    public static void To(DependencyObject target, DependencyProperty dp, double to, double ms, IEasingFunction? ease = null, double? from = null, double delayMs = 0, Action? onDone = null)
    {
        // Targets that cannot be animated are ignored entirely, and onDone is then never called.
        if (target is not IAnimatable a) return;
        // With nothing to wait for, the value is set and onDone runs synchronously before To
        // returns.
        if (ms <= 0 && delayMs <= 0)
        {
            Set(target, dp, to);
            onDone?.Invoke();
            return;
        }
        // With a start value the property shows it at once, also while a delay runs.
        if (from is double f) Set(target, dp, f);
        // HoldEnd keeps the final value on screen until the Completed handler moves it into the
        // property and removes the clock.
        var anim = new DoubleAnimation(to, D(ms))
        {
            From = from, BeginTime = T(delayMs), EasingFunction = ease ?? Out, FillBehavior = FillBehavior.HoldEnd
        };
        var clock = anim.CreateClock();
        // The table holds its key weakly, so recording a clock does not keep the element alive.
        var map = Running.GetOrCreateValue(target);
        // Overwriting the entry retires any earlier clock on the same property: that clock's
        // handler later finds a different clock and returns.
        map[dp] = clock;
        clock.Completed += (_, _) =>
        {
            // A missing entry means Set ran in the meantime; a different clock means a newer To
            // replaced this one.
            if (!map.TryGetValue(dp, out var cur) || cur != clock) return;
            // Going through Set removes the clock, so later plain SetValue calls are no longer
            // hidden by the held animation value.
            Set(target, dp, to);
            onDone?.Invoke();
        };
        // SnapshotAndReplace starts from the value currently shown, so an interrupted animation
        // carries on from where it was when no from is given.
        a.ApplyAnimationClock(dp, clock, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>停掉 dp 上的动画并直接赋值。</summary>
    public static void Set(DependencyObject target, DependencyProperty dp, double value)
    {
        if (target is not IAnimatable a) return;
        // Dropping the record turns a still-running clock's completion into a no-op.
        if (Running.TryGetValue(target, out var map)) map.Remove(dp);
        // The clock has to go first; a held animation value would otherwise keep hiding the value
        // assigned next.
        a.ApplyAnimationClock(dp, null);
        target.SetValue(dp, value);
    }

    /// <summary>按时间常数 tau（秒）指数逼近目标，与帧率无关；dt 也是秒。</summary>
    public static double Approach(double current, double target, double dt, double tau)
    {
        // A NaN or infinite start cannot be smoothed and jumps straight to the target.
        if (double.IsNaN(current) || double.IsInfinity(current)) return target;
        // k is the share of the remaining gap closed in this step: dt 0.016 s, tau 0.1 s and scale
        // 1 give k ≈ 0.148, so 0 heading for 100 moves to about 14.8. A tau of 0 is clamped, which
        // makes the value jump almost at once.
        double k = 1 - Math.Exp(-dt / Math.Max(1e-6, tau * Scale));
        double next = current + (target - current) * k;
        // The last thousandth is invisible; landing on the target exactly lets callers that wait for equality stop.
        return Math.Abs(target - next) < 1e-3 ? target : next;
    }

    public static Rect Approach(Rect current, Rect target, double dt, double tau)
    {
        // An empty rectangle has no usable coordinates, so if either side is empty the target is
        // returned; otherwise width and height are kept non-negative.
        if (current.IsEmpty || target.IsEmpty) return target;
        return new Rect(Approach(current.X, target.X, dt, tau), Approach(current.Y, target.Y, dt, tau),
            Math.Max(0, Approach(current.Width, target.Width, dt, tau)), Math.Max(0, Approach(current.Height, target.Height, dt, tau)));
    }

    /// <summary>"#RRGGBB" 或 "#AARRGGBB"。</summary>
    public static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>换成给定的不透明度（0..1）。</summary>
    public static Color WithAlpha(this Color c, double alpha) =>
        Color.FromArgb((byte)Math.Round(Math.Max(0, Math.Min(1, alpha)) * 255), c.R, c.G, c.B);

    /// <summary>窗口可见/隐藏、最小化/还原时回调，参数是 IsShowing。</summary>
    public static void WhenActive(Window w, Action<bool> changed)
    {
        // Both events report the combined state, so a handler can be called twice in a row with
        // the same value.
        w.IsVisibleChanged += (_, _) => changed(IsShowing(w));
        w.StateChanged += (_, _) => changed(IsShowing(w));
    }

    /// <summary>窗口确实在屏幕上（可见且没最小化）。</summary>
    public static bool IsShowing(Window w) => w.IsVisible && w.WindowState != WindowState.Minimized;

    /// <summary>WPF 动画默认 60 帧；高刷屏上按最高的刷新率跑。</summary>
    public static void InitFrameRate()
    {
        // At 60 Hz or less the WPF default stays; above that, every Timeline without a rate of its
        // own uses the monitor's rate.
        int hz = MaxRefreshRate();
        if (hz > 60)
            Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline), new FrameworkPropertyMetadata { DefaultValue = (int?)hz });
    }

    /// <summary>所有接在桌面上的显示器里最高的刷新率（Hz），取不到时 60。</summary>
    public static int MaxRefreshRate()
    {
        // Stays 0 when no attached monitor reports a real frequency, which leads to the 60
        // fallback.
        int best = 0;
        // cb must hold the structure size before each call, and the loop's increment sets it again
        // because each call overwrites the structure.
        var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        for (uint i = 0; EnumDisplayDevices(null, i, ref dd, 0); i++, dd.cb = Marshal.SizeOf<DISPLAY_DEVICE>())
        {
            // Only displays attached to the desktop count.
            if ((dd.StateFlags & AttachedToDesktop) == 0) continue;
            // dmSize tells the API which DEVMODE layout the buffer uses.
            var dm = new DEVMODE { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };
            // Frequencies 0 and 1 mean "hardware default", which says nothing.
            if (EnumDisplaySettings(dd.DeviceName, EnumCurrentSettings, ref dm) && dm.dmDisplayFrequency > 1)
                best = Math.Max(best, (int)dm.dmDisplayFrequency);
        }
        return best > 0 ? best : 60;
    }

    /// <summary>
    /// Asks EnumDisplaySettings for the mode in use now instead of a numbered mode.
    /// </summary>
    const int EnumCurrentSettings = -1;
    const int AttachedToDesktop = 1;

    /// <summary>
    /// The Unicode charset binds the W entry points, which matches the Unicode marshalling of the
    /// structures below.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplayDevices(string? device, uint index, ref DISPLAY_DEVICE dd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);

    /// <summary>
    /// Field order and sizes must follow DISPLAY_DEVICEW exactly, since cb is taken from this
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>
    /// Follows DEVMODEW with its printer/display union laid out as the display variant; every field
    /// before dmDisplayFrequency must have the right size for the refresh rate to be read from the
    /// correct offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
