using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

public sealed partial record FormatRuling
{
    /// <summary>Indices of a box's sides: left, bottom, right, top.</summary>
    private const int Left = 0, Bottom = 1, Right = 2, Top = 3;

    /// <summary>
    /// The least share of the framed area the field has to hold for the ruling to count. A cell
    /// that one stray mark falls into must not read as the field.
    /// </summary>
    private const double LeastShareOfTheFramedPaperTheFieldHolds = 0.6;

    /// <summary>The format's own ruling, read from the sheet's format rules; null where they rule no frame.</summary>
    public static FormatRuling? Of(DdmSheet sheet)
    {
        return Of(sheet.FormatRulesM, sheet.WidthM, sheet.HeightM);
    }

    /// <summary>The format's own ruling from the given lines, on paper of the given size.</summary>
    public static FormatRuling? Of(IReadOnlyList<double[]>? lines, double? width, double? height)
    {
        // Without lines or a positive paper size there is nothing to rule.
        if (lines is not { Count: > 0 } || width is not > 0 || height is not > 0)
        {
            return null;
        }

        var paper = new[] { 0.0, 0.0, width.Value, height.Value };
        var linesHere = RuleLine.Of(lines, paper, true);
        var straights = RuleLine.Of(lines, paper, false);
        // Vertical rules give column edges and horizontal ones give row edges. For example,
        // vertical rules at 0.01 and 0.41 on paper 0.42 wide, plus the two open edges, give
        // positions 0, 0.01, 0.41 and 0.42, so three columns.
        var columns = new Grid(Edges(straights, paper[Right]), Edges(linesHere, paper[Top]), paper);
        var field = columns.Field();
        // A field that reaches the paper's edge has no frame around it.
        if (field is null)
        {
            // The field's area touches the paper's edge, so nothing frames it.
            return null;
        }

        // The border starts from the field's box and is run outwards, so it always encloses the
        // field.
        var box = columns.BoxOf(field);
        var border = Extended(box, linesHere, straights);

        // A field too small against the framed area is not the ruling's field.
        if (columns.AreaOf(field) < LeastShareOfTheFramedPaperTheFieldHolds * columns.AreaOf(columns.Framed()))
        {
            return null;
        }

        // Kept-out areas are the bands between the border and the field, followed by every block
        // of non-field cells inside the field's box.
        var keptOut = BandsBetween(border, box).Concat(columns.BlocksInside(box, field)).ToList();
        return new FormatRuling(border, box, keptOut, width.Value, height.Value);
    }

    /// <summary>The areas the frame does not hold at all: outside the border, plus every block.</summary>
    public IReadOnlyList<double[]> KeepOuts =>
        OutsideTheBorder().Concat(Blocks).ToList();

    /// <summary>The same ruling in fractions of its paper.</summary>
    public FormatRuling Normalized() =>
        new(Scaled(Border), Scaled(Field), Blocks.Select(Scaled).ToList(), 1, 1);

    /// <summary>
    /// The bounds of the block the given box overlaps most, joined with the blocks it runs on
    /// from; null where the box overlaps no block.
    /// </summary>
    public double[]? RuledBoxAround(double[] box) =>
        Blocks
            .Where(block => OverlapArea(block, box) > 0)
            .OrderByDescending(block => OverlapArea(block, box))
            .FirstOrDefault() is { } block
            ? BoundsOf(BlocksJoinedTo(block))
            : null;

    /// <summary>The block and every block within the field it abuts, directly or through others.</summary>
    private List<double[]> BlocksJoinedTo(double[] seed)
    {
        var joined = new List<double[]> { seed };

        // Only a block inside the field is joined to others.
        if (!Encloses(Field, seed))
        {
            return joined;
        }

        // Joining is transitive. Each loop adds every contained block that abuts the set so far,
        // and it stops once a round adds none. Reference equality on the arrays keeps each block
        // from being added twice.
        var contained = Blocks.Where(block => Encloses(Field, block)).ToList();
        List<double[]> more;
        while ((more = contained
            .Where(block => !joined.Contains(block) && joined.Any(part => Abut(part, block)))
            .ToList()).Count > 0)
        {
            joined.AddRange(more);
        }

        return joined;
    }

