namespace OldSnap.Core;

/// <summary>翻译可以译成的语言（设置 → AI、截图和贴图里的"译成"菜单）。Id 是语言标签，发给翻译接口。</summary>
public static class Languages
{
    public sealed record Language(string Id, string Zh, string En);

    public static IReadOnlyList<Language> All { get; } =
    [
        new("zh-Hans", "简体中文", "Chinese (Simplified)"),
        new("zh-Hant", "繁体中文", "Chinese (Traditional)"),
        new("en", "英语", "English"),
        new("ja", "日语", "Japanese"),
        new("ko", "韩语", "Korean"),
        new("fr", "法语", "French"),
        new("de", "德语", "German"),
        new("es", "西班牙语", "Spanish"),
        new("pt", "葡萄牙语", "Portuguese"),
        new("it", "意大利语", "Italian"),
        new("ru", "俄语", "Russian"),
        new("vi", "越南语", "Vietnamese"),
        new("th", "泰语", "Thai"),
        new("id", "印尼语", "Indonesian"),
        new("ar", "阿拉伯语", "Arabic"),
    ];

    /// <summary>语言标签在界面上的名字；不认识的原样返回。</summary>
    public static string Name(string code) =>
        All.FirstOrDefault(l => string.Equals(l.Id, code, StringComparison.OrdinalIgnoreCase)) is { } l ? Lang.T(l.Zh, l.En) : code;
}
