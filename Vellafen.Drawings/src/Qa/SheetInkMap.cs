namespace Vellafen.Drawings.Qa;

/// <summary>
/// Where the ink sits on a sheet, measured as the fraction of inky pixels in each cell of a
/// fixed grid laid over the bounding box of what is drawn.
///
/// <para>A whole-sheet ink figure says whether the drawn area is crowded on average; this map
/// asks whether it is about the same everywhere, by reporting each cell, the densest patch and
/// the cells left bare.</para>
///
/// <para>The grid is laid over the drawn content, not the page: dividing the page would count
/// empty paper as part of the field.</para>
/// </summary>
public sealed class SheetInkMap
{
    /// <summary>Columns of the grid.</summary>
    public const int Columns = 8;

    /// <summary>Rows of the grid.</summary>
    public const int Rows = 6;

    /// <summary>
    /// The ink threshold, in 8-bit luminance. Strictly below this counts as drawn.
    ///
    /// <para>Black ink is 0 and paper is near 255, so 128 sits halfway between them.</para>
    /// </summary>
    public const int InkLuma = 128;

    /// <summary>
    /// Anything below this is a pixel the drawing wrote and the renderer did not blank; paper is
    /// near 255, so this bar holds it out while still reaching light gray and anti-aliased strokes.
    /// </summary>
    public const int PaperLuma = 230;

    /// <summary>How many steps the densest-patch window takes across one window's width or height.</summary>
    public const int PatchStepsPerCell = 4;

    /// <param name="drawn">What was measured: the smallest box holding every pixel the renderer did not blank.</param>
    /// <param name="inkFraction">Inky pixels over the area of <paramref name="drawn"/>.</param>
    /// <param name="cells">The sheet's 48 cells, row by row from the top-left.</param>
    /// <param name="densestInk">The inky fraction of the densest window found by <see cref="DensestWindow"/>.</param>
    /// <param name="densestPatch">That window, in pixels.</param>
    private SheetInkMap(
        Region drawn,
        double inkFraction,
        IReadOnlyList<Cell> cells,
        double densestInk,
        Region densestPatch)
    {
        Drawn = drawn;
        InkFraction = inkFraction;
        Cells = cells;
        DensestInk = densestInk;
        DensestPatch = densestPatch;
    }

    /// <summary>The measured drawn box: every pixel the renderer did not blank, in image coordinates.</summary>
    public Region Drawn { get; }

    /// <summary>Inky pixels over the area of <see cref="Drawn"/>; the whole-sheet figure.</summary>
    public double InkFraction { get; }

    /// <summary>The sheet's <see cref="Columns"/> x <see cref="Rows"/> cells, row by row from the top-left.</summary>
    public IReadOnlyList<Cell> Cells { get; }

    /// <summary>The inky fraction of the densest window found by <see cref="DensestWindow"/>.</summary>
    public double DensestInk { get; }

    /// <summary>The densest window, in pixels.</summary>
    public Region DensestPatch { get; }

    /// <summary>Ink in the densest single cell; <c>0</c> when there are no cells.</summary>
    public double DensestCellInk =>
        Cells.Count == 0 ? 0d : Cells.Max(c => c.InkFraction);

    /// <summary>
    /// How far the densest patch sits above the sheet average. <c>1.0</c> is an even sheet;
    /// two is a patch carrying twice the average.
    ///
    /// <para>Zero on a blank sheet: dividing by no ink says nothing about evenness.</para>
    /// </summary>
    public double Concentration =>
        InkFraction <= 0d ? 0d : DensestInk / InkFraction;

    /// <summary>
    /// How many of the cells the renderer drew nothing into.
    /// </summary>
    public int BlankCells => Cells.Count(c => c.InkFraction <= 0d);

    /// <summary>
    /// Share of the grid that is bare.
    /// </summary>
    public double BlankFraction =>
        Cells.Count == 0 ? 0d : (double)BlankCells / Cells.Count;

