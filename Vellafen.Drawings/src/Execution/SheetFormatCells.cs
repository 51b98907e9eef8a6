namespace Vellafen.Drawings.Execution;

/// <summary>Pure notes planner — zero SOLIDWORKS calls, unit-tested without the app.
/// Two halves: ReconstructEmptyCells finds the empty rectangles inside the format's title
/// block from its line segments; AssignNotes then places notes into those cells, and fails
/// (rather than over-fills) when they don't all fit.</summary>
public static class SheetFormatCells
{
    /// <summary>Coordinates closer than this are treated as coincident.</summary>
    public const double Tolerance = 0.0002;

    /// <summary>An empty rectangular cell: bottom-left corner plus width/height, metres, sheet coords.</summary>
    public sealed record Cell(double Left, double Bottom, double Width, double Height)
    {
        public double Right => Left + Width;
        public double Top => Bottom + Height;
        public double Area => Width * Height;
        public double CenterX => Left + Width / 2;
        public double CenterY => Bottom + Height / 2;
    }

    /// <summary>One note, verbatim, with the cell it won and the font it can afford.</summary>
    public sealed record Placement(int NoteIndex, Cell Cell, double FontHeightM);

    /// <summary>The title-block emptiness reconstruction.  Input: the format's segments split by
    /// orientation, each {start, end, offset}, and noteBoxes = the {left, bottom, right, top}
    /// ranges of the format's notes — a cell overlapped by one is not empty.</summary>
    /// <remarks>
    /// minCellW/minCellH skip candidate cells too small to hold text.  minEdges is the number of
    /// cell edges that collinear segments must cover end to end; the default 3 also accepts boxes
    /// open on one side.</remarks>
    public static IReadOnlyList<Cell> ReconstructEmptyCells(
        IReadOnlyList<double[]> hSegments, IReadOnlyList<double[]> vSegments, IReadOnlyList<double[]>? noteBoxes,
        double minCellW = 0.008, double minCellH = 0.004, int minEdges = 3)
    {
        if (hSegments is null || vSegments is null) return Array.Empty<Cell>();
        if (hSegments.Count == 0 || vSegments.Count == 0) return Array.Empty<Cell>();
        // Candidate column edges come from vertical segment offsets and row edges from horizontal
        // ones; a cell can only have its sides on existing gridlines.
        var colXs = Cluster(vSegments.Select(v => v[2]));
        var rowYs = Cluster(hSegments.Select(h => h[2]));
        var notes = noteBoxes ?? Array.Empty<double[]>();
        var rects = new List<(Cell Cell, int Edges)>();
        for (int i = 0; i < colXs.Count - 1; i++)
            for (int j = i + 1; j < colXs.Count; j++)
            {
                double cl = colXs[i], cr = colXs[j];
                // Every pair of columns is tried, not just neighbours, so spans with no interior
                // line in between also become candidates.
                if (cr - cl < minCellW) continue;
                for (int k = 0; k < rowYs.Count - 1; k++)
                    for (int m = k + 1; m < rowYs.Count; m++)
                    {
                        double cb = rowYs[k], ct = rowYs[m];
                        if (ct - cb < minCellH) continue;
                        // A segment crossing the interior means the rectangle is not one empty cell.
                        bool interior = hSegments.Any(h => h[2] > cb + Tolerance && h[2] < ct - Tolerance && h[1] > cl + Tolerance && h[0] < cr - Tolerance)
                                     || vSegments.Any(v => v[2] > cl + Tolerance && v[2] < cr - Tolerance && v[1] > cb + Tolerance && v[0] < ct - Tolerance);
                        if (interior) continue;
                        // Count the edges that collinear segments cover end to end.
                        int edges = 0;
                        if (Covered(hSegments.Where(h => Math.Abs(h[2] - cb) < Tolerance), cl, cr)) edges++;
                        if (Covered(hSegments.Where(h => Math.Abs(h[2] - ct) < Tolerance), cl, cr)) edges++;
                        if (Covered(vSegments.Where(v => Math.Abs(v[2] - cl) < Tolerance), cb, ct)) edges++;
                        if (Covered(vSegments.Where(v => Math.Abs(v[2] - cr) < Tolerance), cb, ct)) edges++;
                        // With the default of 3, a box open on one side is still accepted, but so
                        // are some spans whose fourth side is missing.
                        if (edges < minEdges) continue;
                        // A cell that holds a note is filled space, not empty space.
                        if (notes.Any(b => b.Length >= 4 && b[0] < cr - Tolerance && b[2] > cl + Tolerance && b[1] < ct - Tolerance && b[3] > cb + Tolerance)) continue;
                        rects.Add((new Cell(cl, cb, cr - cl, ct - cb), edges));
                    }
            }
        // Most covered edges, then largest, wins; candidates overlapping a kept one are dropped.
        var kept = new List<Cell>();
        // Order matters: a fully bordered cell beats a larger cell that is open on one side, so
        // overlapping three-edge spans lose to it.
        foreach (var c in rects.OrderByDescending(c => c.Edges).ThenByDescending(c => c.Cell.Area))
        {
            // Any overlap with a kept cell drops the candidate, so kept cells never overlap.
            bool nested = kept.Any(r => r.Left < c.Cell.Right - Tolerance && r.Right > c.Cell.Left + Tolerance && r.Bottom < c.Cell.Top - Tolerance && r.Top > c.Cell.Bottom + Tolerance);
            if (!nested) kept.Add(c.Cell);
        }
        return kept.OrderByDescending(c => c.Area).ToList();
    }