    /// <summary>The paper outside the border, as up to four bands.</summary>
    private IEnumerable<double[]> OutsideTheBorder() => new[]
    {
        new[] { 0, 0, Border[Left], Height },
        new[] { Border[Right], 0, Width, Height },
        new[] { Border[Left], 0, Border[Right], Border[Bottom] },
        new[] { Border[Left], Border[Top], Border[Right], Height }
    }.Where(HasArea);

    /// <summary>
    /// For example, a left side at 0.021 m on paper 0.42 m wide becomes 0.05.
    /// </summary>
    private double[] Scaled(double[] box) => new[]
    {
        box[Left] / Width, box[Bottom] / Height,
        box[Right] / Width, box[Top] / Height
    };

    /// <summary>The bands between the border and the field.</summary>
    private static IEnumerable<double[]> BandsBetween(double[] border, double[] @field) => new[]
    {
        new[] { border[Left], border[Bottom], border[Right], @field[Bottom] },
        new[] { border[Left], @field[Top], border[Right], border[Top] },
        new[] { border[Left], @field[Bottom], @field[Left], @field[Top] },
        new[] { @field[Right], @field[Bottom], border[Right], @field[Top] }
    }.Where(HasArea);

    /// <summary>The grid's edge lines, with an open edge added at either end the lines do not already reach.</summary>
    private static IReadOnlyList<RuleLine> Edges(IReadOnlyList<RuleLine> lines, double paperEnd)
    {
        var edges = new List<RuleLine>(lines);
        // A null entry stands for an edge nothing draws. The grid places it at 0 or at the paper's
        // end, and never treats it as a drawn rule.
        if (edges.Count == 0 || edges[0] is { At: > ToleranceMetres })
        {
            edges.Insert(0, null!);
        }

        // If the list was empty, the first insert has just made it a single null, so the last
        // entry is null and a closing open edge is added too.
        var last = edges[^1];
        if (last is null || last.At < paperEnd - ToleranceMetres)
        {
            edges.Add(null!);
        }

        return edges;
    }

    /// <summary>
    /// Runs each side of the field out to the farthest line that, with the lines through the
    /// neighbouring sides, still closes a box; stops once a pass moves no side.
    /// </summary>
    private static double[] Extended(double[] field, IReadOnlyList<RuleLine> horizontal, IReadOnlyList<RuleLine> vertical)
    {
        var border = (double[])field.Clone();

        // The pass count is capped, so the border may stop short of a fixpoint. Each pass can only
        // move sides outwards.
        for (var pass = 0; pass < MostExtensionPasses; pass++)
        {
            var was = (double[])border.Clone();
            // Each side takes the farthest line that is still closed off by the lines through both
            // neighbouring sides. The sides are set in turn, so top, left and right already use
            // the new bottom within the same pass.
            border[Bottom] = horizontal
                .Where(line => line.At <= border[Bottom] + ToleranceMetres &&
                               line.Spans(border[Left], border[Right]) &&
                               (RuleLine.Through(vertical, border[Left])?.Spans(line.At, border[Top]) ?? false) &&
                               (RuleLine.Through(vertical, border[Right])?.Spans(line.At, border[Top]) ?? false))
                .Select(line => line.At).DefaultIfEmpty(border[Bottom]).Min();
            border[Top] = horizontal
                .Where(line => line.At >= border[Top] - ToleranceMetres &&
                               line.Spans(border[Left], border[Right]) &&
                               (RuleLine.Through(vertical, border[Left])?.Spans(border[Bottom], line.At) ?? false) &&
                               (RuleLine.Through(vertical, border[Right])?.Spans(border[Bottom], line.At) ?? false))
                .Select(line => line.At).DefaultIfEmpty(border[Top]).Max();
            border[Left] = vertical
                .Where(line => line.At <= border[Left] + ToleranceMetres &&
                               line.Spans(border[Bottom], border[Top]) &&
                               (RuleLine.Through(horizontal, border[Bottom])?.Spans(line.At, border[Right]) ?? false) &&
                               (RuleLine.Through(horizontal, border[Top])?.Spans(line.At, border[Right]) ?? false))
                .Select(line => line.At).DefaultIfEmpty(border[Left]).Min();
            border[Right] = vertical
                .Where(line => line.At >= border[Right] - ToleranceMetres &&
                               line.Spans(border[Bottom], border[Top]) &&
                               (RuleLine.Through(horizontal, border[Bottom])?.Spans(border[Left], line.At) ?? false) &&
                               (RuleLine.Through(horizontal, border[Top])?.Spans(border[Left], line.At) ?? false))
                .Select(line => line.At).DefaultIfEmpty(border[Right]).Max();
            // Exact comparison is enough here, because an unmoved side is given back its own
            // unchanged value.
            if (border.SequenceEqual(was))
            {
                break;
            }
        }

        return border;
    }

