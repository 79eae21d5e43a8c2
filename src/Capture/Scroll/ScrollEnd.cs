namespace OldSnap.Capture.Scroll;

/// <summary>一次长截图是怎么结束的。</summary>
public enum ScrollEnd
{
    User,        // 按了完成（Enter）
    Cancelled,   // 取消（Esc），不出图
    NoScroll,    // 一下都没滚动，不出图
    Error,       // 出错；拼到的部分照样出图
    MaxHeight,   // 到了高度上限
    Ended,       // 滚到底了：连着几步都没有新内容
}