    /// <summary>
    /// Slides a window over the drawn box and keeps the densest one.
    ///
    /// <para>The grid alone would miss a smear that straddles two cells. The window is the size of
    /// a cell, slid in quarters of it; summing pixels out of a single integral image keeps the scan
    /// far cheaper than the threshold pass that built that image.</para>
    ///
    /// <para>It reports the highest inky <i>fraction</i> of the window's own area; on a tie the
    /// first window found is kept.</para>
    /// </summary>
    /// <param name="inkAbove">The integral image; element <c>[x, y]</c> is the ink in the pixels <c>[0, x) x [0, y)</c>.</param>
    /// <param name="drawn">The bounding box the integral image was built over; the scan does not leave it.</param>
    /// <param name="windowW">The window's width, in pixels.</param>
    /// <param name="windowH">The window's height, in pixels.</param>
    private static (double InkFraction, Region Window) DensestWindow(
        long[,] inkAbove, Region drawn, int windowW, int windowH)
    {
        if (windowW <= 0 || windowH <= 0)
            return (0d, null!);

        // Quarter-cell steps give four window positions across each cell, so a patch straddling
        // two cells is caught within a quarter of a cell of its best fit; the floor of one keeps a
        // window under four pixels wide or tall advancing.
        var stepX = Math.Max(1, windowW / 4);
        var stepY = Math.Max(1, windowH / 4);
        // Taken in 64-bit and held as a double, so the product cannot overflow int and the
        // division below is fractional.
        double windowArea = (long)windowW * windowH;

        var densest = 0d;
        Region? window = null;
        // Windows are inclusive boxes, so the last top allowed is the one whose bottom row is
        // exactly drawn.Bottom; stepping may leave a strip short of a step along the bottom or
        // right edge unvisited.
        for (var top = drawn.Top; top + windowH - 1 <= drawn.Bottom; top += stepY)
        {
            for (var left = drawn.Left; left + windowW - 1 <= drawn.Right; left += stepX)
            {
                var right = left + windowW - 1;
                var bottom = top + windowH - 1;
                var fraction = InkIn(inkAbove, drawn, left, top, right, bottom) / windowArea;
                // Strictly greater, so on a tie the earlier window, higher and then further left,
                // is kept; a window with no ink never replaces the starting zero.
                if (fraction <= densest) continue;

                densest = fraction;
                window = new Region(left, top, right, bottom);
            }
        }

        // When the drawn box is smaller than a window in either direction the loops never run, so
        // the window stays null and the fraction zero.
        return (densest, window!);
    }

    /// <summary>
    /// Inky pixels inside a box, off the integral image anchored at <paramref name="drawn"/>'s corner.
    /// The box is inclusive on both ends, so an <c>n x n</c> region spans <c>(n+1) x (n+1)</c> integral
    /// elements.
    /// </summary>
    private static long InkIn(long[,] inkAbove, Region drawn, int left, int top, int right, int bottom)
    {
        // The integral image is anchored at the drawn box's corner, so image coordinates are
        // shifted into it; the far ends gain one because element [x, y] counts pixels strictly
        // before x and y.
        var x0 = left - drawn.Left;
        var y0 = top - drawn.Top;
        var x1 = right - drawn.Left + 1;
        var y1 = bottom - drawn.Top + 1;
        // Inclusion-exclusion: for a 2 x 2 box at the origin this reads [2,2] - [0,2] - [2,0] +
        // [0,0], and the last three are zero.
        return inkAbove[x1, y1] - inkAbove[x0, y1] - inkAbove[x1, y0] + inkAbove[x0, y0];
    }