    /// <summary>Largest font height (metres) a cell allows: <paramref name="charAspect"/> derives character
    /// width from its height, <paramref name="lineSpacing"/> is the line-spacing factor, and
    /// <paramref name="padX"/>/<paramref name="padY"/> are the padding on each side.  Returns 0 when
    /// the fit falls below <paramref name="minFontM"/>.</summary>
    public static double FitFontToCell(string text, double cellWidthM, double cellHeightM, double preferredFontM,
        double minFontM = 0.0015, double charAspect = 1.1, double lineSpacing = 1.6, double padX = 0.002, double padY = 0.0025)
    {
        var lines = (text ?? "").Split('\n');
        // Width fit uses the longest line, with trailing spaces ignored; empty text is treated as
        // one character so there is no division by zero.
        int maxLen = Math.Max(1, lines.Max(l => l.TrimEnd().Length));
        int lineCount = Math.Max(1, lines.Length);
        // Example: a 0.040 m wide cell and 10 characters give (0.040 − 0.004) / (10 × 1.1) ≈ 3.27
        // mm.
        double widthFit = (cellWidthM - 2 * padX) / (maxLen * charAspect);
        double heightFit = (cellHeightM - 2 * padY) / (lineCount * lineSpacing);
        // Never larger than the preferred font; a cell only ever shrinks the text.
        double fit = Math.Min(preferredFontM, Math.Min(widthFit, heightFit));
        return fit >= minFontM ? fit : 0;
    }

