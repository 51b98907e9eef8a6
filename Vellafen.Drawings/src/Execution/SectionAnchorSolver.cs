using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

internal static class SectionAnchorSolver
{
    public const double DefaultGapMetres = 0.02;

    /// <summary>
    /// The gap between two adjacent boxes: <paramref name="annotationReserveMetres"/> - the larger face's largest view-scale
    /// annotation leaning out past its blank gate, measured in model space - is reserved on each side, so that carrying it
    /// at the view's own scale keeps the line of annotation off the neighbouring view rather than merely off its geometry.
    /// </summary>
    public static double GapForReserve(double annotationReserveMetres) =>
        DefaultGapMetres + Math.Max(0, annotationReserveMetres) * 2;

    public static double[] Solve(
        double[] parentOutline,
        bool verticalCut,
        IReadOnlyList<double[]> occupied,
        double[] drawableArea,
        double[] fallbackCentre,
        double gapMetres = DefaultGapMetres,
        double[]? preferredCentre = null,
        double[]? measuredFootprint = null,
        ViewPlacementSolver.FreeAxis freeAxis = ViewPlacementSolver.FreeAxis.Both)
    {
        if (parentOutline is null || parentOutline.Length < 4)
        {
            return fallbackCentre;
        }

        // Abs makes the size independent of which corner the outline lists first.
        var parentWidth = Math.Abs(parentOutline[2] - parentOutline[0]);
        var parentHeight = Math.Abs(parentOutline[3] - parentOutline[1]);
        if (measuredFootprint is { Length: >= 2 } && measuredFootprint[0] > 0 && measuredFootprint[1] > 0)
        {
            // A measured footprint is true even before the feature has been computed; a spanning cut's outline is not.
            parentWidth = measuredFootprint[0];
            parentHeight = measuredFootprint[1];
        }

        if (parentWidth <= 0 || parentHeight <= 0)
        {
            return fallbackCentre;
        }

        var parentCentre = Centre(parentOutline);
        var candidates = new List<double[]>();
        foreach (var candidate in DerivedViewCandidates.Around(parentOutline, parentWidth, parentHeight, gapMetres, verticalCut, freeAxis))
        {
            candidates.Add(Box(candidate[0], candidate[1], parentWidth, parentHeight));
        }

        // A null occupied list means nothing is occupied. Boxes with fewer than four values are
        // ignored rather than indexed.
        var blockers = (occupied ?? Array.Empty<double[]>()).Where(box => box is not null && box.Length >= 4).ToList();

        // The preferred centre comes first and wins whenever it fits the drawable area. The free axis is respected
        // throughout: every answer below is projected onto the parent's coordinate along the fixed axis.
        var freeCentre = OntoFreeAxis(preferredCentre, parentCentre, freeAxis);
        if (freeCentre is { Length: >= 2 })
        {
            // The preferred centre is checked only against the drawable area; occupants do not
            // displace it.
            var candidate = Box(freeCentre[0], freeCentre[1], parentWidth, parentHeight);
            if (Inside(candidate, drawableArea))
            {
                return Centre(candidate);
            }
        }

        var inside = candidates.Where(candidate => Inside(candidate, drawableArea)).ToList();
        foreach (var candidate in inside)
        {
            if (!blockers.Any(box => RectGeometry.Intersect(box, candidate)))
            {
                return Centre(candidate);
            }
        }

        // Failing that, the free space across the drawable area is scanned for a spot no occupant covers.
        foreach (var centre in DerivedViewCandidates.AcrossFreeSpace(drawableArea, parentWidth, parentHeight,
                     freeCentre ?? parentCentre, freeAxis, parentCentre))
        {
            var box = Box(centre[0], centre[1], parentWidth, parentHeight);
            if (!blockers.Any(other => RectGeometry.Intersect(other, box)))
            {
                return centre;
            }
        }

        // With no clear spot anywhere, the in-area candidate with the least total overlap is
        // taken. Ties go to the earliest candidate.
        if (inside.Count > 0)
        {
            return Centre(inside
                .OrderBy(candidate => blockers.Sum(box => OverlapArea(box, candidate)))
                .First());
        }

        if (OntoFreeAxis(fallbackCentre, parentCentre, freeAxis) is { } free
            && Inside(Box(free[0], free[1], parentWidth, parentHeight), drawableArea))
        {
            return free;
        }

        // Nothing fits: the first candidate, clamped into the drawable area.
        return OntoFreeAxis(Centre(ClampInside(candidates[0], drawableArea)), parentCentre, freeAxis)!;
    }

    private static double[]? OntoFreeAxis(double[]? centre, double[] parentCentre, ViewPlacementSolver.FreeAxis freeAxis) =>
        centre is not { Length: >= 2 }
            ? null
            : freeAxis switch
            {
                ViewPlacementSolver.FreeAxis.X => new[] { centre[0], parentCentre[1] },
                ViewPlacementSolver.FreeAxis.Y => new[] { parentCentre[0], centre[1] },
                _ => centre,
            };

    private static bool Inside(double[] box, double[] drawableArea) => DerivedViewCandidates.Inside(box, drawableArea);

    private static double[] ClampInside(double[] box, double[] drawableArea) => DerivedViewCandidates.ClampInside(box, drawableArea);

    /// <summary>
    /// Boxes are laid out as [minX, minY, maxX, maxY], which is the order Centre and OverlapArea
    /// read them in.
    /// </summary>
    private static double[] Box(double centreX, double centreY, double width, double height) =>
        [centreX - width / 2, centreY - height / 2, centreX + width / 2, centreY + height / 2];

    private static double[] Centre(double[] box) => [(box[0] + box[2]) / 2, (box[1] + box[3]) / 2];

    private static double OverlapArea(double[] a, double[] b)
    {
        var overlapWidth = Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]);
        var overlapHeight = Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]);
        // Boxes that only touch, or that are apart, overlap by zero. A negative width is never
        // multiplied into a positive area.
        return overlapWidth <= 0 || overlapHeight <= 0 ? 0 : overlapWidth * overlapHeight;
    }
}
