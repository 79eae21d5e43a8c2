/*
 * Info shares the accent dot with Auto but stays 3000 ms.
 */
namespace OldSnap.UI;

/// <summary>提示的种类：决定左边小圆点的颜色和默认停留多久。Auto 是普通的「已复制」「已保存」。</summary>
public enum ToastKind
{
    Auto, Info, Success, Warning, Error
}
