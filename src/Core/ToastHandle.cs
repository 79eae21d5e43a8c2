using OldSnap.UI;

namespace OldSnap.Core;

/// <summary>ToastHost.Progress 返回的进度提示。从任何线程调都行；提示已经关掉后再调什么都不做。</summary>
public class ToastHandle
{
    readonly ToastHost.Card _card;

    internal ToastHandle(ToastHost.Card card) => _card = card;

    public void Close() => ToastHost.OnUi(_card.Close);

    /// <summary>fraction 为 0..1，-1 表示不确定进度；body 为 null 时保留原来的说明。</summary>
    public void Update(double fraction, string? body) => ToastHost.OnUi(() => _card.Progress(fraction, body));

    /// <summary>变成成功提示，过一会儿自己消失。</summary>
    public void Done(string title, string? body = null, Action? action = null, string? actionText = null)
        => ToastHost.OnUi(() => _card.Set(title, body, action, actionText, ToastKind.Success, 0));

    /// <summary>变成失败提示；给了 retry 就带一个「重试」按钮。</summary>
    public void Fail(string title, string? body = null, Action? retry = null)
        => ToastHost.OnUi(() => _card.Set(title, body, retry, retry != null ? Lang.T("重试", "Retry") : null, ToastKind.Error, 0));
}
