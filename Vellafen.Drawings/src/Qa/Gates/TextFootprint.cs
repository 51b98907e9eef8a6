using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Qa.Gates;

/// <summary>
/// A piece of drawn text as a rectangle on the sheet: its centre, the unit direction it reads along, and its half width and half height.
/// Angle convention: anticlockwise, in the sheet frame.
/// </summary>
public readonly record struct TextFootprint(double CentreX, double CentreY, double UX, double UY, double HalfWidth, double HalfHeight)
{
    /// <summary>A text's cell height per unit of character height, where no box height was told.</summary>
    public const double CellHeightPerCharHeight = 1.27;

    /// <summary>How far a text's baseline sits above its cell's bottom, per unit of character height.</summary>
    public const double BaselinePerCharHeight = 0.264;

    private const double SquareToleranceRad = Math.PI / 180;

    /// <summary>A rectangle square to the sheet that covers the given box.</summary>
    public static TextFootprint Of(SheetBox box) => new((box.MinX + box.MaxX) / 2, (box.MinY + box.MaxY) / 2, 1, 0, box.Width / 2, box.Height / 2);

    /// <summary>The least rectangle that holds every cell of a text's footprint on the sheet.</summary>
    public static SheetBox BoundsOf(IReadOnlyList<TextFootprint> cells)
        => new(cells.Min(cell => cell.Bounds.MinX), cells.Min(cell => cell.Bounds.MinY), cells.Max(cell => cell.Bounds.MaxX), cells.Max(cell => cell.Bounds.MaxY));

    /// <summary>The cells of a text from its display data, or its box square to the sheet where those cannot all be built.</summary>
    public static IReadOnlyList<TextFootprint> Cells(SheetBox box, DdmDisplayData display)
        => CellsOf(display) ?? new[] { Of(box) };

    /// <summary>The height of a text's cell: the box height where one was told, otherwise the character height scaled.</summary>
    public static double CellHeight(double charHeight, double boxHeight)
        => boxHeight > 0 ? boxHeight : charHeight * CellHeightPerCharHeight;

    /// <summary>How far above the cell's bottom the ink starts: the baseline's height for a text with no box height told and no glyph that reaches below the baseline, otherwise zero.</summary>
    public static double InkFloor(string text, double charHeight, double boxHeight)
        => !(boxHeight > 0) && text != null && text.IndexOfAny(GlyphsBelowTheBaseline) < 0 ? charHeight * BaselinePerCharHeight : 0;

    /// <summary>A text at its own angle, placed from its reference position, for a cell whose height has been resolved - <see cref="CellHeight"/> does it for a height no box was told; the ink below <paramref name="inkFloor"/> is left out.
    /// A text square to the sheet gets its bounds. Null where the text has no width or height to stand.</summary>
    public static TextFootprint? Cell(double x, double y, double angle, double width, double cellHeight, int reference, double inkFloor = 0)
    {
        // A reference position LocalOrigin cannot place, a zero width, or ink floor at or above
        // the cell height leaves nothing to stand, so no cell is made.
        if (width <= 0 || cellHeight <= inkFloor || TextReferencePositions.LocalOrigin(reference, width, cellHeight) is not ({ } ox, { } oy))
            return null;

        var (cos, sin) = (Math.Cos(angle), Math.Sin(angle));
        // The centre sits halfway between the ink floor and the cell's top, so the dropped strip
        // below the ink moves the centre up by half its height.
        var (cx, cy) = (ox + width / 2, oy + (inkFloor + cellHeight) / 2);
        // The local centre is turned by the text's angle before adding the reference point: at
        // angle 0 a 10 wide, 2 high cell with origin (0, 0) centres at (x + 5, y + 1).
        var footprint = new TextFootprint(x + (cx * cos) - (cy * sin), y + (cx * sin) + (cy * cos), cos, sin, width / 2, (cellHeight - inkFloor) / 2);
        // Within a degree of a quarter turn the text is replaced by its bounds, which makes UY
        // exactly 0, so OverlapArea can take the cheaper box path.
        return SquareToTheSheet(angle) ? Of(footprint.Bounds) : footprint;
    }

    // Axis-aligned on the sheet.
    public bool IsSquareToTheSheet => this.UY == 0;

    /// <summary>The sheet box the rectangle's four corners cover.</summary>
    public SheetBox Bounds
    {
        get
        {
            var corners = Corners();
            return new SheetBox(
                corners.Min(corner => corner.X),
                corners.Min(corner => corner.Y),
                corners.Max(corner => corner.X),
                corners.Max(corner => corner.Y));
        }
    }

    public double Area => 4 * this.HalfWidth * this.HalfHeight;

    /// <summary>The same rectangle at another place.</summary>
    public TextFootprint Moved(double dx, double dy) => this with { CentreX = this.CentreX + dx, CentreY = this.CentreY + dy };

    /// <summary>Whether the two rectangles overlap by more than <paramref name="tolerance"/> along every axis: the separating-axis test, which is exact for two rectangles whichever way either is turned.</summary>
    public bool Intersects(TextFootprint other, double tolerance)
    {
        foreach (var axis in Axes(other))
        {
            // A gap, or an overlap no greater than the tolerance, on any one axis separates the
            // rectangles; touching edges therefore never count as intersecting.
            if (Overlap(Project(axis), other.Project(axis)) <= tolerance)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The area two rectangles share: the shared box where both are square to the sheet, and the corners clipped against one another where either is turned.</summary>
    public double OverlapArea(TextFootprint other)
    {
        // A turned rectangle needs polygon clipping; the shoelace sign follows the corner order,
        // so the absolute value is taken.
        if (!this.IsSquareToTheSheet || !other.IsSquareToTheSheet)
            return Math.Abs(Shoelace(Clip(Corners(), other.Corners())));

        return Bounds.OverlapArea(other.Bounds);
    }

    /// <summary>Whether the segment crosses the rectangle, tested in the rectangle's own frame.</summary>
    public bool SegmentCrosses(double x1, double y1, double x2, double y2, double tolerance)
    {
        // Both ends are moved into the rectangle's frame so the axis-aligned box test can be
        // reused for a turned text.
        var (x, y) = Local(x1, y1);
        var (x3, y4) = Local(x2, y2);
        return new SheetBox(-this.HalfWidth, -this.HalfHeight, this.HalfWidth, this.HalfHeight)
            .SegmentCrosses(x, y, x3, y4, tolerance);
    }

    /// <summary>The direction of the rectangle's longer side.</summary>
    public (double X, double Y) Along => this.HalfWidth >= this.HalfHeight ? (this.UX, this.UY) : (-this.UY, this.UX);

    /// <summary>Whether the segment runs along the text: the cosine of the angle between them is at least <paramref name="cosine"/>.</summary>
    public bool RunsAlong(double x1, double y1, double x2, double y2, double cosine)
    {
        var length = Math.Sqrt(((x2 - x1) * (x2 - x1)) + ((y2 - y1) * (y2 - y1)));
        var (ax, ay) = Along;
        // A zero-length segment never runs along anything, which also keeps the division from
        // dividing by zero.
        return length > 0 && Math.Abs((((x2 - x1) * ax) + ((y2 - y1) * ay)) / length) >= cosine;
    }

    /// <summary>The rectangle's shorter side.</summary>
    public double Thickness => 2 * Math.Min(this.HalfWidth, this.HalfHeight);

    /// <summary>Half the thickness below the centre, measured across the text.</summary>
    public double Baseline => -Thickness / 2;

    /// <summary>The distance of a point from the centre, measured across the direction the text runs along.</summary>
    public double OffsetAcross(double x, double y)
    {
        var (ax, ay) = Along;
        // Positive offsets lie on the left of the Along direction, negative ones on the right.
        return (-(x - this.CentreX) * ay) + ((y - this.CentreY) * ax);
    }

    public override string ToString() => this.Bounds.ToString();

    private static IReadOnlyList<TextFootprint> CellsOf(DdmDisplayData display)
    {
        var texts = display?.Texts;
        if (texts == null || texts.Count <= 0)
            return null;

        var cells = new List<TextFootprint>();
        foreach (var text in texts)
        {
            // Every text must give a full position, angle, width, height and reference on a single
            // line; one text that falls short makes the whole list null, so Cells falls back to
            // the box.
            if (text.PositionM is not { Length: >= 2 } position
                || text.AngleRad is not { } angle
                || text.BoxWidthM is not { } width
                || text.HeightM is not { } height
                || text.RefPosition is not { } reference
                || text.Text.Contains('\n')
                || Cell(position[0], position[1], angle, width,
                        CellHeight(height, text.BoxHeightM.GetValueOrDefault()), reference,
                        InkFloor(text.Text, height, text.BoxHeightM.GetValueOrDefault())) is not { } cell)
            {
                return null;
            }

            cells.Add(cell);
        }
        return cells;
    }

    private static bool SquareToTheSheet(double angle)
    {
        var quarter = Math.PI / 2;
        // The remainder keeps the sign of the angle, so its absolute value is compared against
        // both ends of the quarter turn.
        var rest = Math.Abs(angle % quarter);
        return rest < SquareToleranceRad || quarter - rest < SquareToleranceRad;
    }

    private (double X, double Y) Local(double x, double y)
    {
        var dx = x - this.CentreX;
        var dy = y - this.CentreY;
        // Projects the offset onto the reading direction and its left-hand normal, the inverse of
        // the rotation used in Cell.
        return ((dx * this.UX) + (dy * this.UY), (-dx * this.UY) + (dy * this.UX));
    }

    private IReadOnlyList<(double X, double Y)> Corners()
    {
        var (wx, wy) = (this.UX * this.HalfWidth, this.UY * this.HalfWidth);
        // The height direction is the reading direction turned a quarter anticlockwise.
        var (hx, hy) = (-this.UY * this.HalfHeight, this.UX * this.HalfHeight);
        return new[]
        {
            (this.CentreX - wx - hx, this.CentreY - wy - hy),
            (this.CentreX + wx - hx, this.CentreY + wy - hy),
            (this.CentreX + wx + hx, this.CentreY + wy + hy),
            (this.CentreX - wx + hx, this.CentreY - wy + hy),
        };
    }

    private IEnumerable<(double X, double Y)> Axes(TextFootprint other)
        => new[] { (this.UX, this.UY), (-this.UY, this.UX), (other.UX, other.UY), (-other.UY, other.UX) };

    private (double Min, double Max) Project((double X, double Y) axis)
    {
        var projections = Corners().Select(corner => (corner.X * axis.X) + (corner.Y * axis.Y)).ToList();
        return (projections.Min(), projections.Max());
    }

    private static double Overlap((double Min, double Max) a, (double Min, double Max) b)
        => Math.Min(a.Max, b.Max) - Math.Max(a.Min, b.Min);

    // Clips the subject polygon against each edge of the window polygon in turn.
    private static List<(double X, double Y)> Clip(IReadOnlyList<(double X, double Y)> subject, IReadOnlyList<(double X, double Y)> window)
    {
        var output = subject.ToList();
        // Clipping stops early once the polygon is empty, which then gives zero area.
        for (var edge = 0; edge < window.Count && output.Count > 0; edge++)
        {
            var (ax, ay) = window[edge];
            var (bx, by) = window[(edge + 1) % window.Count];
            var input = output;
            output = new List<(double X, double Y)>();
            for (var i = 0; i < input.Count; i++)
            {
                var current = input[i];
                var previous = input[(i + input.Count - 1) % input.Count];
                // A point on the edge or to its left counts as inside, which assumes the window's
                // corners run anticlockwise, as Corners gives them for a unit direction.
                var currentInside = Side(ax, ay, bx, by, current) >= 0;
                var previousInside = Side(ax, ay, bx, by, previous) >= 0;
                if (currentInside != previousInside)
                {
                    // Only reached when the two sides differ, so sideP - sideQ is never zero in
                    // Crossing.
                    output.Add(Crossing(ax, ay, bx, by, previous, current));
                }
                if (currentInside)
                {
                    output.Add(current);
                }
            }
        }
        return output;
    }

    private static double Side(double ax, double ay, double bx, double by, (double X, double Y) p)
        => ((bx - ax) * (p.Y - ay)) - ((by - ay) * (p.X - ax));

    private static (double X, double Y) Crossing(double ax, double ay, double bx, double by, (double X, double Y) p, (double X, double Y) q)
    {
        var sideP = Side(ax, ay, bx, by, p);
        var sideQ = Side(ax, ay, bx, by, q);
        var t = sideP / (sideP - sideQ);
        return (p.X + (t * (q.X - p.X)), p.Y + (t * (q.Y - p.Y)));
    }

    private static double Shoelace(IReadOnlyList<(double X, double Y)> polygon)
    {
        var sum = 0d;
        for (var i = 0; i < polygon.Count; i++)
        {
            var (x1, y1) = polygon[i];
            var (x2, y2) = polygon[(i + 1) % polygon.Count];
            sum += (x1 * y2) - (x2 * y1);
        }
        return sum / 2;
    }

    /// <summary>
    /// Any of these characters keeps the ink floor at zero, since its ink reaches below the
    /// baseline.
    /// </summary>
    private static readonly char[] GlyphsBelowTheBaseline = "gjpqyQ,;()[]{}/|_".ToCharArray();
}
