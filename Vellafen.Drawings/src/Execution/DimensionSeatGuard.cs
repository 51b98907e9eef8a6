using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

// Decides whether a dimension's proposed box may be taken, remembers which
// annotations were refused a move, and reports them per view.
internal sealed class DimensionSeatGuard
{
    private readonly Dictionary<IAnnotation, AnnotationSeat> _seats;
    private readonly IReadOnlyList<double[]> _otherViews;
    private readonly double[] _drawable;
    /// <summary>
    /// Annotations are COM wrappers compared by reference, so equality on them is never by value.
    /// </summary>
    private readonly HashSet<IAnnotation> _held = new(ReferenceEqualityComparer.Instance);

    private DimensionSeatGuard(
        Dictionary<IAnnotation, AnnotationSeat> seats,
        IReadOnlyList<double[]> otherViews,
        double[] drawable)
    {
        _seats = seats;
        _otherViews = otherViews;
        _drawable = drawable;
    }

    /// <summary>
    /// Counts annotations currently refused a move, not refusals made; a later permitted move
    /// lowers it.
    /// </summary>
    public int Held => _held.Count;

    public static DimensionSeatGuard Of(
        IEnumerable<IAnnotation> dimensions, double[] ownOutline, IReadOnlyList<double[]> otherViews, double[] drawable)
    {
        var seats = new Dictionary<IAnnotation, AnnotationSeat>(ReferenceEqualityComparer.Instance);
        foreach (var annotation in dimensions)
        {
            var box = AnnotationTextBoxReader.BoxOf(annotation);
            // An annotation whose text box cannot be read with at least four coordinates gets no
            // seat, and Permits then allows any move for it.
            if (box is { Length: >= 4 })
            {
                seats[annotation] = new AnnotationSeat(
                    AnnotationTextBoxReader.FeatureOrigins(annotation), box, ownOutline);
            }
        }

        return new DimensionSeatGuard(seats, otherViews, drawable);
    }

    // The outlines of every other model view on the current sheet that can
    // be read.
    public static List<double[]> OutlinesBeside(IDrawingDoc drawing, IView view)
    {
        var name = DrawingViewNames.OrEmpty(view);
        // The view is excluded by name, so a view whose outline cannot be read is left out rather
        // than treated as empty.
        return DrawingViewWalk.ModelViewsOnCurrentSheet(drawing)
            .Where(other => !DrawingViewNames.Answers(DrawingViewNames.OrEmpty(other), name))
            .Select(other => RectGeometry.TryReadViewOutline(other, out var outline, out _) ? outline : null)
            .OfType<double[]>()
            .ToList();
    }

    /// <summary>
    /// A dimension without a recorded seat is always permitted; only seated ones are checked
    /// against other views and the drawable area.
    /// </summary>
    public bool Permits(IAnnotation annotation, double[] proposedBox)
        => !_seats.TryGetValue(annotation, out var seat)
           || AnnotationSeatRules.Allows(seat, proposedBox, _otherViews, _drawable);

    // Returns the verdict and remembers a refusal; a permitted move forgets
    // an earlier one for the same annotation.
    public bool Allows(IAnnotation annotation, double[] proposedBox)
    {
        var allows = Permits(annotation, proposedBox);
        if (allows)
        {
            // A later permitted move clears an earlier refusal, so Held reflects only the latest
            // verdict per annotation.
            _held.Remove(annotation);
        }
        else
        {
            _held.Add(annotation);
        }

        return allows;
    }

    // Called once the writer has reported SolidWorks did not move the
    // annotation, so it is no longer counted as held.
    public void ReportedUnmoved(IAnnotation annotation)
        => _held.Remove(annotation);

    // What a writer should say about this view when some of its dimensions
    // were refused a move — null when nothing was refused.
    public string HeldReport(string viewId)
        => Held == 0
            ? null
            : viewId + ": " + Held + " dimension(s) were refused a move and kept their place — the new seat was " +
              "farther from the feature it measures than the view's own annotation band reaches, it printed over " +
              "another view, or its extension line would cross another view";
}

/// <summary>
/// The model-space seat of each dimension in a batch, read when the batch is
/// gathered, so the writer can later tell which of them moved.
/// </summary>
internal sealed class DimensionSeats
{
    private readonly IReadOnlyList<(IAnnotation Annotation, double[] Feature)> _seats;

    private DimensionSeats(IReadOnlyList<(IAnnotation Annotation, double[] Feature)> seats) => _seats = seats;

    /// <summary>
    /// Reads each dimension's current model-space seat. An annotation whose
    /// position cannot be read is omitted, so a batch of only such annotations
    /// yields an empty seating.
    /// </summary>
    public static DimensionSeats Of(IEnumerable<IAnnotation> dimensions)
        => new(dimensions
            .Select(annotation =>
            {
                // Only the first two coordinates are kept, so movement is judged in the sheet
                // plane.
                var seat = AnnotationPositionWriter.PositionOf(annotation);
                return seat is not null
                    ? ((IAnnotation Annotation, double[] Feature)?)((annotation, new[] { seat[0], seat[1] }))
                    : null;
            })
            .OfType<(IAnnotation, double[])>()
            .ToList());

    public int Count => _seats.Count;

    /// <summary>
    /// A fresh list is built on each read; order follows the dimensions given to Of, less
    /// unreadable ones.
    /// </summary>
    public IReadOnlyList<IAnnotation> Dimensions => _seats.Select(seat => seat.Annotation).ToList();

    // How many dimensions have moved from their recorded seat.
    public int Moved() => _seats.Count(HasMoved);

    // How many of the dimensions asked to move are still at their recorded seat.
    public int Kept(IReadOnlyCollection<IAnnotation> askedToMove)
        => _seats.Count(seat => askedToMove.Contains(seat.Annotation, ReferenceEqualityComparer.Instance) && !HasMoved(seat));

    private static bool HasMoved((IAnnotation Annotation, double[] Feature) seat)
        => AnnotationPositionWriter.MovedFrom(seat.Annotation, seat.Feature);
}
