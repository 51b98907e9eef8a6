using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Which of its dimensions a replica keeps driving.
///
/// <para>A driving dimension is made driven unless it measures geometry in its own
/// view's sketch and the reference's is not driven. Where SOLIDWORKS will not make a
/// dimension driven that measures geometry outside its view's sketch, the dimension is
/// removed, and where it cannot be removed, that is said.</para>
///
/// <para>The state the dimension ends up in is compared with the reference's, and a
/// difference is kept as a fault.</para>
/// </summary>
internal static class ReplicaDimensionDrive
{
    /// <summary>
    /// The values DrivenState reads and is set to; a reference that states no drive matches neither
    /// case in the comparison.
    /// </summary>
    private const int Driven = 1;
    private const int Driving = 2;

    /// <summary>Makes the dimension driven where it may not drive, and records where its drive differs from the reference's.</summary>
    /// <returns>Whether the dimension is kept to be finished; <c>false</c> where it was given up.</returns>
    public static bool Keeps(
        ReplicaContext context, IDisplayDimension display,
        DdmDimension reference, string label, List<string> faults)
    {
        // A display without a dimension has no drive to settle, so it is kept and finished as it
        // is.
        IDimension? dimension = display.GetDimension2(0);
        if (dimension is null)
        {
            return true;
        }

        // Worked out before the drive is set, since making the dimension driven does not change
        // what it is attached to.
        bool inItsOwnSketch = InItsOwnViewSketch(context, display, reference);
        // A driving dimension stays driving only where it measures its own view's sketch and the
        // reference's is not stated as driven; a null IsDriven counts as not driven here.
        if (dimension.DrivenState is Driving && (!inItsOwnSketch || reference.IsDriven == true))
        {
            dimension.DrivenState = Driven;
            // The state is read back because the write can be refused; a refused one inside the
            // view's sketch stays and is recorded as a fault below instead of being removed.
            if (dimension.DrivenState != Driven && !inItsOwnSketch)
            {
                // It measures geometry the drawing does not own and SOLIDWORKS will not
                // make it driven, so it is removed; where the removal fails, why is said.
                string? notRemoved = NotRemoved(context, display, reference);
                context.Log.Missed(ReplicaDimensions.PhaseOf(reference), label,
                    notRemoved is not null
                        ? "it drives geometry the drawing does not own, SOLIDWORKS would not make it driven, "
                          + $"and it could not be removed ({notRemoved}), so it stays in the view, still driving"
                        : "it drives geometry the drawing does not own and SOLIDWORKS would not make it driven, "
                          + "so it was removed");
                // The caller then skips every other finishing step, so nothing is recorded for a
                // dimension that was removed or left driving.
                return false;
            }
        }

        // What the drive ended up as is compared with the reference's.
        string? unlike = Unlike(dimension.DrivenState, reference, inItsOwnSketch);
        // Only a mismatch is recorded here; the caller logs the dimension as approximate whenever
        // any fault is present.
        if (unlike is not null)
        {
            faults.Add(unlike);
        }
        return true;
    }

    /// <summary>
    /// The mismatch, or <c>null</c> where the dimension drives as the reference's does
    /// or the reference states nothing to compare against.
    /// </summary>
    private static string? Unlike(int state, DdmDimension reference, bool inItsOwnSketch) => (state, reference.IsDriven) switch
    {
        (Driven, false) when inItsOwnSketch => "SOLIDWORKS made it driven, so it does not drive its view sketch as the reference's does",
        (Driven, false) => "it is driven where the reference's drives, since it measures nothing in the view's own sketch and a replica dimension never drives the model",
        (Driving, true) => "it stays driving where the reference's is driven, since SOLIDWORKS would not make it driven",
        _ => null
    };

    /// <summary>Removes the dimension from its view; what went wrong, or <c>null</c> where it was removed.</summary>
    private static string? NotRemoved(ReplicaContext context, IDisplayDimension display, DdmDimension reference)
    {
        // A view that was not replicated yields no sketch either, so such a dimension counted as
        // outside its own sketch.
        IView? view = context.ViewFor(reference.View);
        if (view is null)
        {
            return $"its view '{reference.View}' was not replicated";
        }
        // A display without an annotation is passed as null; what Remove reports for that decides
        // the message.
        return DrawingViewAnnotations.Remove(context.Doc, view, display.GetAnnotation() as IAnnotation);
    }

    /// <summary>Whether any of the entities it is attached to is drawn in its own view's sketch.</summary>
    private static bool InItsOwnViewSketch(ReplicaContext context, IDisplayDimension display, DdmDimension reference)
    {
        // Null where the view is missing or has no sketch, which makes the answer false and so
        // counts every such dimension as outside its sketch.
        object? sketch = context.ViewFor(reference.View)?.GetSketch();
        return sketch is ISketch own && display.GetAnnotation() is IAnnotation annotation
            && annotation.GetAttachedEntities3() is object?[] attached
            && attached.Any(entity => entity is not null && SketchGeometry.DrawnIn(entity, own));
    }
}
