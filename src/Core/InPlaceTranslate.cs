using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace OldSnap.Core;

/// <summary>
/// 原图翻译：把 OCR 行拼成段落再送去翻译，一段译文盖回这一段原文的位置。
/// 逐行翻会把一句话拦腰切断，整块翻又分不清哪句盖在哪里。
/// </summary>
public static class InPlaceTranslate
{
    // 列表项的开头（• - 1. 2) 3、）：自成一段，不接在上一行后面
    static readonly Regex ListMarker = new(@"^\s*(?:[•·●▪◦■]|[-–*]\s|\d{1,2}[.)]\s|\d{1,2}[、．])");

    /// <summary>
    /// 从上到下看每一行，接到它正下方的那一段后面；接不上就另起一段。
    /// 空行丢掉；左右分栏的两段即使行高交错也各归各。
    /// </summary>
    public static List<Block> Group(IEnumerable<TLine> lines)
    {
        var blocks = new List<Block>();
        // Top to bottom, then left to right, so every line is seen after any line it could follow.
        foreach (var l in lines.Where(l => !string.IsNullOrWhiteSpace(l.Text)).OrderBy(l => l.Y).ThenBy(l => l.X))
        {
            // When several blocks could take the line, the most recently started one wins.
            var b = ListMarker.IsMatch(l.Text) ? null : blocks.LastOrDefault(b => Follows(b.Lines[^1], l));
            if (b == null) blocks.Add(b = new Block());
            b.Lines.Add(l);
        }
        return blocks;
    }

    /// <summary>next 是不是 prev 同一段里的下一行。</summary>
    static bool Follows(TLine prev, TLine next)
    {
        double h = Math.Min(prev.H, next.H);
        // 行高差得多：标题和正文不是一段
        if (Math.Max(prev.H, next.H) > h * 1.4) return false;
        // 中间空出大半行是段落间距；顶到上一行中线以上就是并排的另一行
        double gap = next.Y - (prev.Y + prev.H);
        // Example with h = 20: a gap over 16 px starts a new paragraph, and rising more than 10 px
        // into the previous line means it sits beside it.
        if (gap > h * 0.8 || gap < -h * 0.5) return false;
        // 左右要叠上一半以上：分栏、表格各格各归各
        double overlap = Math.Min(prev.X + prev.W, next.X + next.W) - Math.Max(prev.X, next.X);
        // Measured against the narrower line, so a short last line under a wide one still joins.
        return overlap > Math.Min(prev.W, next.W) * 0.5;
    }

    public class Block
    {
        public List<TLine> Lines { get; } = new();
        public double X => Lines.Min(l => l.X);
        public double Y => Lines.Min(l => l.Y);
        public double W => Lines.Max(l => l.X + l.W) - X;
        public double H => Lines.Max(l => l.Y + l.H) - Y;

        /// <summary>整段文字：西文行间补空格，中日韩不补；行尾断词的连字符接回去。</summary>
        public string Text()
        {
            var sb = new StringBuilder();
            foreach (var l in Lines)
            {
                var t = l.Text.Trim();
                if (sb.Length > 0)
                {
                    // t is never empty here because Group drops whitespace-only lines.
                    char a = sb[^1], b = t[0];
                    // "inter-" + "national" → "international"; a capital after the hyphen keeps
                    // it.
                    if (a == '-' && sb.Length > 1 && char.IsLetter(sb[^2]) && char.IsLower(b)) sb.Length--;
                    else if (!Cjk(a) && !Cjk(b)) sb.Append(' ');
                }
                sb.Append(t);
            }
            return sb.ToString();
        }

        static bool Cjk(char c) => c is >= '\u2E80' and <= '\u9FFF' or >= '\uAC00' and <= '\uD7AF' or >= '\uF900' and <= '\uFAFF' or >= '\uFF00' and <= '\uFFEF';
    }
}
