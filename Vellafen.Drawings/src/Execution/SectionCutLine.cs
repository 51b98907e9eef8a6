namespace Vellafen.Drawings.Execution;

/// <summary>
/// Where a section's cut line sits on its PARENT's own sheet.
/// </summary>
public static class SectionCutLine
{
    /// <summary>
    /// How far past the part outline the cut line reaches on each side.
    /// </summary>
    public const double OverhangMetres = 0.006;

    /// <summary>The half-span used when the parent's outline is unknown.</summary>
    private const double FallbackSpanMetres = 0.1;

    /// <param name="parentOutline">
    /// The parent view's outline as a drawing-sheet rectangle <c>[left, bottom, right, top]</c> —
    /// preferred, because it is the part's bounding box and so the cut line spans the part.
    /// </param>
    /// <param name="parentPosition">
    /// <c>[x, y]</c>, the fallback for when <paramref name="parentOutline"/> is unavailable.
    /// Position alone cannot know the part's size, so the cut line then takes a fixed span.
    /// </param>
    /// <param name="vertical">
    /// <c>true</c> for a VERTICAL cut line, <c>false</c> for a horizontal one.
    /// </param>
    /// <param name="offsetMetres">
    /// How far the line sits from the parent's centre — along X for a vertical cut, along Y for a
    /// horizontal one — in drawing-sheet metres.
    /// </param>
    public static Segment Solve(
        double[]? parentOutline,
        double[]? parentPosition,
        bool vertical = true,
        double offsetMetres = 0.0)
    {
        // The outline wins over the position whenever it has all four values; the position is used
        // only without it.
        bool haveOutline = parentOutline is not null && parentOutline.Length >= 4;

        double centreX = haveOutline
            ? (parentOutline![0] + parentOutline![2]) / 2.0
            : parentPosition is { Length: >= 1 } ? parentPosition[0] : 0.0;

        double centreY = haveOutline
            ? (parentOutline![1] + parentOutline![3]) / 2.0
            : parentPosition is { Length: >= 2 } ? parentPosition[1] : 0.0;

        // Despite the names, width is the outline's Y span and sets a vertical line's length;
        // extent is the X span and sets a horizontal line's length.
        double width = haveOutline ? Math.Abs(parentOutline![3] - parentOutline![1]) : 0.0;
        double extent = haveOutline ? Math.Abs(parentOutline![2] - parentOutline![0]) : 0.0;

        // The horizontal extent falls back to the vertical one when it reads as zero.
        if (extent <= 0.0)
        {
            extent = width;
        }

        // Each half reaches the part edge plus the overhang: a 0.08 m tall outline gives 0.04 +
        // 0.006 = 0.046 m either side of centre.
        double halfSpan = width > 0.0
            ? width / 2.0 + OverhangMetres
            : FallbackSpanMetres;
        double halfExtent = extent > 0.0
            ? extent / 2.0 + OverhangMetres
            : FallbackSpanMetres;

        if (vertical)
        {
            centreX += offsetMetres;
        }
        else
        {
            centreY += offsetMetres;
        }

        // A vertical line runs bottom to top and a horizontal one left to right; endpoint order
        // sets the cut direction SolidWorks derives.
        return vertical
            ? new Segment(centreX, centreY - halfSpan, centreX, centreY + halfSpan)
            : new Segment(centreX - halfExtent, centreY, centreX + halfExtent, centreY);
    }

    /// <summary>The cut line's two endpoints, from which SolidWorks derives the cut direction.</summary>
    public sealed record Segment(double X1, double Y1, double X2, double Y2)
    {
        /// <summary>
        /// The segment converted from sheet coordinates into the view's sketch space.
        /// </summary>
        public double[] InViewSketch(double[] viewPosition, double viewScale)
        {
            (double x1, double y1) = ViewSketchSpace.SheetToView(X1, Y1, viewPosition, viewScale);
            (double x2, double y2) = ViewSketchSpace.SheetToView(X2, Y2, viewPosition, viewScale);
            return [ x1, y1, x2, y2 ];
        }
    }
}
