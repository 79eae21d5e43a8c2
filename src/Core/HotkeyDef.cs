/*
 * Holds one global hotkey as four modifier flags plus a main key stored as a WPF Key enum name,
 * and converts it to and from text like "Ctrl+Alt+A". Parse splits on '+', sets a flag for each
 * modifier word and normalizes the single remaining part through Canonical. ToString prints the
 * flags in a fixed order and the main key through Show. The nested JSON converter uses these two
 * methods, so settings hold the text form. Any unrecognised part gives an empty hotkey instead of
 * an error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace OldSnap.Core;

/// <summary>一个全局快捷键：修饰键 + 主键。主键按 WPF Key 的枚举名存（"D1"、"A"、"F1"），
/// 读写都是 "Ctrl+Alt+A" / "Ctrl+1" 这种写法。只有 ParsedKey / KeyName 碰 WPF 类型。</summary>
[JsonConverter(typeof(HotkeyDef.Json))]
public sealed record HotkeyDef
{
    public bool Ctrl { get; init; }
    public bool Alt { get; init; }
    public bool Shift { get; init; }
    public bool Win { get; init; }
    /// <summary>主键的 Key 枚举名；空 = 没设。</summary>
    public string Main { get; init; } = "";

    public bool IsEmpty => Main.Length == 0;

    /// <summary>
    /// A Main that Key does not define gives Key.None instead of throwing.
    /// </summary>
    public Key ParsedKey => Enum.TryParse<Key>(Main, out var k) ? k : Key.None;

    /// <summary>键在界面上的叫法："D1" → "1"，"Return" → "Enter"。</summary>
    public static string KeyName(Key key) => Show(key.ToString());

    /// <summary>修饰键按 Ctrl、Alt、Shift、Win 的顺序，最后是主键，如 "Ctrl+Shift+A"。没设是空串。</summary>
    public override string ToString() => IsEmpty ? "" : string.Join("+",
        new[] { Ctrl ? "Ctrl" : null, Alt ? "Alt" : null, Shift ? "Shift" : null, Win ? "Win" : null, Show(Main) }.Where(p => p != null));

    /// <summary>读 "Ctrl+D1"、"Ctrl+1"、"F1"、"Ctrl+Alt+A" 这类写法（不分大小写）。
    /// 没有主键、认不出的键或修饰键写错了，都给一个空的（IsEmpty）。</summary>
    public static HotkeyDef Parse(string? text)
    {
        bool ctrl = false, alt = false, shift = false, win = false;
        string? main = null;
        // Null or empty text splits into a single empty part, and Canonical("") is null, so the
        // result is empty; "Ctrl+" ends the same way.
        foreach (var raw in (text ?? "").Split('+'))
        {
            var t = raw.Trim();
            switch (t.ToLowerInvariant())
            {
                case "ctrl": case "control": ctrl = true; break;
                case "alt": alt = true; break;
                case "shift": shift = true; break;
                case "win": case "windows": win = true; break;
                default:
                    // 主键只能有一个，而且得是认得的键
                    if (main != null || (main = Canonical(t)) == null) return new HotkeyDef();
                    break;
            }
        }
        // Modifiers alone, such as "Ctrl+Shift", leave main null and give an empty hotkey.
        return main == null ? new HotkeyDef() : new HotkeyDef { Ctrl = ctrl, Alt = alt, Shift = shift, Win = win, Main = main };
    }

    // 有名字的键：Key 枚举名（同值的别名都认）和界面上的叫法
    static readonly (string Name, string Show)[] Named =
    {
        ("Return", "Enter"), ("Enter", "Enter"), ("Escape", "Esc"), ("Back", "Backspace"), ("Space", "Space"), ("Tab", "Tab"),
        ("Insert", "Insert"), ("Delete", "Delete"), ("Home", "Home"), ("End", "End"),
        ("PageUp", "PgUp"), ("Prior", "PgUp"), ("PageDown", "PgDn"), ("Next", "PgDn"),
        ("PrintScreen", "PrtSc"), ("Snapshot", "PrtSc"), ("Pause", "Pause"),
        ("Left", "Left"), ("Up", "Up"), ("Right", "Right"), ("Down", "Down"),
        ("OemTilde", "`"), ("Oem3", "`"), ("OemMinus", "-"), ("OemPlus", "="),
        ("OemOpenBrackets", "["), ("Oem4", "["), ("OemCloseBrackets", "]"), ("Oem6", "]"),
        ("OemPipe", "\\"), ("Oem5", "\\"), ("OemSemicolon", ";"), ("Oem1", ";"), ("OemQuotes", "'"), ("Oem7", "'"),
        ("OemComma", ","), ("OemPeriod", "."), ("OemQuestion", "/"), ("Oem2", "/"),
    };

    static string Show(string name)
    {
        // Digit keys are stored as "D0" to "D9" and shown without the D; F and NumPad keys are not
        // in Named and come back unchanged.
        if (name.Length == 2 && name[0] == 'D' && char.IsAsciiDigit(name[1])) return name[1..];
        foreach (var (n, s) in Named) if (n == name) return s;
        return name;
    }

    /// <summary>一个主键写法 → 它的 Key 枚举名；认不出是 null。</summary>
    static string? Canonical(string t)
    {
        // Examples: "a" gives "A", "7" and "d7" give "D7", "f12" gives "F12", and "numpad3" gives
        // "NumPad3".
        if (t.Length == 1 && char.IsAsciiLetter(t[0])) return t.ToUpperInvariant();
        if (t.Length == 1 && char.IsAsciiDigit(t[0])) return "D" + t;
        if (t.Length == 2 && (t[0] is 'D' or 'd') && char.IsAsciiDigit(t[1])) return "D" + t[1];
        // Only F1 to F24 are accepted here; "F0" or "F25" also matches no Named entry and so ends
        // as null.
        if (t.Length is 2 or 3 && (t[0] is 'F' or 'f') && int.TryParse(t[1..], out var f) && f is >= 1 and <= 24) return "F" + f;
        if (t.Length == 7 && t.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) && char.IsAsciiDigit(t[6])) return "NumPad" + t[6];
        // 别名统一成同一个叫法下的第一个名字，这样 "Prior" 和 "PgUp" 是同一个键
        foreach (var (n, s) in Named)
            if (string.Equals(n, t, StringComparison.OrdinalIgnoreCase) || string.Equals(s, t, StringComparison.OrdinalIgnoreCase))
                return Named.First(x => x.Show == s).Name;
        return null;
    }

    /// <summary>在 settings.json 里存成 "Ctrl+1" 这样的字符串。</summary>
    sealed class Json : JsonConverter<HotkeyDef>
    {
        /// <summary>
        /// Text that Parse rejects loads as an empty hotkey, so a bad value in settings does not
        /// break reading them.
        /// </summary>
        public override HotkeyDef Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => Parse(reader.GetString());
        /// <summary>
        /// An empty hotkey is written as "", which Parse reads back as empty.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, HotkeyDef value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
    }
}
