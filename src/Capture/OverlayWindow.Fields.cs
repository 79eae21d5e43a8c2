/*
 * Declares the state that the OverlayWindow partial class shares between its parts. It contains a
 * Mode enum for the overlay's overall phase, a Drag enum for what the current mouse drag changes,
 * and static tables for dash patterns, brushes and palette colours. Instance fields are grouped by
 * concern, from session and monitor through annotations and OCR to toolbar upkeep. SyncTextView
 * keeps the text-style option bar and the text box being typed into consistent after a style
 * change.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OldSnap.Core;

namespace OldSnap.Capture;

/// OverlayWindow 自己的状态：模式、拖动种类、静态表和实例字段。
public partial class OverlayWindow
{
    // None 必须是 0：GuardTick 用 `_drag != default` 判断有没有拖动。
    enum Drag { None, New, Move, Resize, Draw, MarkMove, MarkHandle, Erase }

    // Hover 必须是 0（_mode 不赋值就用）；Snap 是旧名字，同一个状态。
    enum Mode { Hover, Snap = Hover, Selecting, Edit, Inactive, Leaving }

    // ---- 静态表，在静态构造里赋值 ----
    static string[] LineTools;
    static DoubleCollection DashDashed;
    static DoubleCollection DashDotted;
    static DoubleCollection DashDashDot;
    static DoubleCollection SelBoxDash;
    /// <summary>
    /// Because this is static, one dictionary is shared by every OverlayWindow, holding one brush
    /// per Color key.
    /// </summary>
    static Dictionary<Color, SolidColorBrush> BrushCache;
    static Color[] Palette;
    static SolidColorBrush[] PaletteBrushes;
    static SolidColorBrush[] PaletteSoftBrushes;
    static double[] HandleFx;
    static double[] HandleFy;

    // 画笔超过这么多段就冻结成一块，新开一段接着画
    const int PenChunk = 64;
    const int DWMWA_CLOAKED = 14;

    // ---- 会话与屏幕 ----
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

    // ---- 模式、鼠标、拖动 ----
    Mode _mode;
    Mode _shownMode;
    Drag _drag;
    Point _mouse;
    Point _lastMouse;
    Point _dragStart;
    Rect _dragOrig;
    string _dir;
    bool _moved;
    bool _mouseInside;
    bool _movePending;
    bool _releasingCapture;
    long _aliveUntil;

    // ---- 工具条与面板 ----
    Point _tbCur;
    Point _tbTarget;
    bool _tbShown;
    bool _tbDimmed;
    bool _tbFlip;
    bool _subShown;
    bool _indShown;
    bool _shownDimmed;
    Size _sizeTagSize;
    bool _ocrShown;
    bool _sliderGuard;

    // ---- 吸附层级与放大镜 ----
    int _depth;
    int _magPy;
    bool _rgb;
    bool _magRgb;
    ImageBrush _magBrush;
    SolidColorBrush _magSwBrush;

    // ---- 定时器 ----
    DispatcherTimer _hoverPoll;
    DispatcherTimer _releaseWatch;
    DispatcherTimer _valTimer;
    DispatcherTimer _redactHide;
    DispatcherTimer _guard;

    // ---- 标注 ----
    string _tool;
    int _color;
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

    // ---- OCR 表格与 AI ----
    string _tableTsv;
    int _tableRows;
    int _tableCols;
    bool _aiConvImage;
    string _aiImage;
    BitmapSource _aiThumb;

    // ---- 工具条看门狗 ----
    bool _renderChecked;
    int _guardUpTicks;
    int _coverTick;
    int _guardRepairs;
    long _tbShownAt;
    long _lastRaise;

    /// 文字样式按钮改了标注之后：选项栏按新状态重建；正在输入时把焦点还给输入框，接着打字。
    void SyncTextView(Mark m)
    {
        // The option bar is rebuilt first so it shows m's new style before focus moves. When m is
        // not the mark being typed into, or no text box is open, focus stays where it is.
        BuildOpts();
        if (m == _editingMark && _editing != null)
        {
            _editing.Focus();
            Keyboard.Focus(_editing);
        }
    }

    /// 线型轮换：实线 → 虚线 → 点线 → 点划线 → 实线（与 DashArray、DashName 的 0..3 对应）。
    static int NextDash(int dash) => (dash + 1) % 4;

    // Window.GetWindow(DependencyObject) 会盖住 using static 引入的同名函数，所以这里自己声明。
    [DllImport("user32.dll")]
    static extern nint GetWindow(nint hWnd, uint cmd);
}
