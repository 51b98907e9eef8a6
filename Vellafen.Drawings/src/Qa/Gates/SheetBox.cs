using System;
using System.Linq;

namespace Vellafen.Drawings.Qa.Gates;

/// <summary>
/// Axis-aligned boxes in sheet metres, and the arithmetic the geometry gates
/// share.
/// </summary>
public readonly record struct SheetBox(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    /// <summary>
    /// A new array on every read; writing to it does not move the box.
    /// </summary>
    public double[] Centre => [(MinX + MaxX) / 2.0, (MinY + MaxY) / 2.0];

    /// <summary>
    /// Corners may arrive in either order; min and max normalise them. Fewer than four values, or
    /// null, gives no box.
    /// </summary>
    public static SheetBox? Of(double[]? box) => box is { Length: >= 4 }
        ? new SheetBox(Math.Min(box[0], box[2]), Math.Min(box[1], box[3]),
            Math.Max(box[0], box[2]), Math.Max(box[1], box[3]))
        : null;

    /// <summary>
    /// Strict comparisons with the tolerance subtracted: boxes that overlap by no more than the
    /// tolerance, for instance 0.2 mm at the 0.3 mm default, do not intersect.
    /// </summary>
    public bool Intersects(SheetBox other, double tolerance) =>
        MinX < other.MaxX - tolerance && other.MinX < MaxX - tolerance
        && MinY < other.MaxY - tolerance && other.MinY < MaxY - tolerance;

    /// <summary><paramref name="other"/> entirely inside this box, allowing for rounding.</summary>
    public bool Contains(SheetBox other, double tolerance) =>
        other.MinX >= MinX - tolerance && other.MaxX <= MaxX + tolerance
        && other.MinY >= MinY - tolerance && other.MaxY <= MaxY + tolerance;

    /// <summary>Area of the box; zero when the extents are degenerate.</summary>
    public double Area => Math.Max(0, Width) * Math.Max(0, Height);

    /// <summary>Area two boxes share.</summary>
    public double OverlapArea(SheetBox other)
    {
        // A negative width or height means the boxes are apart; it is clamped to zero below.
        double width = Math.Min(MaxX, other.MaxX) - Math.Max(MinX, other.MinX);
        double height = Math.Min(MaxY, other.MaxY) - Math.Max(MinY, other.MinY);
        return Math.Max(0, width) * Math.Max(0, height);
    }

    /// <summary>The box widened by <paramref name="amount"/> on every side; negative shrinks it.</summary>
    public SheetBox Inflate(double amount) =>
        new(MinX - amount, MinY - amount, MaxX + amount, MaxY + amount);

    /// <summary>
    /// Whether a segment actually passes through the box's interior, allowing
    /// for rounding at the edge. A collinear edge is not a crossing.
    /// </summary>
    public bool SegmentCrosses(double x1, double y1, double x2, double y2, double tolerance)
    {
        // Shrinking by the tolerance means a segment that only grazes the edge, or runs along it,
        // stays outside.
        SheetBox inner = Inflate(-tolerance);
        // A box no larger than twice the tolerance in either direction has no interior to cross.
        if (inner.Width <= 0 || inner.Height <= 0) return false;
        // An endpoint inside the box counts as a crossing even when the segment never meets an
        // edge; otherwise the segment is tested against each of the four edges.
        return inner.ContainsPoint(x1, y1) || inner.ContainsPoint(x2, y2)
            ? true
            : Contracts.DisplayLine.Cross(x1, y1, x2, y2, inner.MinX, inner.MinY, inner.MaxX, inner.MinY)
              || Contracts.DisplayLine.Cross(x1, y1, x2, y2, inner.MaxX, inner.MinY, inner.MaxX, inner.MaxY)
              || Contracts.DisplayLine.Cross(x1, y1, x2, y2, inner.MaxX, inner.MaxY, inner.MinX, inner.MaxY)
              || Contracts.DisplayLine.Cross(x1, y1, x2, y2, inner.MinX, inner.MaxY, inner.MinX, inner.MinY);
    }

    /// <summary>
    /// Strict bounds: a point exactly on the edge is outside.
    /// </summary>
    private bool ContainsPoint(double x, double y) =>
        x > MinX && x < MaxX && y > MinY && y < MaxY;

    /// <summary>
    /// Printed in millimetres with one decimal place, for example a MinX of 0.0125 m prints as
    /// 12.5.
    /// </summary>
    public override string ToString() =>
        $"[{MinX * 1000:0.0},{MinY * 1000:0.0}]-[{MaxX * 1000:0.0},{MaxY * 1000:0.0}] mm";
}
