using System.Globalization;

using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Where a sheet may receive ISO 128-50's first- or third-angle symbol, and a box fitted to hold it.
/// </summary>
/// <remarks>
/// <para>
/// The site is searched beside the title block that meets the sheet frame's lower-right corner: first
/// an open corner left of the block above a lower block, then a box one row high beside or above it.
/// A site is refused when the format's own lines cross it, when text already sits in it, or when it is
/// too small for a legible symbol.
/// </para>
/// </remarks>
public static class ProjectionSymbolPlacement
{
    /// <summary>
    /// The width of a proposed box per unit of its row height.
    /// </summary>
    private const double BoxWidthPerRowHeight = 2.1176470588235294;

    /// <summary>
    /// Two coordinates within 0.2 mm of each other count as the same; the same margin lets a box's
    /// edge touch a rule without the rule counting as inside it.
    /// </summary>
    private const double Touch = 0.0002;

    /// <summary>
    /// A millimetre figure in a refusal, with the sub-micron tail floating point leaves off.
    /// </summary>
    private const string MillimetreFormat = "0.###";

    /// <summary>
    /// The least share of the sheet's width or height a rule must run to count as frame.
    /// </summary>
    private const double FrameShareOfTheSheet = 0.5;

    /// <summary>
    /// The reason for a sheet whose format carries no title block the frame's corner meets.
    /// </summary>
    private const string NoTitleBlock =
        "the sheet format has no title block standing in the lower-right corner of its frame";

    /// <summary>
    /// The reason when no box fits beside the title block.
    /// </summary>
    private const string NoBox =
        "the title block has no open corner above a lower block, and no box one row high fits "
        + "beside or above it";

    /// <summary>
    /// Where and in what box the symbol belongs, or why this sheet has no place for it.
    /// </summary>
    public static ProjectionSymbolSite Locate(
        IReadOnlyList<FormatLine> lines,
        double sheetWidth,
        double sheetHeight,
        IReadOnlyList<double[]> occupied)
    {
        Rules rules = new(lines, sheetWidth, sheetHeight);
        TitleBlock? block = rules.TitleBlock();
        if (block is null)
        {
            return new ProjectionSymbolSite.Refused(NoTitleBlock);
        }

        // The open corner is preferred; only when none is found is a box one row high tried.
        Rect? rect = rules.CornerAbove(block) ?? rules.RowBesideOrAbove(block);
        if (rect is null)
        {
            return new ProjectionSymbolSite.Refused(NoBox);
        }

        string place =
            $"at {Millimetres(rect.Left)}–{Millimetres(rect.Right)} x "
            + $"{Millimetres(rect.Bottom)}–{Millimetres(rect.Top)} mm";

        // A rule counts only when it reaches past the box's edges into its interior, so the rules
        // a box is bounded by do not refuse it.
        if (rules.Crosses(rect))
        {
            return new ProjectionSymbolSite.Refused(
                "its box " + place + " is crossed by the format's own lines");
        }

        // Occupied entries with fewer than four numbers are ignored; the rest are read as left,
        // bottom, right, top.
        if (occupied.Any(box => box.Length >= 4 && rect.HasInside(box[0], box[1], box[2], box[3])))
        {
            return new ProjectionSymbolSite.Refused("text already sits in its box " + place);
        }

        // The symbol's height that fits this box's width and height must reach 2.5 mm, given here
        // in metres.
        if (ProjectionSymbolShape.HeightIn(rect.Right - rect.Left, rect.Top - rect.Bottom)
            < 0.0025)
        {
            return new ProjectionSymbolSite.Refused(
                "its box " + place + " is too small for a legible symbol");
        }

        // Refusals are checked before a box is returned, so a found box is never crossed by format
        // rules or text.
        return new ProjectionSymbolSite.Found(rules.Closing(rect, block));
    }