    /// <summary>Place every note into a distinct empty cell with a font that fits it — each note, in
    /// order, takes the smallest remaining cell it fits.  Returns NULL when anything doesn't fit:
    /// no notes, more notes than cells, or a note no remaining cell can fit at the floor.</summary>
    public static IReadOnlyList<Placement> AssignNotes(
        IReadOnlyList<string> notes, IReadOnlyList<Cell> emptyCells, double preferredFontM,
        double minFontM = 0.0015, double charAspect = 1.1, double lineSpacing = 1.6, double padX = 0.002, double padY = 0.0025)
    {
        if (notes is null || notes.Count == 0) return null!;
        if (emptyCells is null || emptyCells.Count < notes.Count) return null!;
        // Trying the smallest cell first leaves the larger cells for the notes that come later.
        var available = emptyCells.OrderBy(c => c.Area).ToList();
        var placements = new List<Placement>(notes.Count);
        // The index kept in each Placement is the note's position in the input list.
        foreach (var (text, index) in notes.Select((t, i) => (t, i)))
        {
            int chosen = -1;
            double chosenFont = 0;
            for (int i = 0; i < available.Count; i++)
            {
                double font = FitFontToCell(text, available[i].Width, available[i].Height, preferredFontM, minFontM, charAspect, lineSpacing, padX, padY);
                // The first cell that fits, in ascending order of area, is taken.
                if (font > 0) { chosen = i; chosenFont = font; break; }
            }
            // This is all-or-nothing: one note that fits nowhere discards the placements already
            // made.
            if (chosen < 0) return null!;
            placements.Add(new Placement(index, available[chosen], chosenFont));
            // Removing the cell stops two notes from ever sharing one.
            available.RemoveAt(chosen);
        }
        return placements;
    }

    /// <summary>Merge <b>vertically stacked</b> reconstructed cells back into one long empty strip.
    /// Merge rule: same horizontal extent (edges rounded to Tolerance) and vertical overlap or
    /// adjacency within Tolerance ⇒ one cell, full bounds.  Side-by-side cells (different extents)
    /// are untouched.</summary>
    public static IReadOnlyList<Cell> MergeStackedEmptyCells(IReadOnlyList<Cell> cells)
    {
        if (cells is null || cells.Count == 0) return Array.Empty<Cell>();
        var merged = new List<Cell>();
        // Group by extents rounded to Tolerance steps, not the exact doubles, so values that differ
        // only by floating-point noise land in the same group.
        foreach (var group in cells.GroupBy(c => ((int)Math.Round(c.Left / Tolerance), (int)Math.Round(c.Right / Tolerance))))
        {
            var stack = group.OrderBy(c => c.Bottom).ToList();
            // Left and right are taken from the first cell of the group; cells in the same group
            // differ only within Tolerance.
            double left = stack[0].Left, right = stack[0].Right, bottom = stack[0].Bottom, top = stack[0].Top;
            for (int i = 1; i < stack.Count; i++)
            {
                // The input is sorted by Bottom, so a cell that overlaps or touches the current
                // run within Tolerance extends it.
                if (stack[i].Bottom <= top + Tolerance)
                {
                    top = Math.Max(top, stack[i].Top);
                    continue;
                }
                // A gap ends the run. The finished strip is written out and a new run starts from
                // this cell.
                merged.Add(new Cell(left, bottom, right - left, top - bottom));
                bottom = stack[i].Bottom;
                top = stack[i].Top;
            }
            merged.Add(new Cell(left, bottom, right - left, top - bottom));
        }
        return merged.OrderByDescending(c => c.Area).ToList();
    }

    /// <summary>Ascending values, each more than Tolerance above the last kept one (coincident
    /// gridlines collapse onto one coordinate).</summary>
    public static List<double> Cluster(IEnumerable<double> values)
    {
        var distinct = new List<double>();
        foreach (var v in (values ?? Enumerable.Empty<double>()).OrderBy(x => x))
            if (distinct.Count == 0 || v - distinct[distinct.Count - 1] > Tolerance)
                distinct.Add(v);
        return distinct;
    }

    /// <summary>Do the gridline segments' [start,end] spans, unioned, cover [a,b]?</summary>
    public static bool Covered(IEnumerable<double[]> onLine, double a, double b)
    {
        double reach = a;
        // Only segments touching [a,b] are considered, taken in order of their start.
        foreach (var s in onLine.Where(s => s[0] <= b + Tolerance && s[1] >= a - Tolerance).OrderBy(s => s[0]))
        {
            // A gap wider than Tolerance means the span can't be covered, because later segments
            // start even further along.
            if (s[0] > reach + Tolerance) break;
            reach = Math.Max(reach, s[1]);
            if (reach >= b - Tolerance) return true;
        }
        return reach >= b - Tolerance;
    }
}
