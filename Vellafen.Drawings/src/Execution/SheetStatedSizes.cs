using Vellafen.Drawings.Model;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The extents the sheet already states, read back as model vectors from the views that
/// are already on it — the margin gate's local read-back probe, made independent of a
/// layout model (C9).
/// </summary>
internal static class SheetStatedSizes
{
    private static readonly Vellafen.FeatureEngine.Context.Vec3 SheetX = new(1, 0, 0);
    private static readonly Vellafen.FeatureEngine.Context.Vec3 SheetY = new(0, 1, 0);
    private static readonly Vellafen.FeatureEngine.Context.Vec3 LookAlong = new(0, 0, 1);

    /// <summary>
    /// What <paramref name="current"/>'s standard says, and what the views already placed
    /// on <paramref name="drawing"/> say — each in its own frame, because an isometric view
    /// already on the sheet draws a different way up from the one being placed, and quoting
    /// its diameter along this view's axes is a demand no position of this view can meet.
    ///
    /// A claim lands on the axes of the view that states it, or along the model line a
    /// length dimension pinned through a flat view's projection direction, and a
    /// diameter's claim also along the sighting direction: both the printed value and what
    /// it measures must fit the depth through which the part is seen.
    /// </summary>
    public static StatedSizes Read(
        IDrawingDoc drawing,
        IView current,
        SheetAxes axes,
        RoundFaceAxes roundFaces,
        bool rotationalEnvelope,
        double? sheetThicknessMm)
    {
        // The current view carries no sighting direction, so its diameters are not also claimed
        // along a depth line.
        var currentFrame = new Frame(axes, null);
        IEnumerable<StatedSize> onIt = StatedIn(current, currentFrame, roundFaces);
        // Kept as a deferred function so the other views are walked only if the sizes are actually
        // asked for.
        IEnumerable<StatedSize> onTheOthers() => StatedElsewhere(drawing, current, roundFaces);

        return new StatedSizes(onIt, onTheOthers, rotationalEnvelope, sheetThicknessMm);
    }

    /// <summary>
    /// The extents stated on the other views of the layout, each expressed in the frame
    /// of the view that states it.
    /// </summary>
    private static IEnumerable<StatedSize> StatedElsewhere(IDrawingDoc drawing, IView current, RoundFaceAxes roundFaces)
    {
        string currentName = DrawingViewNames.OrPlaceholder(current);
        bool showsTheBlank = FlatConfigurations.ShowsTheBlank(current);
        return DrawingViewWalk.ModelViewsOnCurrentSheet(drawing)
            .Where(view => !string.Equals(DrawingViewNames.OrPlaceholder(view), currentName, StringComparison.Ordinal))
            .Where(view => FlatConfigurations.ShowsTheBlank(view) == showsTheBlank)
            .SelectMany(other =>
            {
                double[]? linkage = Execution.Toolbox.ViewRegions.ModelToSheet(other).Value;
                if (linkage is null)
                {
                    return Enumerable.Empty<StatedSize>();
                }
                // The sheet's X and Y, mapped through the other view's linkage, give that view's
                // own reading axes in model space.
                var otherAxes = new SheetAxes(
                    EnvelopeDimensionWriter.OnTheModel(linkage, SheetX),
                    EnvelopeDimensionWriter.OnTheModel(linkage, SheetY));
                return StatedIn(other, new Frame(otherAxes, EnvelopeDimensionWriter.OnTheModel(linkage, LookAlong)), roundFaces);
            });
    }

    /// <summary>
    /// Every extent one view already states, in its own frame — the reader sees none of
    /// them again, so the declaration is what keeps a later placement's envelope honest.
    ///
    /// A dimension's annotation leader direction is not a proxy for where its claim should
    /// land: a vertical size line still leads out beside the part when one of its extension
    /// spans is pinned along the view's up axis. The claim is pinned on the
    /// circle/centerline plane; layout never assigns a diameter's value to both
    /// in-plane axes — that overstated width/height versus the drawn outline and could seat
    /// a companion beside SolidWorks' true envelope.
    /// </summary>
    private static IEnumerable<StatedSize> StatedIn(IView view, Frame frame, RoundFaceAxes roundFaces) =>
        ViewDimensionReadBack.Of(view).Select(dimension => Stated(dimension, frame, roundFaces)).OfType<StatedSize>();