    /// <summary>
    /// Measures where the ink sits, or returns <see langword="null"/> when there is nothing to
    /// measure.
    ///
    /// <para>A sheet whose renderer wrote no pixel below <see cref="PaperLuma"/> has no drawn box
    /// and so no honest reading of where the ink sits <i>relatively</i>; the caller is told that
    /// rather than handed an empty grid.</para>
    /// </summary>
    /// <param name="luma">The rendered sheet, one byte per pixel, row-major from the top-left.</param>
    /// <param name="width">The sheet's width, in pixels.</param>
    /// <param name="height">The sheet's height, in pixels.</param>
    public static SheetInkMap? Measure(ReadOnlySpan<byte> luma, int width, int height)
    {
        // The size check is in 64-bit so a large width times height cannot wrap to a small number
        // and let a short buffer through.
        if (width <= 0 || height <= 0 || luma.Length < (long)width * height)
            return null;

        var drawn = DrawnRegion(luma, width, height);
        if (drawn is null)
            return null;

        // An integral image of ink over the drawn box: every cell and every sliding window read
        // their fraction in constant time, where a nested count does for every pixel times every
        // window. Over the drawn box rather than the whole page, so empty paper is not counted.
        var inkAbove = new long[drawn.Width + 1, drawn.Height + 1];
        for (var dy = 0; dy < drawn.Height; dy++)
        {
            for (var dx = 0; dx < drawn.Width; dx++)
            {
                // Two thresholds are in play: the box is found with PaperLuma (230), but only
                // pixels below InkLuma (128) count as ink, so light gray strokes widen the box
                // without adding ink.
                var ink = luma[(drawn.Top + dy) * width + drawn.Left + dx] < InkLuma ? 1 : 0;
                // Each element adds this pixel to the sums left and above and subtracts the
                // overlap counted twice; row and column zero stay zero as the empty border.
                inkAbove[dx + 1, dy + 1] = ink + inkAbove[dx, dy + 1] + inkAbove[dx + 1, dy] - inkAbove[dx, dy];
            }
        }

        var cells = new List<Cell>(Columns * Rows);
        for (var row = 0; row < Rows; row++)
        {
            for (var col = 0; col < Columns; col++)
            {
                var (x0, x1) = Slice(drawn.Left, drawn.Width, col, Columns);
                var (y0, y1) = Slice(drawn.Top, drawn.Height, row, Rows);
                // Slice gives every cell at least one pixel only when the span is at least the
                // division count; with a drawn box narrower than eight or shorter than six some
                // slices end before they start, which this guard turns into a zero cell.
                double area = (long)(x1 - x0 + 1) * (y1 - y0 + 1);
                cells.Add(new Cell(
                    col,
                    row,
                    area <= 0 ? 0d : InkIn(inkAbove, drawn, x0, y0, x1, y1) / area));
            }
        }

        // The window is the integer-floored cell size, so it can be up to a pixel narrower than
        // the cells Slice cuts; the floor of one keeps a tiny drawn box scannable.
        var windowW = Math.Max(1, drawn.Width / Columns);
        var windowH = Math.Max(1, drawn.Height / Rows);
        var (densestInk, densestWindow) = DensestWindow(inkAbove, drawn, windowW, windowH);

        return new SheetInkMap(
            drawn,
            (double)inkAbove[drawn.Width, drawn.Height] / drawn.Area,
            cells,
            densestInk,
            densestWindow);
    }

    /// <summary>
    /// The largest rectangle of cells the renderer drew nothing into, as inclusive column/row spans;
    /// <see langword="null"/> when no cell is bare.
    ///
    /// <para>A block of bare cells, unlike a bare <see cref="Cell"/> here and there, is an empty
    /// stretch of the field, so the audit reports the biggest one.</para>
    /// </summary>
    public Region LargestBlankBlock()
    {
        // Indexed by column then row to match Cell; a cell missing from Cells would read as not
        // blank.
        var blank = new bool[Columns, Rows];
        foreach (var cell in Cells)
            blank[cell.Column, cell.Row] = cell.InkFraction <= 0d;

        Region? largest = null;
        for (var top = 0; top < Rows; top++)
        {
            for (var left = 0; left < Columns; left++)
            {
                for (var bottom = top; bottom < Rows; bottom++)
                {
                    for (var right = left; right < Columns; right++)
                    {
                        if (!AllBlank(blank, left, top, right, bottom))
                            continue;
                        var candidate = new Region(left, top, right, bottom);
                        // Strictly greater keeps the first rectangle found on a tie in area,
                        // scanning from the top-left; the exhaustive scan is affordable because
                        // the grid is only eight by six.
                        if (largest is null || candidate.Area > largest.Area)
                            largest = candidate;
                    }
                }
            }
        }

        // Null when no cell is bare, as the summary says, despite the non-nullable return type.
        return largest!;
    }

