using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Where the title block's cells <i>are</i>, as the sheet format has decided
/// they are ‑‑ so that a value fits against the cell it belongs to rather than
/// against the caption it sits beside.
///
/// <para>
/// The walls are read where the sheet format draws them, <i>inside the
/// template</i>, as straight horizontal and vertical lines of its sketch, and
/// the cells they enclose are reconstructed from them
/// (<see cref="SheetFormatCells.ReconstructEmptyCells"/>).
/// </para>
/// </summary>
public static class TitleBlockCellGrid
{
    /// <summary>The rules read from the sheet format, or the fault that kept them from being read.</summary>
    public readonly record struct RuleLines(
        IReadOnlyList<double[]> Horizontal,
        IReadOnlyList<double[]> Vertical,
        string? Fault)
    {
        /// <summary>
        /// Whether these rules rule any cell at all ‑‑ there has to be no fault and
        /// at least one rule each way for a grid to be read out of them.
        /// </summary>
        public bool Usable => Fault is null && Horizontal.Count > 0 && Vertical.Count > 0;

        public static RuleLines Unreadable(string fault) => new(Array.Empty<double[]>(), Array.Empty<double[]>(), fault);
    }

    /// <summary>The margin, in metres, an entry fitted into a cell keeps from the cell's walls.</summary>
    public const double WallPadMetres = 0.0008;

    /// <summary>
    /// How much of a value's height has to stand inside a cell before the cell is
    /// thought to be holding it, for a value that stands in none.
    /// </summary>
    private const double MostOfTheValue = 0.5;

    /// <summary>
    /// The smallest cell, in metres, the grid reconstruction keeps apart; also
    /// what the usable width and height of a cell leave for its walls.
    /// </summary>
    private const double SmallestRuledCell = 0.0016;

    /// <summary>The rules of the open template; <see cref="RuleLines.Fault"/> says why there are none.</summary>
    public static RuleLines OfOpenTemplate(IModelDoc2 drawingModelDoc, double bandTopMetres)
    {
        // The lines are read from the template as it stands open, so the caller has to have put
        // the drawing into template editing first.
        var read = FormatSketchLines.OfOpenTemplate(drawingModelDoc);
        if (read.Fault is { } fault) return RuleLines.Unreadable(fault);

        var horizontal = new List<double[]>();
        var vertical = new List<double[]>();
        // Horizontals are stored as [left, right, y] and verticals as [bottom, top, x], the shapes
        // the reconstruction is given.
        foreach (var line in read.Lines.Select(read => read.Line))
        {
            // A rule is kept only when it starts below the band top; a vertical's bottom end
            // decides, so a wall rising out of the band is still kept.
            if (line.IsHorizontal && line.Y1 < bandTopMetres)
                horizontal.Add([line.Left, line.Right, line.Y1]);
            else if (line.IsVertical && line.Bottom < bandTopMetres)
                vertical.Add([line.Bottom, line.Top, line.X1]);
        }
        return new RuleLines(horizontal, vertical, null);
    }

    /// <summary>What is returned when there is no grid to read out of.</summary>
    public static readonly IReadOnlyList<SheetFormatCells.Cell> NoCells = Array.Empty<SheetFormatCells.Cell>();

    /// <summary>The current sheet's size in metres.</summary>
    private static bool TrySheetSize(IDrawingDoc drawing, out double widthMetres, out double heightMetres)
    {
        // The outputs are zeroed first so every false return leaves them at zero.
        widthMetres = heightMetres = 0;
        try
        {
            if (drawing.GetCurrentSheet() is not ISheet sheet) return false;
            double x = 0, y = 0;
            sheet.GetSize(ref x, ref y);
            widthMetres = x;
            heightMetres = y;
        }
        catch
        {
            return false;
        }
        // A sheet reporting zero or negative size counts as unreadable, because the band top is
        // worked out from the height.
        return widthMetres > 0 && heightMetres > 0;
    }

    /// <summary>
    /// Reads the format's cell walls out of the open template and reconstructs the
    /// cells they enclose.
    /// </summary>
    /// <remarks>
    /// The template is opened for editing around the read and the sheet is
    /// returned to afterwards, with the selection cleared on both sides. Any
    /// reason the grid could not be read is added to <paramref name="warnings"/>.
    /// </remarks>
    public static IReadOnlyList<SheetFormatCells.Cell> Read(IModelDoc2 drawingModelDoc, List<string> warnings)
    {
        if (drawingModelDoc is not IDrawingDoc drawing) return NoCells;

        if (!TrySheetSize(drawing, out var sheetWidth, out var sheetHeight))
        {
            warnings.Add(GridUnreadable("the sheet reports no size"));
            return NoCells;
        }

        RuleLines rules;
        try
        {
            // Selection is cleared before entering the template so nothing selected on the sheet
            // carries into the template edit.
            drawingModelDoc.ClearSelection2(true);
            drawing.EditTemplate();
            try
            {
                // Only rules in the lower part of the sheet, where the title
                // block sits, are read.
                rules = OfOpenTemplate(drawingModelDoc, bandTopMetres: 0.4 * sheetHeight);
            }
            finally
            {
                // The sheet is always returned to, even when the read throws, so the drawing is
                // never left in template editing.
                drawing.EditSheet();
                drawingModelDoc.ClearSelection2(true);
            }
        }
        catch (Exception ex)
        {
            // Any API exception becomes a warning and no cells, so a failed read never stops the
            // caller.
            warnings.Add(GridUnreadable($"{ex.GetType().Name}: {ex.Message}"));
            return NoCells;
        }

        // Rules running only one way cannot enclose a cell, so they are reported the same way as a
        // fault.
        if (rules.Usable is false)
        {
            warnings.Add(GridUnreadable(rules.Fault ?? "the sheet format draws no cell rules"));
            return NoCells;
        }

        // No text boxes are passed in, so the cells come from the rules alone; cells smaller than
        // 1.6 mm either way are not kept.
        var cells = SheetFormatCells.ReconstructEmptyCells(
            rules.Horizontal,
            rules.Vertical,
            Array.Empty<double[]>(),
            SmallestRuledCell,
            SmallestRuledCell,
            3);
        // An empty result still comes back to the caller, but with a warning saying why.
        if (cells.Count == 0)
            warnings.Add(GridUnreadable("no closed cell could be reconstructed from its rules"));
        return cells;
    }