    private static StatedSize? Stated(DimensionOnView dimension, Frame frame, RoundFaceAxes roundFaces)
    {
        // Radii and diameters that match a round face are handled by the round-face axes, not by
        // the view's axes.
        if (dimension.MeasuresARadius)
        {
            return roundFaces.StatedByARadius(dimension.ValueMm);
        }
        // A value matching a round face counts as a diameter only if it also prints as one;
        // otherwise it falls through to the axis claim.
        if (roundFaces.StatedByADiameter(dimension.ValueMm) is { } diameter && PrintsADiameter(dimension))
        {
            return diameter;
        }

        // With no sighting direction the frame is the current view, where an either-axis claim may
        // take both axes.
        bool sheet = frame.Look is null;
        ExtentClaim claim = OnItsViewsAxes(dimension.Claim, frame.Axes);
        ExtentClaimAxis axis = claim.Axis;
        Vellafen.FeatureEngine.Context.Vec3[] onAxes = axis switch
        {
            ExtentClaimAxis.Horizontal => [frame.Axes.Across],
            ExtentClaimAxis.Vertical => [frame.Axes.Up],
            ExtentClaimAxis.BothAxes => [frame.Axes.Across, frame.Axes.Up],
            ExtentClaimAxis.EitherAxis when sheet => [frame.Axes.Across, frame.Axes.Up],
            ExtentClaimAxis.AlongItsModelLine when claim.ModelLine is { } along => [along],
            _ => []
        };
        List<Vellafen.FeatureEngine.Context.Vec3> lines = onAxes.ToList();
        if (lines.Count == 0)
        {
            return null;
        }

        // A diameter also claims the sighting direction: the printed value and the
        // drawn diameter both end where the part's own outline does, and the outline of a
        // part is its silhouette straight through the view.
        if (frame.Look is { } look && axis is not ExtentClaimAxis.BothAxes && PrintsADiameter(dimension))
        {
            lines.Add(look);
        }
        // The last flag keeps an either-axis claim loose, so it may be met on either axis and need
        // not be met on both.
        return new StatedSize(dimension.ValueMm, lines, axis == ExtentClaimAxis.EitherAxis);
    }

    /// <summary>
    /// The claim as read on its view's axes. A length dimension is stated as pinned along
    /// the model line it measures when that line is a view axis — the value belongs along
    /// it however the annotation leader happens to lead out. A model line that is no axis
    /// of the view, or a missing one, is stated on both in-plane axes; every other claim
    /// is kept as it is.
    /// </summary>
    private static ExtentClaim OnItsViewsAxes(ExtentClaim claim, SheetAxes axes) =>
        claim.Axis != ExtentClaimAxis.AlongItsModelLine || (claim.ModelLine is { } modelLine && axes.HasAxisAlong(modelLine))
            ? claim
            : new ExtentClaim(ExtentClaimAxis.BothAxes, null);

    /// <summary>
    /// Whether the dimension really prints as a diameter — gated on the word the value is
    /// formatted with rather than the driving name alone, which may say radius.
    /// </summary>
    private static bool PrintsADiameter(DimensionOnView dimension) =>
        PrintedSize.PrintsAsADiameter(
            dimension.MeasuresADiameter,
            () => Contracts.ComRead.Attempt(
                "IDisplayDimension.GetText",
                () => (dimension.Annotation?.GetSpecificAnnotation() as IDisplayDimension)?.GetText(1)).Value);

    /// <summary>A view's axes and the sighting direction, model vectors, unit length.</summary>
    private sealed record Frame(SheetAxes Axes, Vellafen.FeatureEngine.Context.Vec3? Look);
}

/// <summary>A view's reading axes on the sheet, model vectors, unit length.</summary>
internal readonly record struct SheetAxes(Vellafen.FeatureEngine.Context.Vec3 Across, Vellafen.FeatureEngine.Context.Vec3 Up)
{
    /// <summary>
    /// Whether the model line measures along one of this view's own axes.
    /// </summary>
    public bool HasAxisAlong(Vellafen.FeatureEngine.Context.Vec3 line) =>
        ParallelDirections.Parallel(line, Across) || ParallelDirections.Parallel(line, Up);
}
