namespace OldSnap.Capture.Scroll;

/// <summary>自动滚动此刻在做什么，HUD 按它换图标和提示。</summary>
public enum AutoState
{
    Off,            // 用户关了自动滚动，手动滚
    Running,        // 正在自动往下滚
    UserMoving,     // 鼠标刚动过，先停一下
    MouseOutside,   // 鼠标不在选区里（或在 HUD 上）
}