    /// <summary>
    /// The cell a value's box sits in.
    /// </summary>
    /// <remarks>
    /// Of the cells holding the caption's anchor, smallest first, the first whose
    /// rows the box stands in; failing that, the first holding more than half of
    /// the box's height. A box that stands in none is seated nowhere.
    /// </remarks>
    public static SheetFormatCells.Cell? Seating(IReadOnlyList<SheetFormatCells.Cell> cells, double[] box, double[] anchor)
    {
        // A box is [left, bottom, right, top]; a shorter array cannot be seated.
        if (box is not { Length: >= 4 }) return null;

        // Every cell shares walls with its neighbours, so what is being asked is
        // which cell the caption's own anchor is inside.
        var holding = HoldingTheAnchor(cells, anchor);

        // Fitting within the cell's rows is preferred over a height share; a box that is 60%
        // inside a cell counts, one that is 50% inside does not.
        return holding.FirstOrDefault(cell => StandsInItsRows(box, cell))
            ?? holding.FirstOrDefault(cell => HeightShareIn(box, cell) > MostOfTheValue);
    }

    /// <summary>
    /// The cell a value is <i>meant</i> for ‑‑ its own box's cell when it has one,
    /// else the cell its caption's anchor holds.
    /// </summary>
    public static SheetFormatCells.Cell? Holding(IReadOnlyList<SheetFormatCells.Cell> cells, double[] box, double[] anchor)
        => Seating(cells, box, anchor) ?? HoldingTheAnchor(cells, anchor).FirstOrDefault();

    /// <summary>
    /// The bounds are inclusive, so an anchor lying on a shared wall is held by both cells, and the
    /// smaller one comes first.
    /// </summary>
    private static List<SheetFormatCells.Cell> HoldingTheAnchor(IReadOnlyList<SheetFormatCells.Cell> cells, double[] anchor)
    {
        // An anchor is [x, y]; with fewer values no cell holds it, and an empty list makes Seating
        // and Holding return null.
        if (anchor is not { Length: >= 2 }) return [];

        // Every cell that holds the anchor, smallest first.
        return cells
            .Where(cell => anchor[0] >= cell.Left && anchor[0] <= cell.Right
                        && anchor[1] >= cell.Bottom && anchor[1] <= cell.Top)
            .OrderBy(cell => cell.Area)
            .ToList();
    }

    /// <summary>
    /// Whether the value's own rows are its cell's rows, within
    /// <see cref="WallPadMetres"/> above and below.
    /// </summary>
    public static bool StandsInItsRows(double[] box, SheetFormatCells.Cell cell)
        => box[1] >= cell.Bottom - WallPadMetres && box[3] <= cell.Top + WallPadMetres;

    /// <summary>
    /// A box of zero or negative height has no share in any cell, which avoids dividing by zero.
    /// </summary>
    private static double HeightShareIn(double[] box, SheetFormatCells.Cell cell)
    {
        var height = box[3] - box[1];
        return height <= 0
            ? 0
            : Math.Max(0, Math.Min(box[3], cell.Top) - Math.Max(box[1], cell.Bottom)) / height;
    }

    /// <summary>Whether a measured box runs past the cell it was seated in ‑‑ a layout the rules do not contain.</summary>
    public static bool Crosses(double[] box, SheetFormatCells.Cell cell)
        => box[0] < cell.Left || box[2] > cell.Right || !StandsInItsRows(box, cell);

    /// <summary>By how much a measured box runs past the cell's walls now, less the pads the walls asked to leave.</summary>
    public static double Overrun(double[] box, SheetFormatCells.Cell cell)
        => Math.Max(0, Math.Max(Math.Max(cell.Left + WallPadMetres - box[0], box[2] - (cell.Right - WallPadMetres)),
            Math.Max(cell.Bottom - WallPadMetres - box[1], box[3] - (cell.Top + WallPadMetres))));

    /// <summary>The longest line that fits across a cell between its walls and their pads.</summary>
    public static double UsableWidth(SheetFormatCells.Cell cell)
        => Math.Max(0, cell.Width - SmallestRuledCell);

    /// <summary>The most lines that fit up a cell between its walls and their pads.</summary>
    public static double UsableHeight(SheetFormatCells.Cell cell)
        => Math.Max(0, cell.Height - SmallestRuledCell);

    /// <summary>
    /// The text says values were fitted against neighbouring text, so it is only meant for the
    /// paths that return no cells.
    /// </summary>
    private static string GridUnreadable(string fault)
        => "title block: its cell walls could not be measured (" + fault + ") — " +
           "values were fitted against the neighbouring text they strike instead of against the cell they belong in";
}