    private static bool HasArea(double[] box) =>
        box[Right] - box[Left] > ToleranceMetres && box[Top] - box[Bottom] > ToleranceMetres;

    private static double[] BoundsOf(IReadOnlyList<double[]> boxes) => new[]
    {
        boxes.Min(box => box[Left]), boxes.Min(box => box[Bottom]),
        boxes.Max(box => box[Right]), boxes.Max(box => box[Top])
    };

    private static bool Encloses(double[] outer, double[] inner) =>
        inner[Left] >= outer[Left] - ToleranceMetres && inner[Bottom] >= outer[Bottom] - ToleranceMetres &&
        inner[Right] <= outer[Right] + ToleranceMetres && inner[Top] <= outer[Top] + ToleranceMetres;

    /// <summary>
    /// Two boxes abut when they share a stretch longer than the tolerance along one axis, while
    /// their gap on the other axis is at most the tolerance. A touch at a single corner does not
    /// count.
    /// </summary>
    private static bool Abut(double[] a, double[] b) =>
        (Spanned(a, b, 0) > ToleranceMetres && Gap(a, b, 1) <= ToleranceMetres) ||
        (Spanned(a, b, 1) > ToleranceMetres && Gap(a, b, 0) <= ToleranceMetres);

    /// <summary>
    /// Index 0 is x and index 1 is y, so low + 2 is the matching far side. A positive result is the
    /// length the two boxes share.
    /// </summary>
    private static double Spanned(double[] a, double[] b, int low) =>
        Math.Min(a[low + 2], b[low + 2]) - Math.Max(a[low], b[low]);

    /// <summary>
    /// The result is negative where the boxes overlap, so overlapping boxes also pass the gap test.
    /// </summary>
    private static double Gap(double[] a, double[] b, int low) =>
        Math.Max(a[low], b[low]) - Math.Min(a[low + 2], b[low + 2]);

    private static double OverlapArea(double[] a, double[] b) =>
        Math.Max(0, Math.Min(a[Right], b[Right]) - Math.Max(a[Left], b[Left])) *
        Math.Max(0, Math.Min(a[Top], b[Top]) - Math.Max(a[Bottom], b[Bottom]));

    /// <summary>A drawn stretch along a line.</summary>
    private sealed record Run(double From, double To);

    /// <summary>One drawn line of the format: where it lies, and the runs along it that are drawn.</summary>
    private sealed record RuleLine(double At, IReadOnlyList<Run> Runs)
    {
        /// <summary>Whether the drawn runs hold the whole of the stretch given.</summary>
        public bool Spans(double from, double to) =>
            Runs.Any(run => run.From <= from + ToleranceMetres && run.To >= to - ToleranceMetres);

        /// <summary>The line meeting the given across-position, where one is drawn.</summary>
        public static RuleLine? Through(IReadOnlyList<RuleLine> lines, double at) =>
            lines.FirstOrDefault(line => Math.Abs(line.At - at) <= ToleranceMetres);

