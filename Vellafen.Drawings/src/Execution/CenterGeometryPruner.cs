using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Keeps a drawing's centre marks and centre lines within the reference corpus'
/// own estate.
///
/// <para>A centre mark is placed on every cylinder face of the part by
/// <c>DrawingViewActionExecutor.AddCenterMarkForView</c>, so a sensor that
/// resolves thousands of faces used to ask for exactly that many marks — and they
/// fell over one another. The same logic drew centre lines across a whole view.
/// A centre line is meant to answer a question, not to span the part.</para>
///
/// <para>Removal works from measurement alone, which is what makes it reviewable.</para>
/// </summary>
public static class CenterGeometryPruner
{
    /// <summary>
    /// Every single-view drawing the 8,075-file corpus carries centre lines on
    /// carries from one through four of them — none from five to twenty-one.
    /// </summary>
    public const int MaxCenterLinesPerView = 4;

    /// <summary>
    /// The corpus's most-marked single-view drawing carries twelve.
    /// </summary>
    public const int MaxCenterMarksPerView = 12;

    /// <summary>
    /// A sliver of a view's own outline. A line ending within this much of the
    /// outline still reads as drawn to it.
    /// </summary>
    public const double OutlineMarginMetres = 0.004d;

    /// <summary>
    /// The geometry a candidate is judged on: its index in the drawing's own
    /// list, and its extent in sheet metres (left, bottom, right, top).
    /// </summary>
    public sealed record Item(int Index, double[] Extent);

    /// <summary>
    /// Which candidates to remove, and nothing else.
    ///
    /// <para>Geometry that reaches past its view's outline is removed; per view,
    /// at most <paramref name="limit"/> of what fits the outline is kept, longest
    /// first. A view whose outline was not read removes nothing for reaching past
    /// it, only what exceeds the limit.</para>
    /// </summary>
    public static IReadOnlyList<int> SelectRemovals(
        IReadOnlyList<Item> items,
        double[]? viewOutline,
        int limit)
    {
        if (items == null) throw new ArgumentNullException(nameof(items));

        // Outline fit is judged before the limit is applied, so geometry that reaches past the
        // outline never takes a kept place. A negative limit is treated as zero, which removes
        // every item.
        var keep = items
            .Where(item => IsInside(item.Extent, viewOutline))
            .OrderByDescending(item => Span(item.Extent))
            .Take(Math.Max(0, limit))
            .Select(item => item.Index)
            .ToHashSet();

        // Removals follow the input order. Indices are compared as a set, so two items with the
        // same index are kept or removed together.
        return items
            .Where(item => !keep.Contains(item.Index))
            .Select(item => item.Index)
            .ToList();
    }

    /// <summary>
    /// True when the extent sits within the outline, with the sliver's slack.
    /// An extent that was not read, and a view with no outline to measure by, are
    /// counted as inside: nothing is removed on an estimate of an estimate.
    /// </summary>
    public static bool IsInside(double[]? extent, double[]? viewOutline)
    {
        // A missing or short extent or outline counts as inside, so unread geometry is trimmed
        // only by the limit.
        if (extent == null || extent.Length < 4 ||
            viewOutline == null || viewOutline.Length < 4)
            return true;

        // The margin loosens every side. With an outline [0, 0, 0.1, 0.1], an extent reaching
        // right to 0.103 still fits, while one reaching 0.105 does not.
        return extent[0] >= viewOutline[0] - OutlineMarginMetres &&
               extent[1] >= viewOutline[1] - OutlineMarginMetres &&
               extent[2] <= viewOutline[2] + OutlineMarginMetres &&
               extent[3] <= viewOutline[3] + OutlineMarginMetres;
    }

    private static double Span(double[]? extent)
    {
        if (extent == null || extent.Length < 4) return 0;

        // Negative widths and heights from inverted extents are clamped to zero; the diagonal is
        // the ranking span, so a 0.03 by 0.04 extent ranks at 0.05.
        double width = Math.Max(0, extent[2] - extent[0]);
        double height = Math.Max(0, extent[3] - extent[1]);
        return Math.Sqrt((width * width) + (height * height));
    }
}
