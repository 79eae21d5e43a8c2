// Pending: every name the first commit uses and does not hold, declared once in the shape its callers need,
// grouped under the open issue that will write it. Each piece leaves this file when it is written for real;
// whoever writes the last one deletes the file.
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OldSnap.Core;

// ==== Issue 3: Settings, language, feature switches, hotkeys, tray and the app's own lifecycle ====
namespace OldSnap.Core
{
    public class AppSettings
    {
        public static AppSettings Load() => throw new NotImplementedException();
        public static string Dir { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static Dictionary<string, double[]> Ranges { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public void Save() => throw new NotImplementedException();
        public void SaveSoon() => throw new NotImplementedException();
        public void SaveInBackground() => throw new NotImplementedException();
        public void FlushPendingSave() => throw new NotImplementedException();
        public int SizeOf(string tool) => throw new NotImplementedException();
        public int StyleOf(string key, int def = 0) => throw new NotImplementedException();
        public Dictionary<string, double> Sizes { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public Dictionary<string, int> Styles { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public HotkeyDef CaptureHotkey { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public HotkeyDef PinHotkey { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public HotkeyDef RecordHotkey { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public HotkeyDef OcrHotkey { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string Accent { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string AiTier { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string CrashReports { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string Language { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string LastSaveFolder { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string RecordFormat { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string RenderFailures { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string SaveFolder { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string SaveMode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string SkippedVersion { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string ToastPosition { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string TranslateTarget { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string UiRender { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string UiTheme { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string UpdateChannel { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool AutoFixOcr { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool AutoStart { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool AutoUpdate { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool CopyAsFile { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool FirstRunDone { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool GpuCapture { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool LightToolbar { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool LiteMode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool Magnifier { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool PerfLog { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool Portable { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool RecordClicks { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool RecordCursor { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool RunAsAdmin { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool VisionNoticeSeen { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool WelcomeDone { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int ColorIndex { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int RecordFps { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double AnimScale { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double Dim { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }
}
namespace OldSnap.Core
{
    public static class Languages
    {
        public static IReadOnlyList<Language> All { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static string Name(string code) => throw new NotImplementedException();
        public class Language
        {
            public string Id { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public string Zh { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public string En { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        }
    }
}
namespace OldSnap.Core
{
    public static class Features
    {
        public static IReadOnlyList<Feature> All { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static bool On(string id) => throw new NotImplementedException();
        public static bool Effects { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static bool Lite { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static event Action? Changed;
        public static void RaiseChanged() => throw new NotImplementedException();
        public static bool UserOn(string id) => throw new NotImplementedException();
        public static void SetUserOn(string id, bool on) => throw new NotImplementedException();
        public static bool KeptInLite(string id) => throw new NotImplementedException();
        public class Feature
        {
            public string Id { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public string Group { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public string Zh { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public string En { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public string SubZh { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public string SubEn { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        }
    }
}
namespace OldSnap.Core
{
    public class HotkeyDef
    {
        public bool IsEmpty { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool Ctrl { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool Alt { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool Shift { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool Win { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public Key ParsedKey { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static string KeyName(Key key) => throw new NotImplementedException();
    }
}
namespace OldSnap.Core
{
    public class Hotkeys
    {
        public Hotkeys(nint hwnd) { throw new NotImplementedException(); }
        public bool Register(int id, HotkeyDef def, Action onPressed) => throw new NotImplementedException();
        public void Unregister(int id) => throw new NotImplementedException();
        public void UnregisterAll() => throw new NotImplementedException();
        public bool Handle(int msg, nint wParam) => throw new NotImplementedException();
    }
}
namespace OldSnap.UI
{
    public class HotkeyBox : Control
    {
        public HotkeyBox(Func<OldSnap.Core.HotkeyDef> get, Action<OldSnap.Core.HotkeyDef> set, params string[] fallbacks) { throw new NotImplementedException(); }
        public static bool Recording { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }
}
namespace OldSnap.Core
{
    public class Tray : IDisposable
    {
        public Tray(nint hwnd) { throw new NotImplementedException(); }
        public event Action? LeftClick;
        public event Action? RightClick;
        public bool Handle(int msg, nint wParam, nint lParam) => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
    }
}
namespace OldSnap.Core
{
    public static class Launch
    {
        public static void NormalizeAutostartProcess() => throw new NotImplementedException();
        public static bool IsAdmin { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static bool RelaunchElevated(bool autostart) => throw new NotImplementedException();
        public static void RefreshOnStartup() => throw new NotImplementedException();
        public static void Apply() => throw new NotImplementedException();
        public static void ConfigureAutostart(bool on, string exePath, bool flag) => throw new NotImplementedException();
    }
}
namespace OldSnap.Core
{
    public static class ExitWatch
    {
        public static void Begin() => throw new NotImplementedException();
        public static void End() => throw new NotImplementedException();
    }
}
namespace OldSnap.Core
{
    public static class RenderGuard
    {
        public static void Apply(AppSettings s) => throw new NotImplementedException();
        public static bool Software { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static bool IsRenderFailure(Exception ex) => throw new NotImplementedException();
        public static void Handle(Exception ex) => throw new NotImplementedException();
        public static int RecentFailures(AppSettings s) => throw new NotImplementedException();
    }
}
namespace OldSnap.Core
{
    public static class WpfRenderWake
    {
        public static void Ensure(string reason) => throw new NotImplementedException();
    }
}

// ==== Issue 5: Look and feel: animation, themes, the app's resources, toasts and icons ====
namespace OldSnap.Core
{
    public static class Anim
    {
        public static IEasingFunction Out { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static IEasingFunction In { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static IEasingFunction Spring { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static double Scale { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static void InitFrameRate() => throw new NotImplementedException();
        public static int MaxRefreshRate() => throw new NotImplementedException();
        public static void To(DependencyObject target, DependencyProperty dp, double to, double ms, IEasingFunction? ease = null, double? from = null, double delayMs = 0, Action? onDone = null) => throw new NotImplementedException();
        public static void Set(DependencyObject target, DependencyProperty dp, double value) => throw new NotImplementedException();
        public static Duration D(double ms) => throw new NotImplementedException();
        public static TimeSpan T(double ms) => throw new NotImplementedException();
        public static Duration Once(double ms) => throw new NotImplementedException();
        public static T Decor<T>(T timeline) where T : Timeline => throw new NotImplementedException();
        public static double Approach(double current, double target, double dt, double tau) => throw new NotImplementedException();
        public static Rect Approach(Rect current, Rect target, double dt, double tau) => throw new NotImplementedException();
        public static Color Hex(string hex) => throw new NotImplementedException();
        public static Color WithAlpha(this Color c, double alpha) => throw new NotImplementedException();
        public static void WhenActive(Window w, Action<bool> changed) => throw new NotImplementedException();
        public static bool IsShowing(Window w) => throw new NotImplementedException();
    }
}
namespace OldSnap.Core
{
    public static class Theme
    {
        public static string[] Accents { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static string[] AccentNames { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static void ApplyAccent(string hex) => throw new NotImplementedException();
        public static void OpenFolder(string folder, string selectFile = null) => throw new NotImplementedException();
    }
}
namespace OldSnap.Core
{
    public static class UiTheme
    {
        public static void Init() => throw new NotImplementedException();
        public static void Apply(bool animate) => throw new NotImplementedException();
        public static bool IsDark { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static double ShadowOpacity { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static event Action? Changed;
        public static SolidColorBrush B(string key) => throw new NotImplementedException();
    }
}
namespace OldSnap.UI
{
    public enum ToastKind
    {
        Auto, Info, Success, Warning, Error
    }
}
namespace OldSnap.UI
{
    public static class ToastHost
    {
        public static nint Hwnd { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static void Prewarm() => throw new NotImplementedException();
        public static void Show(string title, string body = null, Action action = null, string actionText = null, int ms = 0, ToastKind kind = ToastKind.Auto) => throw new NotImplementedException();
        public static OldSnap.Core.ToastHandle Progress(string title, string body = null, Action cancel = null) => throw new NotImplementedException();
    }
}
namespace OldSnap.Core
{
    public class ToastHandle
    {
        public void Close() => throw new NotImplementedException();
        public void Update(double fraction, string body) => throw new NotImplementedException();
        public void Done(string title, string body = null, Action action = null, string actionText = null) => throw new NotImplementedException();
        public void Fail(string title, string body = null, Action retry = null) => throw new NotImplementedException();
    }
}

// ==== Issue 6: The capture overlay's view (Capture/OverlayWindow.xaml), its own state, and snapping ====
namespace OldSnap.Capture
{
    public class ElementFinder
    {
        public static void Warmup() => throw new NotImplementedException();
        public void Start(HashSet<nint> skip, HashSet<nint> pinned, bool deep) => throw new NotImplementedException();
        public void Cancel() => throw new NotImplementedException();
        public List<SnapItem> ChainAt(Point physical, Rect monitorPhysical) => throw new NotImplementedException();
        public int Version { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool Done { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }
}
namespace OldSnap.Capture
{
    public class SnapItem
    {
        public Rect Rect { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string Label { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }
}
namespace OldSnap.Capture
{
    public partial class OverlayWindow
    {
        enum Drag { None, New, Move, Resize, Draw, MarkMove, MarkHandle, Erase }
        enum Mode { Hover, Snap = Hover, Selecting, Edit, Inactive, Leaving }
        public void InitializeComponent() => throw new NotImplementedException();
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) => throw new NotImplementedException();
        static string[] LineTools;
        static DoubleCollection DashDashed;
        static DoubleCollection DashDotted;
        static DoubleCollection DashDashDot;
        static DoubleCollection SelBoxDash;
        static Dictionary<Color, SolidColorBrush> BrushCache;
        static Color[] Palette;
        static SolidColorBrush[] PaletteBrushes;
        static SolidColorBrush[] PaletteSoftBrushes;
        static double[] HandleFx;
        static double[] HandleFy;
        CaptureSession _session;
        MonitorInfo _mon;
        BitmapSource _bmp;
        bool _primary;
        bool _live;
        bool _frameHooked;
        bool _closed;
        double _s;
        double _W;
        double _H;
        Mode _mode;
        Mode _shownMode;
        Drag _drag;
        Point _mouse;
        Point _lastMouse;
        Point _dragStart;
        Point _tbCur;
        Point _tbTarget;
        Rect _dragOrig;
        string _dir;
        bool _moved;
        bool _mouseInside;
        bool _movePending;
        bool _releasingCapture;
        long _aliveUntil;
        bool _tbShown;
        bool _tbDimmed;
        bool _tbFlip;
        bool _subShown;
        bool _indShown;
        bool _shownDimmed;
        Size _sizeTagSize;
        int _depth;
        int _magPy;
        int _color;
        bool _rgb;
        bool _magRgb;
        ImageBrush _magBrush;
        SolidColorBrush _magSwBrush;
        DispatcherTimer _hoverPoll;
        DispatcherTimer _releaseWatch;
        DispatcherTimer _valTimer;
        DispatcherTimer _redactHide;
        DispatcherTimer _guard;
        string _tool;
        Mark _drawing;
        Mark _selMark;
        Mark _editingMark;
        Mark _editingBefore;
        Mark _before;
        Mark _dragMark;
        TextBox _editing;
        List<Op> _erased;
        Op _redactOp;
        CancellationTokenSource _redactCts;
        Canvas _markLayer;
        System.Windows.Shapes.Rectangle _markBox;
        int _handleIdx;
        bool _dragByTransform;
        TranslateTransform _dragTT;
        Transform _dragPrevTransform;
        System.Windows.Shapes.Path _penTail;
        int _penFrom;
        bool _ocrShown;
        bool _aiConvImage;
        bool _sliderGuard;
        bool _renderChecked;
        string _tableTsv;
        int _tableRows;
        int _tableCols;
        string _aiImage;
        BitmapSource _aiThumb;
        int _guardUpTicks;
        int _coverTick;
        int _guardRepairs;
        long _tbShownAt;
        long _lastRaise;
        const int PenChunk = 64;
        const int DWMWA_CLOAKED = 14;
        void SyncTextView(Mark m) => throw new NotImplementedException();
        static int NextDash(int dash) => throw new NotImplementedException();
        static nint GetWindow(nint hWnd, uint cmd) => throw new NotImplementedException();
        internal Grid Root = null!;
        internal Canvas Chrome = null!;
        internal Canvas Ann = null!;
        internal Canvas MarkUi = null!;
        internal Canvas Marks = null!;
        internal Canvas Handles = null!;
        internal Image Shot = null!;
        internal Panel Opts = null!;
        internal Panel Dots = null!;
        internal Panel TbRow = null!;
        internal Panel AiMsgs = null!;
        internal Border TbBox = null!;
        internal Border SubBox = null!;
        internal Border OcrBox = null!;
        internal Border AiPanel = null!;
        internal Border TransChip = null!;
        internal Border QrChip = null!;
        internal Border RedactChip = null!;
        internal Border SelChip = null!;
        internal Border SizeTag = null!;
        internal Border Mag = null!;
        internal Border BrushRing = null!;
        internal Border BrushVal = null!;
        internal Border MagSw = null!;
        internal Border OcrBadge = null!;
        internal Border AiVisionNote = null!;
        internal Border OcrFrame = null!;
        internal FrameworkElement TbShadow = null!;
        internal FrameworkElement SubShadow = null!;
        internal FrameworkElement OcrShadow = null!;
        internal FrameworkElement AiShadow = null!;
        internal FrameworkElement ScanHost = null!;
        internal FrameworkElement Ind = null!;
        internal FrameworkElement AiOrb = null!;
        internal System.Windows.Shapes.Rectangle TbBlur = null!;
        internal System.Windows.Shapes.Rectangle SubBlur = null!;
        internal System.Windows.Shapes.Rectangle OcrBlur = null!;
        internal System.Windows.Shapes.Rectangle AiBlur = null!;
        internal System.Windows.Shapes.Rectangle DimT = null!;
        internal System.Windows.Shapes.Rectangle DimB = null!;
        internal System.Windows.Shapes.Rectangle DimL = null!;
        internal System.Windows.Shapes.Rectangle DimR = null!;
        internal System.Windows.Shapes.Rectangle SelLine = null!;
        internal System.Windows.Shapes.Rectangle Tint = null!;
        internal System.Windows.Shapes.Rectangle Scan = null!;
        internal System.Windows.Shapes.Rectangle Flash = null!;
        internal System.Windows.Shapes.Rectangle MagView = null!;
        internal System.Windows.Shapes.Rectangle MagGrid = null!;
        internal System.Windows.Shapes.Rectangle Shimmer = null!;
        internal TextBlock SizeText = null!;
        internal TextBlock SizeLabel = null!;
        internal TextBlock SizeHint = null!;
        internal TextBlock MagHex = null!;
        internal TextBlock MagXY = null!;
        internal TextBlock BrushValText = null!;
        internal TextBlock SizeValue = null!;
        internal TextBlock RedactText = null!;
        internal TextBlock QrText = null!;
        internal TextBlock SelChipText = null!;
        internal TextBlock OcrCount = null!;
        internal TextBlock OcrNote = null!;
        internal TextBlock OcrBadgeText = null!;
        internal TextBlock FixView = null!;
        internal TextBlock TransStatus = null!;
        internal TextBlock AiTier = null!;
        internal TextBlock AiQuota = null!;
        internal TextBlock AiHint = null!;
        internal TextBox OcrText = null!;
        internal TextBox AiInput = null!;
        internal Slider SizeSlider = null!;
        internal Button BUndo = null!;
        internal Button RedactUndoBtn = null!;
        internal Button QrOpenBtn = null!;
        internal Button OcrTableBtn = null!;
        internal Button OcrAiBtn = null!;
        internal Button AiSeeChip = null!;
        internal Button TransLangBtn = null!;
        internal Button TransOrigBtn = null!;
        internal Button TransNewBtn = null!;
        internal Button TransCopyBtn = null!;
        internal ScrollViewer FixScroll = null!;
        internal ScrollViewer AiScroll = null!;
        internal TranslateTransform IndMove = null!;
        internal TranslateTransform ShimmerMove = null!;
        internal ScaleTransform IndScale = null!;
        internal RotateTransform OcrBadgeSpin = null!;
    }
}

// ==== Issue 7: OCR: the built-in PP-OCR engine, its models, and the OCR result types ====
namespace OldSnap.Core.Ocr
{
    public class PpOcrEngine
    {
        public PpOcrEngine(byte[] detModel, byte[] recModel, byte[] clsModel , int threads) { throw new NotImplementedException(); }
        public void Warmup() => throw new NotImplementedException();
        public List<PpLine> Recognize(BgraImage img) => throw new NotImplementedException();
        public string LastTimings { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }
}
namespace OldSnap.Core.Ocr
{
    public struct PpBox
    {
        public float X0 { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public float Y0 { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public float X1 { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public float Y1 { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }
}
namespace OldSnap.Core.Ocr
{
    public class PpLine
    {
        public List<string> Chars { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public PpBox[] CharBoxes { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public PpBox Bounds { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public float Confidence { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }
}
namespace OldSnap.Core.Ocr
{
    public class BgraImage
    {
        public BgraImage(byte[] px, int w, int h) { throw new NotImplementedException(); }
        public byte[] Px { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int W { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int H { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }
}
namespace OldSnap.Core
{
    public class OcrLineResult
    {
        public string Text { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public Rect Box { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public Rect[] CharBoxes { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double Confidence { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }
}
namespace OldSnap.Core
{
    public static class OcrLog
    {
        public static void Write(string what, Exception ex) => throw new NotImplementedException();
    }
}
namespace OldSnap.Core
{
    public static class TableBuilder
    {
        public static bool TryBuild(List<OcrLineResult> lines, out string tsv, out string[][] cells , out int rows, out int cols) => throw new NotImplementedException();
    }
}

// ==== Issue 8: The account and AI client (Cloud), a stand-in server for it, and in-place translation ====
namespace OldSnap.Core
{
    public static class Cloud
    {
        public static string Version { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static bool SignedIn { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static bool VisionEnabled { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static int VisionMaxSide { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static Account Me { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static string SavedEmail { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static event Action? Changed;
        public static event Action? UpgradeRequired;
        public static string Explain(Exception ex) => throw new NotImplementedException();
        public static void OpenUrl(string url) => throw new NotImplementedException();
        public static Task RefreshMeAsync() => throw new NotImplementedException();
        public static Task LogoutAsync() => throw new NotImplementedException();
        public static Task EnsureConfigAsync() => throw new NotImplementedException();
        public static Task<JsonElement> ConfigAsync(CancellationToken ct) => throw new NotImplementedException();
        public static Task<JsonElement> CheckUpdateAsync(string channel, CancellationToken ct) => throw new NotImplementedException();
        public static Task RunAsync(string task, string text, Action<string> onPiece, CancellationToken ct, string question = null, List<(string, string)> history = null, string arg7 = null, string image = null) => throw new NotImplementedException();
        public static Task<string> AskAsync(string task, string text, CancellationToken ct, string targetLang = null, string img = null) => throw new NotImplementedException();
        public static Task SendCodeAsync(string email) => throw new NotImplementedException();
        public static Task VerifyAsync(string email, string code) => throw new NotImplementedException();
        public static Task GoogleAsync(CancellationToken ct) => throw new NotImplementedException();
        public static Task RemoveDeviceAsync(long deviceId) => throw new NotImplementedException();
        public static Task<string> PortalUrlAsync() => throw new NotImplementedException();
        public static Task<string> CheckoutUrlAsync(string planId) => throw new NotImplementedException();
        public static Task<List<Plan>> PlansAsync() => throw new NotImplementedException();
        public class Plan
        {
            public string Id { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public string Name { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public string Currency { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public string Interval { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public double Price { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public int ApproxCalls { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public int MaxDevices { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public bool ProModel { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public bool Highlight { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        }
    }
}
namespace OldSnap.Core
{
    public static class InPlaceTranslate
    {
        public static List<Block> Group(IEnumerable<TLine> lines) => throw new NotImplementedException();
        public class Block
        {
            public string Text() => throw new NotImplementedException();
        }
    }
}
namespace OldSnap.Core
{
    public class TLine
    {
        public string Text { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double X { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double Y { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double W { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double H { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }
}
namespace OldSnap.Core
{
    public class PixelBuf
    {
        public PixelBuf(byte[] px, int w, int h) { throw new NotImplementedException(); }
    }
}

namespace OldSnap.Capture
{
    public partial class OverlayWindow
    {
        void RunTranslate() => throw new NotImplementedException();
    }
}

// ==== Issue 9: Scroll capture: the stitcher, the screen grabber and wheel, and the result window ====
namespace OldSnap.Capture.Scroll
{
    public enum AutoState
    {
        Off, Running, UserMoving, MouseOutside
    }
}
namespace OldSnap.Capture.Scroll
{
    public enum ScrollEnd
    {
        User, Cancelled, NoScroll, Error, MaxHeight, Ended
    }
}
namespace OldSnap.Capture.Scroll
{
    public class Stitcher
    {
        public Stitcher(int width, int height, double scale, int maxHeight) { throw new NotImplementedException(); }
        public byte[] Reference { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public IReadOnlyList<Chunk> Chunks { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public Result Add(byte[] img, int? expectedDy, byte[] still, bool cursorAtEdge, out int dy, out byte[] accepted) => throw new NotImplementedException();
        public void AddSeam(byte[] img, byte[] still, Color accent, out byte[] accepted) => throw new NotImplementedException();
        public bool SeenBefore() => throw new NotImplementedException();
        public bool Full { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool HasFrame { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int Body { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int Seams { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int TotalHeight { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public BitmapSource Build() => throw new NotImplementedException();
        public void Release() => throw new NotImplementedException();
        public class Chunk
        {
            public byte[] Data { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public int Rows { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        }
        public enum Result
        {
            Failed, Behind, Appended, NoChange
        }
    }
}
namespace OldSnap.Capture.Scroll
{
    public static class ScrollResultWindow
    {
        public static void Open(BitmapSource bmp, int seams, bool hitMax) => throw new NotImplementedException();
        public static void SavedTo(BitmapSource bmp, string path) => throw new NotImplementedException();
    }
}

// ==== Issue 11: Updates: the update manifest, the download job and its progress ====
namespace OldSnap.Core
{
    public class UpdateInfo
    {
        public string Version { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string Url { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string Sha256 { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string Signature { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string NotesZh { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string NotesEn { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string Channel { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool Mandatory { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool BelowMinVersion { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public long Size { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool Trusted { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string Notes { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }
}
namespace OldSnap.Core
{
    public class UpdateProgress
    {
        public long Received { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public long Total { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double BytesPerSecond { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double Fraction { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string Stats() => throw new NotImplementedException();
    }
}
namespace OldSnap.Core
{
    public class UpdateJob
    {
        public UpdateJob(UpdateInfo info) { throw new NotImplementedException(); }
        public UpdateInfo Info { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public Stages Stage { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool Running { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public UpdateProgress Progress { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public Exception Error { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string File { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public event Action? Changed;
        public void Run() => throw new NotImplementedException();
        public void Cancel() => throw new NotImplementedException();
        public enum Stages
        {
            Downloading, Verifying, Ready, Failed, Cancelled
        }
    }
}
namespace OldSnap.Core
{
    public class UpdateFailure : Exception
    {
        public UpdateFailure(string message, string detail = null, bool retry = false) { throw new NotImplementedException(); }
        public string Detail { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }
}

// ==== Issue 12: Installer and uninstaller: their result, progress bar, badges and shell calls ====
namespace OldSnap.Setup
{
    public enum SetupResult
    {
        Cancelled, Installed, Portable
    }
}
namespace OldSnap.Setup
{
    public class SmoothProgress : FrameworkElement
    {
        public StageText Stage { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public double Target { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public void Begin(double seconds) => throw new NotImplementedException();
        public Task FinishAsync() => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();
        public class StageText
        {
            public void Set(string text, bool animate) => throw new NotImplementedException();
        }
    }
}
namespace OldSnap.Setup
{
    public class CheckBadge : FrameworkElement
    {
        public CheckBadge(double size) { throw new NotImplementedException(); }
        public void Play(double delayMs) => throw new NotImplementedException();
    }
}
namespace OldSnap.Setup
{
    public class ErrorBadge : FrameworkElement
    {
        public ErrorBadge(double size) { throw new NotImplementedException(); }
        public void Play(double delayMs) => throw new NotImplementedException();
    }
}
namespace OldSnap.Setup
{
    internal static class SetupNative
    {
        public const uint SHCNE_ASSOCCHANGED = 0x08000000;
        public static void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2) => throw new NotImplementedException();
        public class CShellLink
        {
        }
        public interface IShellLinkW
        {
            void SetPath(string path);
            void SetArguments(string args);
            void SetWorkingDirectory(string dir);
            void SetIconLocation(string path, int index);
            void SetDescription(string text);
        }
        public interface IPersistFileW
        {
            void Save(string file, bool remember);
        }
    }
}

// ==== Issue 13: The first-run welcome window ====
namespace OldSnap.UI
{
    public static class WelcomeWindow
    {
        public static bool IsOpen { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public static void Open() => throw new NotImplementedException();
    }
}
namespace OldSnap.Onboarding
{
}

