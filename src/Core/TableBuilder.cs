namespace OldSnap.Core;

/// <summary>OCR 行 → 表格（「复制为表格」用）。
/// 行：纵向中心落在同一行范围里的归一行；列：所有格子投影到 x 轴，中间有空隙的地方就是列界。
/// 至少两行两列、且至少两行真的跨了两列以上才算表格；一栏正文只得一列，返回 false。</summary>
public static class TableBuilder
{
    public static bool TryBuild(List<OcrLineResult> lines, out string tsv, out string[][] cells, out int rows, out int cols)
    {
        tsv = ""; cells = []; rows = 0; cols = 0;
        var items = lines.Where(l => l != null && !string.IsNullOrWhiteSpace(l.Text) && !l.Box.IsEmpty).ToList();

        // Rows: top to bottom by vertical centre; a line joins the current row when its centre lies
        // inside that row's vertical extent.
        var grid = new List<List<OcrLineResult>>();
        double top = 0, bottom = 0;
        foreach (var l in items.OrderBy(l => l.Box.Top + l.Box.Height / 2))
        {
            double c = l.Box.Top + l.Box.Height / 2;
            if (grid.Count > 0 && c >= top && c <= bottom) { grid[^1].Add(l); bottom = Math.Max(bottom, l.Box.Bottom); }
            else { grid.Add([l]); top = l.Box.Top; bottom = l.Box.Bottom; }
        }

        // Columns: the gaps in the union of every cell's x range.
        var spans = new List<(double l, double r)>();
        foreach (var b in items.Select(l => l.Box).OrderBy(b => b.Left))
            if (spans.Count > 0 && b.Left <= spans[^1].r) spans[^1] = (spans[^1].l, Math.Max(spans[^1].r, b.Right));
            else spans.Add((b.Left, b.Right));

        if (grid.Count < 2 || spans.Count < 2) return false;
        var table = new string[grid.Count][];
        int multi = 0;
        for (int r = 0; r < grid.Count; r++)
        {
            table[r] = Enumerable.Repeat("", spans.Count).ToArray();
            foreach (var l in grid[r].OrderBy(l => l.Box.Left))
            {
                int c = spans.FindIndex(s => l.Box.Left >= s.l && l.Box.Left <= s.r);
                string t = l.Text.Replace('\t', ' ').Trim();
                table[r][c] = table[r][c].Length == 0 ? t : table[r][c] + " " + t;
            }
            if (table[r].Count(s => s.Length > 0) >= 2) multi++;
        }
        if (multi < 2) return false;

        cells = table; rows = grid.Count; cols = spans.Count;
        tsv = string.Join("\r\n", table.Select(r => string.Join("\t", r)));
        return true;
    }
}