        /// <summary>The format's own rules by direction, collinear ones joined: a line drawn in pieces is one line.</summary>
        public static IReadOnlyList<RuleLine> Of(IReadOnlyList<double[]> drawn, double[] paper, bool horizontal)
        {
            var across = horizontal ? 1 : 0;
            var along = horizontal ? 0 : 1;

            // Segments lying within the tolerance of the previous one across are the same line.
            var segments = drawn
                .Where(line => line is { Length: >= 4 } && Math.Abs(line[across] - line[across + 2]) <= ToleranceMetres)
                .Select(line => (At: (line[across] + line[across + 2]) / 2,
                    From: Math.Max(paper[along], Math.Min(line[along], line[along + 2])),
                    To: Math.Min(paper[along + 2], Math.Max(line[along], line[along + 2]))))
                .Where(segment => segment.To - segment.From > ToleranceMetres &&
                                  segment.At >= paper[across] - ToleranceMetres &&
                                  segment.At <= paper[across + 2] + ToleranceMetres)
                .OrderBy(segment => segment.At).ToList();
            var groups = new List<List<(double At, double From, double To)>>();
            foreach (var segment in segments)
            {
                // Grouping compares each segment with the last one added, not with the group's
                // first. A slow drift can therefore chain segments wider apart than the tolerance
                // into one line.
                if (groups.Count == 0 || segment.At - groups[^1][^1].At > ToleranceMetres)
                {
                    groups.Add([]);
                }

                groups[^1].Add(segment);
            }

            return groups.Select(group => Merged(group)).ToList();
        }

        /// <summary>One line from its collinear segments, overlapping or touching runs joined.</summary>
        private static RuleLine Merged(IReadOnlyList<(double At, double From, double To)> group)
        {
            var runs = new List<Run>();
            foreach (var segment in group.OrderBy(segment => segment.From))
            {
                // Runs are sorted by start, so a gap no wider than the tolerance joins a piece
                // onto the run before it.
                if (runs.Count > 0 && segment.From <= runs[^1].To + ToleranceMetres)
                {
                    runs[^1] = runs[^1] with { To = Math.Max(runs[^1].To, segment.To) };
                }
                else
                {
                    runs.Add(new Run(segment.From, segment.To));
                }
            }

            // The line lies at the average position of its pieces.
            return new RuleLine(group.Average(segment => segment.At), runs);
        }
    }

    /// <summary>
    /// The cells the drawn rules cut the paper into, joined into areas wherever no drawn rule
    /// divides them. An edge nothing draws stands at the paper's own edge.
    /// </summary>
    private sealed class Grid
    {
        private readonly IReadOnlyList<RuleLine?> _columnEdges;
        private readonly IReadOnlyList<RuleLine?> _rowEdges;
        private readonly double[] _xs, _ys;
        private readonly int[] _parent;

        public Grid(IReadOnlyList<RuleLine?> columnEdges, IReadOnlyList<RuleLine?> rowEdges, double[] paper)
        {
            _columnEdges = columnEdges;
            _rowEdges = rowEdges;
            _xs = Positions(columnEdges, paper[Right]);
            _ys = Positions(rowEdges, paper[Top]);
            // The parent array starts with each cell as its own area before neighbours are joined.
            _parent = Enumerable.Range(0, Math.Max(0, Columns * Rows)).ToArray();
            JoinOpenNeighbours();
        }

        private int Columns => _xs.Length - 1;
        private int Rows => _ys.Length - 1;

        private static double[] Positions(IReadOnlyList<RuleLine?> edges, double paperEnd) =>
            edges.Select((edge, index) => edge?.At ?? (index == 0 ? 0.0 : paperEnd)).ToArray();

