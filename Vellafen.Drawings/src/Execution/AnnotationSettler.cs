namespace Vellafen.Drawings.Execution;

using SolidWorks.Interop.sldworks;

/// <summary>
/// Moves an annotation into free space on the sheet, using the settling plan's
/// <see cref="SheetOccupancy"/>, and reserves the box it ends up in.
/// </summary>
internal static class AnnotationSettler
{
    /// <summary>
    /// The distance kept between a settled annotation and what it must stay clear of.
    /// </summary>
    public const double StandoffMetres = 0.004;

    /// <summary>
    /// Box is the box reserved for the annotation, or null only when it could not be measured.
    /// </summary>
    public readonly record struct Settled(Result Outcome, double[]? Box);

    public enum Result
    {
        /// <summary>
        /// The free box was the annotation's own box, so nothing was moved.
        /// </summary>
        AlreadyClear,
        /// <summary>
        /// Moved and reserved at its box read back after the move, or at the free box when that
        /// cannot be read.
        /// </summary>
        Placed,
        /// <summary>
        /// No free box within reach; the current box is reserved where it stands.
        /// </summary>
        NoFreeSlot,
        /// <summary>
        /// SetPosition2 answered false or threw; the current box is reserved as if unmoved.
        /// </summary>
        MoveRejected,
        /// <summary>
        /// Nothing is reserved in this case, because there is no box to reserve.
        /// </summary>
        Unmeasurable
    }

    /// <summary>
    /// Reads the annotation's box, asks for a free box within <paramref
    /// name="maxTravelMetres"/>, and moves the annotation there when one is found. The box
    /// the annotation ends up in is reserved in <paramref name="occupancy"/> whatever
    /// happened; an annotation whose position or box cannot be read is reported as
    /// unmeasurable.
    /// </summary>
    public static Settled Settle(IAnnotation annotation, double[] hostOutline, double[]? drawableArea,
        SheetOccupancy occupancy, double maxTravelMetres = double.PositiveInfinity)
    {
        // The unmeasurable returns come before any reservation, so occupancy is only changed when
        // a box was read.
        if (annotation is null) return new Settled(Result.Unmeasurable, null);

        double[] current;
        try
        {
            // A position shorter than two numbers cannot anchor the offset below, so it is treated
            // like a COM throw.
            if (annotation.GetPosition() is not double[] g || g.Length < 2) return new Settled(Result.Unmeasurable, null);
            current = g;
        }
        catch { return new Settled(Result.Unmeasurable, null); }

        double[]? box = AnnotationTextBoxReader.SheetMetreBox(annotation, current);
        if (box is null || box.Length < 4) return new Settled(Result.Unmeasurable, null);

        // The standoff keeps 4 mm between this box and what it must stay clear of when a free box
        // is searched for.
        double[]? free = NoteAnchorPolicy.FindFreeBox(box, hostOutline, drawableArea, occupancy, StandoffMetres, maxTravelMetres);
        if (free is null)
        {
            occupancy.Reserve(box);
            return new Settled(Result.NoFreeSlot, box);
        }

        // FindFreeBox is taken to hand back the very array when the box is already clear, so
        // reference identity, not equal coordinates, decides this case.
        if (ReferenceEquals(free, box))
        {
            occupancy.Reserve(box);
            return new Settled(Result.AlreadyClear, box);
        }

        bool moved;
        // The instance point is shifted by the box's offset, since the box and the point need not
        // coincide. Example: point (0.1, 0.2), box starting (0.09, 0.19), free box starting (0.12,
        // 0.19) gives a new point of (0.13, 0.2).
        try { moved = annotation.SetPosition2(current[0] + (free[0] - box[0]), current[1] + (free[1] - box[1]), 0); }
        catch { moved = false; }

        if (!moved)
        {
            occupancy.Reserve(box);
            return new Settled(Result.MoveRejected, box);
        }

        // The box is read again because the annotation may not sit exactly where the free box put
        // it; reserving the read box keeps later settlements clear of where it really is.
        double[] settled = AnnotationTextBoxReader.BoxOf(annotation) ?? free;
        occupancy.Reserve(settled);
        return new Settled(Result.Placed, settled);
    }
}
