using System.Windows.Markup;
using OldSnap.Core;

namespace OldSnap.Capture;

/// <summary>XAML 里的界面文字：<c>{c:Tr 中文, English}</c> 经 Lang.T 取当前语言的那一句。
/// 语言改了要重启才生效，所以加载时取一次就够。</summary>
public sealed class Tr(string zh, string en) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => Lang.T(zh, en);
}