    /// <summary>
    /// The invariant culture keeps the decimal point in the refusal the same whatever the machine's
    /// locale.
    /// </summary>
    private static string Millimetres(double metres) =>
        UnitConvert.MetersToMm(metres).ToString(MillimetreFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Two coordinates lie within touching distance of each other.
    /// </summary>
    /// <param name="a">One coordinate, in metres.</param>
    /// <param name="b">The other coordinate, in metres.</param>
    /// <returns>True when the coordinates coincide within the touching tolerance.</returns>
    private static bool Near(double a, double b) => Math.Abs(a - b) <= Touch;

    /// <summary>
    /// A title block the frame's own corner meets: its top, its left side, and the frame rule it
    /// stands on.
    /// </summary>
    private sealed record TitleBlock(double Left, double Bottom, double Right, double Top, double FloorLeft);

    /// <summary>
    /// A proposed box for a symbol.
    /// </summary>
    /// <param name="Left">The left edge, in drawing metres.</param>
    /// <param name="Bottom">The bottom edge, in drawing metres.</param>
    /// <param name="Right">The right edge, in drawing metres.</param>
    /// <param name="Top">The top edge, in drawing metres.</param>
    private sealed record Rect(double Left, double Bottom, double Right, double Top)
    {
        /// <summary>
        /// True when <paramref name="left"/>–<paramref name="right"/> × <paramref name="bottom"/>–
        /// <paramref name="top"/> reaches into this box's interior. Edge contact counts for nothing.
        /// </summary>
        public bool HasInside(double left, double bottom, double right, double top) =>
            left < Right - Touch && right > Left + Touch
            && bottom < Top - Touch && top > Bottom + Touch;
    }

    /// <summary>
    /// The format's lines, sorted by direction and by whether they belong to the frame.
    /// </summary>
    private sealed class Rules
    {
        private readonly IReadOnlyList<FormatLine> _horizontal;
        private readonly IReadOnlyList<FormatLine> _vertical;
        private readonly IReadOnlyList<FormatLine> _lines;
        private readonly IReadOnlyList<FormatLine> _frameVertical;
        private readonly IReadOnlyList<FormatLine> _frameHorizontal;
        private readonly double _bandTop;

        public Rules(IReadOnlyList<FormatLine> lines, double sheetWidth, double sheetHeight)
        {
            _horizontal = lines.Where(line => line.IsHorizontal).ToList();
            _vertical = lines.Where(line => line.IsVertical).ToList();
            _lines = lines;
            // Frame rules are those running at least half the sheet's height or width; shorter
            // ones are treated as the block's inner linework.
            _frameVertical = _vertical.Where(line => line.Length >= FrameShareOfTheSheet * sheetHeight).ToList();
            _frameHorizontal = _horizontal.Where(line => line.Length >= FrameShareOfTheSheet * sheetWidth).ToList();
            // Title blocks are searched only in the lowest four tenths of the sheet, and a box
            // placed above a block must not rise past this line.
            _bandTop = 0.4 * sheetHeight;
        }

        /// <summary>
        /// The title block meeting the frame's lower-right corner: the highest rule below the band top
        /// that ends on a vertical frame rule, from which a block hangs.
        /// </summary>
        public TitleBlock? TitleBlock() =>
            _horizontal
                .Where(rule => rule.Y1 < _bandTop && _frameVertical.Any(frame =>
                    Near(frame.X1, rule.Right) && frame.Bottom - Touch <= rule.Y1
                    && rule.Y1 <= frame.Top + Touch))
                .OrderByDescending(rule => rule.Y1)
                .Select(HangingFrom)
                .FirstOrDefault(block => block is not null);

        /// <summary>
        /// The block topped at <paramref name="topRule"/>, when a side runs down from it to a frame rule
        /// and its top is drawn without a gap.
        /// </summary>
        private TitleBlock? HangingFrom(FormatLine topRule)
        {
            double right = topRule.Right;
            double top = topRule.Y1;
            // The leftmost side dropping from the top to a frame rule wins; the floor must also
            // span from that side to the block's right end.
            var side = _vertical
                .Where(side => Near(side.Top, top) && side.X1 < right - Touch)
                .OrderBy(side => side.X1)
                .Select(side => new
                {
                    Side = side,
                    Floor = _frameHorizontal.FirstOrDefault(floor =>
                        Near(floor.Y1, side.Bottom) && floor.Left <= side.X1 + Touch
                        && floor.Right >= right - Touch),
                })
                .FirstOrDefault(pair => pair.Floor is not null);
            FormatLine? left = side?.Side;
            FormatLine? floor = side?.Floor;
            // A block whose top rule has a gap anywhere between its left side and its right end is
            // not taken as a block.
            if (left is null || floor is null || !Covered(_horizontal, top, left.X1, right, line => line.Y1, Span))
            {
                return null;
            }

            return new TitleBlock(left.X1, left.Bottom, right, top, floor.Left);
        }

        /// <summary>
        /// An open corner left of the block, above a lower block whose top rule ends at the block's
        /// left side and whose own left side is drawn down to the block's bottom.
        /// </summary>
        public Rect? CornerAbove(TitleBlock block) =>
            _horizontal
                .Where(rule => Near(rule.Right, block.Left)
                    && rule.Left < block.Left - Touch
                    && rule.Left >= block.FloorLeft - Touch
                    && rule.Y1 > block.Bottom + Touch
                    && rule.Y1 < block.Top - Touch
                    && Covered(_vertical, rule.Left, block.Bottom, rule.Y1, line => line.X1, Rise))
                .OrderByDescending(rule => rule.Y1)
                .Select(rule => new Rect(rule.Left, rule.Y1, block.Left, block.Top))
                .FirstOrDefault();

        /// <summary>
        /// A box as high as the block's top row, beside the block where the floor reaches, otherwise
        /// above it.
        /// </summary>
        public Rect? RowBesideOrAbove(TitleBlock block)
        {
            // DefaultIfEmpty gives Max a value to return instead of throwing when no rule
            // qualifies.
            double above = _horizontal
                .Where(rule => Near(rule.Left, block.Left)
                    && rule.Y1 > block.Bottom + Touch && rule.Y1 < block.Top - Touch)
                .Select(rule => rule.Y1)
                .DefaultIfEmpty(double.NaN)
                .Max();
            // NaN stands for no inner rule at the block's left side, so no row height can be
            // taken.
            if (double.IsNaN(above))
            {
                return null;
            }

            // The row height is the block's top less the highest rule inside the block starting at
            // its left side.
            double height = block.Top - above;
            // With a row 8.5 mm high, the box is about 18 mm wide.
            double width = height * BoxWidthPerRowHeight;
            // Beside the block only while the box's left edge stays on the floor the block stands
            // on.
            if (block.Left - width >= block.FloorLeft - Touch)
            {
                return new Rect(block.Left - width, above, block.Left, block.Top);
            }

            // The box goes above the block only while it stays below the band top and no wider
            // than the block itself; otherwise there is no box.
            return block.Top + height <= _bandTop + Touch && block.Left + width <= block.Right + Touch
                ? new Rect(block.Left, block.Top, block.Left + width, block.Top + height)
                : null;
        }

        /// <summary>
        /// True where the format's own linework runs through a proposed box.
        /// </summary>
        public bool Crosses(Rect rect) => _lines.Any(rule =>
            rect.HasInside(rule.Left, rule.Bottom, rule.Right, rule.Top));

        /// <summary>
        /// The proposed box's edges still to draw, and the first rule covering an edge that is not
        /// frame.
        /// </summary>
        public ProjectionSymbolBox Closing(Rect rect, TitleBlock block)
        {
            FormatLine top = FormatLine.Horizontal(rect.Top, rect.Left, rect.Right);
            FormatLine left = FormatLine.Vertical(rect.Left, rect.Bottom, rect.Top);
            FormatLine bottom = FormatLine.Horizontal(rect.Bottom, rect.Left, rect.Right);
            FormatLine right = FormatLine.Vertical(rect.Right, rect.Bottom, rect.Top);

            // Only edges the format does not already cover end to end are kept, so an empty list
            // means the box is fully drawn already.
            IReadOnlyList<FormatLine> drawn = new[] { top, left, bottom, right }
                .Where(edge => !IsDrawn(edge)).ToList();
            // Edges are tried right, left, bottom, top, so the first rule reported favours one
            // running over the box's right edge; rules of the frame the block stands in are passed
            // over.
            FormatLine? closing = new[] { right, left, bottom, top }
                .SelectMany(Covering).FirstOrDefault(rule => !IsFrame(rule, block));
            return new ProjectionSymbolBox(
                rect.Left, rect.Bottom, rect.Right, rect.Top, drawn, closing);
        }

        /// <summary>
        /// True where the format's own rules already cover this edge without a gap.
        /// </summary>
        private bool IsDrawn(FormatLine edge) => edge.IsHorizontal
            ? Covered(_horizontal, edge.Y1, edge.Left, edge.Right, line => line.Y1, Span)
            : Covered(_vertical, edge.X1, edge.Bottom, edge.Top, line => line.X1, Rise);

        /// <summary>
        /// The rules that each on their own run over the whole of an edge.
        /// </summary>
        private IEnumerable<FormatLine> Covering(FormatLine edge) => edge.IsHorizontal
            ? _horizontal.Where(rule =>
                Near(rule.Y1, edge.Y1) && rule.Left <= edge.Left + Touch && rule.Right >= edge.Right - Touch)
            : _vertical.Where(rule =>
                Near(rule.X1, edge.X1) && rule.Bottom <= edge.Bottom + Touch && rule.Top >= edge.Top - Touch);

        /// <summary>
        /// True where a rule is part of the frame the block stands in: a horizontal frame rule along
        /// the block's bottom, or a vertical frame rule at the block's right or at its floor's left.
        /// </summary>
        private bool IsFrame(FormatLine rule, TitleBlock block) => rule.IsVertical
            ? _frameVertical.Contains(rule)
              && (Near(rule.X1, block.Right) || Near(rule.X1, block.FloorLeft))
            : _frameHorizontal.Contains(rule) && Near(rule.Y1, block.Bottom);

        private static (double Low, double High) Span(FormatLine line) => (line.Left, line.Right);

        private static (double Low, double High) Rise(FormatLine line) => (line.Bottom, line.Top);

        /// <summary>
        /// True where <paramref name="lines"/> land on <paramref name="at"/> and, beginning at
        /// <paramref name="from"/>, reach <paramref name="to"/> without opening a gap.
        /// </summary>
        private static bool Covered(
            IEnumerable<FormatLine> lines,
            double at,
            double from,
            double to,
            Func<FormatLine, double> position,
            Func<FormatLine, (double Low, double High)> extent)
        {
            double reached = from;
            foreach ((double low, double high) in lines
                .Where(line => Near(position(line), at))
                .Select(extent)
                .OrderBy(piece => piece.Low))
            {
                // Pieces are taken lowest first, so a piece starting past what has been reached
                // means no later piece can close the gap either.
                if (low > reached + Touch)
                {
                    break;
                }

                // Max keeps a short piece lying wholly inside an earlier, longer one from pulling
                // the reach back.
                reached = Math.Max(reached, high);
                if (reached >= to - Touch)
                {
                    return true;
                }
            }

            // A run that ends without reaching to-Touch leaves a gap at its end; an empty set of
            // lines reaches only from, so it holds only when from is already within Touch of to.
            return reached >= to - Touch;
        }
    }
}

/// <summary>
/// A characteristic circle in sheet coordinates.
/// </summary>
public sealed record SymbolCircle(double X, double Y, double Radius);