        /// <summary>Neighbouring cells not divided by a drawn rule between them join one area.</summary>
        private void JoinOpenNeighbours()
        {
            for (var column = 0; column < Columns; column++)
            {
                for (var row = 0; row < Rows; row++)
                {
                    // Neighbouring cells join unless a drawn rule covers the whole shared side
                    // between them. A rule broken partway along leaves the cells as one area.
                    if (column + 1 < Columns && _columnEdges[column + 1]?.Spans(_ys[row], _ys[row + 1]) != true)
                    {
                        Join(Cell(column, row), Cell(column + 1, row));
                    }

                    if (row + 1 < Rows && _rowEdges[row + 1]?.Spans(_xs[column], _xs[column + 1]) != true)
                    {
                        Join(Cell(column, row), Cell(column, row + 1));
                    }
                }
            }
        }

        /// <summary>
        /// The ruling's field area: the area holding the paper's own middle; null where it
        /// reaches a cell at the edge of the paper.
        /// </summary>
        public IReadOnlySet<int>? Field()
        {
            if (Columns < 1 || Rows < 1)
            {
                return null;
            }

            // The middle of the paper picks the field's area. The clamp keeps a point on the last
            // edge inside the last cell rather than past it.
            var middle = Root(Cell(Index(_xs, (_xs[0] + _xs[^1]) / 2), Index(_ys, (_ys[0] + _ys[^1]) / 2)));
            var open = Enumerable.Range(0, Columns * Rows).Where(cell => Root(cell) == middle).ToHashSet();
            // Any field cell in the outer ring of cells means the middle's area leaks out to the
            // paper's edge, so it is not framed.
            return open.Any(TouchesThePaperEdge) ? null : open.ToReadOnlySet();
        }

        private static int Index(double[] edges, double at) =>
            Math.Clamp(Array.FindLastIndex(edges, edge => edge <= at), 0, edges.Length - 2);

        /// <summary>The frame's cells: every cell of an area the paper's own edge does not join.</summary>
        public IEnumerable<int> Framed()
        {
            // Every area that has a cell on the paper's edge is open. All remaining cells are
            // framed.
            var open = Enumerable.Range(0, Columns * Rows).Where(TouchesThePaperEdge).Select(Root).ToHashSet();
            return Enumerable.Range(0, Columns * Rows).Where(cell => !open.Contains(Root(cell)));
        }

        public double AreaOf(IEnumerable<int> cells) =>
            cells.Sum(cell => (_xs[ColumnOf(cell) + 1] - _xs[ColumnOf(cell)]) * (_ys[RowOf(cell) + 1] - _ys[RowOf(cell)]));

        public double[] BoxOf(IReadOnlyCollection<int> cells) => new[]
        {
            cells.Min(cell => _xs[ColumnOf(cell)]), cells.Min(cell => _ys[RowOf(cell)]),
            cells.Max(cell => _xs[ColumnOf(cell) + 1]), cells.Max(cell => _ys[RowOf(cell) + 1])
        };

        /// <summary>
        /// The cells inside the box but outside the field, each connected group of them packed
        /// into boxes.
        /// </summary>
        public IEnumerable<double[]> BlocksInside(double[] box, IReadOnlySet<int> field)
        {
            var inside = Enumerable.Range(0, Columns * Rows).Where(cell => !field.Contains(cell) && Within(cell, box)).ToHashSet();
            var seen = new HashSet<int>();
            // The cells are walked in index order, and each unseen cell starts a breadth-first
            // flood limited to the inside cells. Each connected group is tiled separately.
            foreach (var first in inside.OrderBy(cell => cell))
            {
                if (!seen.Add(first))
                {
                    continue;
                }

                var part = new List<int> { first };
                var frontier = new Queue<int>(part);
                while (frontier.Count > 0)
                {
                    foreach (var next in Neighbours(frontier.Dequeue()).Where(next => inside.Contains(next) && seen.Add(next)))
                    {
                        part.Add(next);
                        frontier.Enqueue(next);
                    }
                }

                foreach (var tile in Tiles(part))
                {
                    yield return tile;
                }
            }
        }

