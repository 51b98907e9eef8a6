using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// Which corner of a sheet a box is nearest, named as <c>vertical-horizontal</c>, and the offset of the
/// box's edges from that corner in millimetres.
/// </summary>
public readonly record struct SheetCornerOffset(string Corner, double[] OffsetMm);

public static class DdmSheetCorners
{
    public const string Left = "left";
    public const string Right = "right";
    public const string Bottom = "bottom";
    public const string Top = "top";

    private const double MetresToMm = 1000;

    /// <summary>
    /// The nearest corner to a box with the offset of the box's nearest edges from it, in millimetres - the
    /// box's horizontal centre against the sheet's middle divides LEFT from RIGHT, its vertical centre
    /// BOTTOM from TOP - and <see langword="null"/> where the sheet's own size is unknown, because there is
    /// no corner to offset from.
    /// </summary>
    public static SheetCornerOffset? Nearest(DdmSheet? sheet, IReadOnlyList<double> box)
    {
        // Returns null when the box is missing or has fewer than four values, as well as when the
        // sheet's size is unknown or not positive.
        if (sheet?.WidthM is not { } width || sheet.HeightM is not { } height || width <= 0 || height <= 0 || box is null || box.Count < 4)
            return null;

        // The two corner points may come in either order; min and max put them back into left,
        // bottom, right and top.
        var left = Math.Min(box[0], box[2]);
        var bottom = Math.Min(box[1], box[3]);
        var right = Math.Max(box[0], box[2]);
        var top = Math.Max(box[1], box[3]);

        // A centre exactly on the middle counts as right, and likewise as top.
        var horizontal = (left + right) / 2 < width / 2 ? Left : Right;
        var vertical = (bottom + top) / 2 < height / 2 ? Bottom : Top;

        // On a 0.42 m wide sheet, a box whose right edge is at 0.40 m is on the right side with an
        // offset of 20.0 mm. Offsets are rounded to 0.1 mm.
        return new($"{vertical}-{horizontal}", new[]
        {
            Math.Round((horizontal == Left ? left : width - right) * MetresToMm, 1),
            Math.Round((vertical == Bottom ? bottom : height - top) * MetresToMm, 1)
        });
    }

    /// <summary>
    /// The <see cref="Nearest"/> corner around a set of boxes - one answer, from their union, for a block
    /// of text printed on several lines. Boxes with fewer than four values are ignored.
    /// </summary>
    public static SheetCornerOffset? Around(DdmSheet? sheet, IEnumerable<double[]> boxes)
    {
        ArgumentNullException.ThrowIfNull(boxes);

        // Boxes longer than four values keep only their first four.
        var usable = boxes.Where(box => box.Length >= 4).ToList();
        if (usable.Count == 0)
            return null;

        // The union takes the minimum of the first pair and the maximum of the second, which
        // assumes each box is already written as left, bottom, right, top.
        return Nearest(sheet, [
            usable.Min(box => box[0]),
            usable.Min(box => box[1]),
            usable.Max(box => box[2]),
            usable.Max(box => box[3])
        ]);
    }
}