    /// <summary>True when every cell of the inclusive rectangle is bare.</summary>
    private static bool AllBlank(bool[,] blank, int left, int top, int right, int bottom)
    {
        for (var row = top; row <= bottom; row++)
        {
            for (var column = left; column <= right; column++)
            {
                if (!blank[column, row])
                    return false;
            }
        }
        return true;
    }

    /// <summary>Cells denser than <paramref name="fraction"/>, inkiest first; the order a finding lists them in.</summary>
    public IReadOnlyList<Cell> CellsDenserThan(double fraction) =>
        Cells.Where(c => c.InkFraction > fraction).OrderByDescending(c => c.InkFraction).ToList();

    /// <summary>True when the densest patch's ink fraction exceeds <paramref name="fraction"/>.</summary>
    /// <param name="fraction">The threshold, e.g. <c>0.15</c> for a 15 % bar.</param>
    public bool HasASmear(double fraction) => DensestInk > fraction;

    /// <summary>One-line English summary suitable for a <c>GateFinding.Summary</c> tail.</summary>
    public string Describe() =>
        $"ink {InkFraction * 100d:0.0}% of the drawn area, densest patch {DensestInk * 100d:0.0}% " +
        $"({Concentration:0.0}x the average), {BlankCells}/{Cells.Count} cells bare";

    /// <summary>The grid as text, row by row, for an authoring report.</summary>
    public string Render() => string.Join(Environment.NewLine, Enumerable.Range(0, Rows).Select(row =>
        string.Concat(Enumerable.Range(0, Columns).Select(column =>
            $"{Cells[row * Columns + column].InkFraction * 100d,7:0.00}"))));

    /// <summary>
    /// The span a one-dimensional run of pixels is cut into so that <paramref name="divisions"/>
    /// cells tile it exactly: the bounding box of a sheet is rarely a multiple of eight and six,
    /// and cutting it by equal widths would leave a sliver of unmeasured edge down the right or
    /// bottom. The integer ends tile with the first cell at <paramref name="origin"/> and the last
    /// ending at <paramref name="origin"/> + <paramref name="span"/> - 1.
    /// </summary>
    private static (int Start, int Last) Slice(int origin, int span, int index, int divisions) =>
        (origin + (int)((long)span * index / divisions),
            origin + (int)((long)span * (index + 1) / divisions) - 1);

    /// <summary>The bounding box of every pixel the renderer did not leave the paper on.</summary>
    private static Region? DrawnRegion(ReadOnlySpan<byte> luma, int width, int height)
    {
        // Starting each bound past its far end means any single non-paper pixel sets all four; if
        // none does, right stays below left and null is returned.
        var left = width;
        var top = height;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // At or above PaperLuma is treated as paper and left out of the box.
                if (luma[y * width + x] >= PaperLuma) continue;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        }

        return right < left || bottom < top ? null : new Region(left, top, right, bottom);
    }

    /// <summary>
    /// One grid cell and the fraction of it the renderer inked.
    /// </summary>
    /// <param name="Column">Zero-based column, left to right.</param>
    /// <param name="Row">Zero-based row, top to bottom.</param>
    /// <param name="InkFraction">Inky pixels over the cell's area; zero on a blank one.</param>
    public sealed record Cell(int Column, int Row, double InkFraction);

    /// <summary>An inclusive rectangle, in image coordinates.</summary>
    /// <param name="Left">Leftmost column.</param>
    /// <param name="Top">Topmost row.</param>
    /// <param name="Right">Rightmost column.</param>
    /// <param name="Bottom">Bottom row.</param>
    public sealed record Region(int Left, int Top, int Right, int Bottom)
    {
        /// <summary>Columns the rectangle covers.</summary>
        public int Width => Right - Left + 1;

        /// <summary>Rows the rectangle covers.</summary>
        public int Height => Bottom - Top + 1;

        /// <summary>The rectangle's area, 64-bit.</summary>
        public long Area => (long)Width * Height;
    }
}