        /// <summary>
        /// The cells packed into boxes: runs of cells in a row, stacked for as long as the next
        /// row holds the same run.
        /// </summary>
        private IEnumerable<double[]> Tiles(IReadOnlyCollection<int> cells)
        {
            var open = new Dictionary<(int First, int Last), (int First, int Bottom)>();
            foreach (var row in cells.GroupBy(RowOf).OrderBy(row => row.Key))
            {
                foreach (var (rowIndex, first, last) in RunsIn(row.Key, row.Select(ColumnOf)))
                {
                    // A run extends the tile below it only when the same first and last columns
                    // were open in the row just beneath. Otherwise any earlier tile with those
                    // columns is finished first.
                    if (open.TryGetValue((first, last), out var below) && below.Bottom == rowIndex - 1)
                    {
                        open[(first, last)] = below with { Bottom = rowIndex };
                    }
                    else
                    {
                        if (open.Remove((first, last), out var finished))
                        {
                            yield return TileOf(first, last, finished);
                        }

                        open[(first, last)] = (rowIndex, rowIndex);
                    }
                }
            }

            // Tiles still open after the last row are finished here.
            foreach (var ((first, last), rows) in open)
            {
                yield return TileOf(first, last, rows);
            }
        }

        private static IEnumerable<(int Row, int First, int Last)> RunsIn(int row, IEnumerable<int> columns)
        {
            var sorted = columns.OrderBy(column => column).ToList();
            // The row group holds at least one cell, so the first column always exists.
            var first = sorted[0];
            for (var index = 1; index <= sorted.Count; index++)
            {
                if (index >= sorted.Count || sorted[index] != sorted[index - 1] + 1)
                {
                    yield return (row, first, sorted[index - 1]);
                    if (index < sorted.Count)
                    {
                        first = sorted[index];
                    }
                }
            }
        }

        private double[] TileOf(int first, int last, (int First, int Bottom) rows) =>
            new[] { _xs[first], _ys[rows.First], _xs[last + 1], _ys[rows.Bottom + 1] };

        private IEnumerable<int> Neighbours(int cell)
        {
            var row = RowOf(cell);
            var column = ColumnOf(cell);
            if (column > 0)
            {
                yield return Cell(column - 1, row);
            }

            if (column + 1 < Columns)
            {
                yield return Cell(column + 1, row);
            }

            if (row > 0)
            {
                yield return Cell(column, row - 1);
            }

            if (row + 1 < Rows)
            {
                yield return Cell(column, row + 1);
            }
        }

        /// <summary>
        /// Containment allows the tolerance on every side, so a cell flush with the box still
        /// counts as within it.
        /// </summary>
        private bool Within(int cell, double[] box) =>
            _xs[ColumnOf(cell)] >= box[Left] - ToleranceMetres && _xs[ColumnOf(cell) + 1] <= box[Right] + ToleranceMetres &&
            _ys[RowOf(cell)] >= box[Bottom] - ToleranceMetres && _ys[RowOf(cell) + 1] <= box[Top] + ToleranceMetres;

        private bool TouchesThePaperEdge(int cell) =>
            ColumnOf(cell) == 0 || ColumnOf(cell) == Columns - 1 || RowOf(cell) == 0 || RowOf(cell) == Rows - 1;

        /// <summary>
        /// Cells are numbered row by row. For example, with 3 columns, cell 7 is column 1, row 2.
        /// </summary>
        private int Cell(int column, int row) => row * Columns + column;
        private int ColumnOf(int cell) => cell % Columns;
        private int RowOf(int cell) => cell / Columns;

        private int Root(int cell)
        {
            while (_parent[cell] != cell)
            {
                // Path halving points each visited cell at its grandparent, which keeps later
                // lookups short.
                _parent[cell] = _parent[_parent[cell]];
                cell = _parent[cell];
            }

            return cell;
        }

        private void Join(int a, int b)
        {
            var (ra, rb) = (Root(a), Root(b));
            if (ra != rb)
            {
                _parent[rb] = ra;
            }
        }
    }
}
