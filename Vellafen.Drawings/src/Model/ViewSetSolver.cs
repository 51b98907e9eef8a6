using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Model;

/// <summary>
/// Orders the views a drawing carries.
///
/// A drawing reader asks a different question first: how many views does THIS part need, and which is the one
/// that states its size. A flat plate is drawn with its FACE view first and paired with the edge view that gives
/// its thickness; a turned part is laid along its axis; anything else gets the orthographic set. A view that is
/// not needed is kept as optional with its reason rather than omitted silently.
/// </summary>
public static class ViewSetSolver
{
    /// <summary>Minimum ratio of every other span to the thin span for an axis to count as a plate's thin axis.</summary>
    public const double FlatAspectRatio = 6.0;

    /// <summary>
    /// Maximum spread between the spans of the two larger axes (largest/second) for a part to count as
    /// ROTATIONAL.
    /// </summary>
    public const double RotationalAspectTolerance = 0.02;

    /// <summary>
    /// Holes needed as evidence for a face view.
    /// </summary>
    public const int MinimumHolesForFaceEvidence = 1;

    /// <summary>
    /// A hole whose centre is this far from the envelope's axis is OFF it, not on it. A coaxial bore is centred
    /// within a fraction of a millimetre on a part machined on one centreline; holes on a pitch circle are
    /// nowhere near by that.
    /// </summary>
    public const double OffAxisToleranceMm = 0.5;

    /// <summary>
    /// The view set for a resolved model, in drawing order. The isometric pictorial is carried with
    /// <see cref="ProposedView.Required"/> false, and views a part does not need are demoted to optional with
    /// their reason.
    /// </summary>
    public static IReadOnlyList<ProposedView> Solve(ModelGeometryIndex index)
    {
        // No measured envelope, or one with no span, comes back as an empty plan rather than an exception.
        if (index?.Envelope is not { } envelope || envelope.LargestSpan <= 0)
        {
            return [];
        }

        // A turned part is tested FIRST, not last: a shaft is thin along its own axis exactly as a plate is, and
        // would otherwise be read as one.
        if (index.Symmetry.RotationalAxis is { Length: > 0 } rotationalAxis)
        {
            // Returning here keeps a shaft out of ThinAxis, which could otherwise read its small
            // diameters as a plate's thickness.
            return TurnedPartViews(index, rotationalAxis);
        }

        if (ThinAxis(envelope) is not { } thin)
        {
            // Not a plate.
            return PrismaticViews(index, envelope);
        }

        return PlateViews(index, envelope, thin);
    }

    /// <summary>
    /// A turned part. The view that lays the axis in the sheet plane is REQUIRED: every diameter and every length
    /// is stated there, while a view along the axis shows one circle and no length at all. A section is added when
    /// the part has holes or internal features, and the view along the axis when holes run along it.
    /// </summary>
    private static IReadOnlyList<ProposedView> TurnedPartViews(ModelGeometryIndex index, string rotationalAxis)
    {
        // The axis arrives as a name, so a turned part whose axis name fails to parse still gets a
        // full drawing.
        if (!GeometryAxis.TryParse(rotationalAxis, out var axis))
        {
            // An axis name that does not parse falls back to the prismatic set rather than resting a turned part
            // on its curved surface.
            return PrismaticViews(index, index.Envelope);
        }

        // Prefers a view with the axis horizontal, then any view with it in the sheet plane, and
        // only then plain front.
        var horizontal = StandardViewAxes.KindWithAxisHorizontal(axis)
            ?? StandardViewAxes.KindWithAxisInPlane(axis) ?? "front";
        var views = new List<ProposedView>
        {
            new(horizontal,
                Required: true,
                $"a turned part reads from one view across its {rotationalAxis} axis; the {horizontal} view lays " +
                $"that axis in the sheet plane, so every diameter and every length is stated there. A view along " +
                $"the axis would show one circle and no length at all"),
        };

        // A lengthwise section is offered when the part HIDES something.
        if (index.Holes.Count > 0 || index.Features.Any(f => f.InsideEnvelope))
        {
            // Any hole at all triggers the section here, unlike the plate case, which needs a
            // blind or stepped one.
            views.Add(new ProposedView("section", Required: true,
                "a bore or internal step needs a section — an outside view states no wall thickness"));
        }

        // The holes whose own axis runs along the part's axis.
        var alongAxis = index.Holes
            .Where(hole => hole.Axis?.DominantAxis == axis)
            .ToList();

        // The view looking along the part's axis, which sees those holes as circles.
        if (StandardViewAxes.KindLookingAlong(axis) is { } alongAxisKind && alongAxis.Count > 0)
        {
            // The reason changes with the holes: if even one of them sits off the centre line, the
            // view is there to locate holes around the axis, not to show a single bore.
            views.Add(new ProposedView(alongAxisKind, Required: true,
                alongAxis.Any(hole => LiesOffTheAxis(hole, index.Envelope, axis))
                    ? $"holes sit off the {rotationalAxis} axis and only the {alongAxisKind} view locates them around it"
                    : $"the bore runs along the {rotationalAxis} axis and only the {alongAxisKind} view shows it as a " +
                    "circle, which is where its diameter is stated"));
        }

        views.Add(new ProposedView("isometric", Required: false,
            "a pictorial view for shop orientation; it carries no dimensions"));

        return views;
    }

    /// <summary>True when the hole's centre lies off the part's centre line on either OTHER axis.</summary>
    private static bool LiesOffTheAxis(IndexedHole hole, ExtentsMm envelope, int axis)
    {
        if (hole.Position is null)
        {
            // A hole with no known position counts as on the axis, so it never switches the reason
            // to the off-axis wording.
            return false;
        }

        // Only the two axes across the part are checked; position along the part's own axis says
        // nothing about being centred. For example, with the axis along 0, a hole 0.6 mm off
        // centre on axis 1 is off it.
        return GeometryAxis.All
            .Where(other => other != axis)
            .Any(other => Math.Abs(hole.Position.Along(other) - envelope.CenterAlong(other)) > OffAxisToleranceMm);
    }

    /// <summary>
    /// A plate. The thin axis gives the face view, paired with one edge view that states the thickness; a section
    /// is added for blind or stepped holes, and the isometric is offered as optional.
    /// </summary>
    private static IReadOnlyList<ProposedView> PlateViews(
        ModelGeometryIndex index, ExtentsMm envelope, int thinAxis)
    {
        var faceView = ViewLookingAlong(thinAxis);
        // A thin axis of 0 gives right as the face view, and that maps to a front edge view.
        var edgeView = EdgeViewFor(faceView);
        var thickness = envelope.Along(thinAxis);

        var views = new List<ProposedView>
        {
            new(faceView, Required: true,
                $"the part is {Format(thickness)} mm thick against {Format(envelope.LargestSpan)} mm across, so the " +
                $"{faceView} face carries the profile and every hole position"),
            new(edgeView, Required: true,
                $"one edge view states the {Format(thickness)} mm thickness; a second would repeat it"),
        };

        // A blind or stepped hole is only fully characterised by a section; a plain through pattern is not.
        if (index.Holes.Any(hole => !hole.IsThrough)
            || index.Holes.Any(hole => hole.CounterboreDiameterMm > 0 || hole.CountersinkDiameterMm > 0))
        {
            views.Add(new ProposedView("section", Required: true,
                "a blind or stepped hole has a depth no outside view shows"));
        }

        // The isometric is a pictorial for shop orientation, not a dimensioned view, so it is never REQUIRED.
        views.Add(new ProposedView("isometric", Required: false,
            "a pictorial view for shop orientation; it carries no dimensions"));

        return views;
    }

    /// <summary>
    /// Anything that is not a plate or a turned part. Three orthographic views and a pictorial.
    /// </summary>
    private static IReadOnlyList<ProposedView> PrismaticViews(ModelGeometryIndex index, ExtentsMm? envelope)
    {
        var views = new List<ProposedView>
        {
            new("front", Required: true, "the primary profile view"),
            new("top", Required: true, "states the depth and the features the front view cannot show"),
            new("right", Required: true, "states the width and the features neither other view shows"),
        };

        // The axes the holes run along.
        var axesWithHoles = index.Holes.Where(hole => hole.Axis is not null)
            .Select(hole => hole.Axis!.DominantAxis).Distinct().ToList();
        // A required view whose normal carries no hole axis repeats what the other views state. When the part has
        // holes, every such view after the first is demoted to optional.
        var redundant = axesWithHoles.Count >= 1
            ? views.Where(view => view.Required
                && StandardViewAxes.For(view.Kind) is { } viewAxis && !axesWithHoles.Contains(viewAxis.NormalAxis))
                .Select(view => view.Kind)
                .Skip(1) // when several are flagged, the first stays required
                .ToList()
            : [];
        if (redundant.Count > 0)
        {
            // Demoted views keep their place in the list, so drawing order is unchanged.
            views = views.Select(view => redundant.Contains(view.Kind)
                ? new ProposedView(view.Kind, false,
                    $"no hole axis points at the {view.Kind} view, so it repeats what the other views already state")
                : view).ToList();
        }

        // A blind hole, or an internal feature no outside view can see, needs a section.
        if (index.Holes.Any(hole => !hole.IsThrough)
            || index.Features.Any(feature => feature.InsideEnvelope))
        {
            views.Add(new ProposedView("section", Required: true,
                "internal geometry that no exterior view shows"));
        }

        views.Add(new ProposedView("isometric", Required: false,
            "a pictorial view for shop orientation; it carries no dimensions"));

        return views;
    }

    /// <summary>
    /// The axis the part is thin along, or null when nothing reads as a plate: every other axis spans more than
    /// zero and at least <see cref="FlatAspectRatio"/> times this one. Zero spans are skipped, so an unmeasured
    /// envelope never reads as a plate.
    /// </summary>
    public static int? ThinAxis(ExtentsMm envelope)
    {
        foreach (var axis in GeometryAxis.All)
        {
            var span = envelope.Along(axis);
            // A zero or negative span is never taken as the thin axis; a zero span among the
            // others fails the test below.
            if (span <= 0)
            {
                continue;
            }

            var others = GeometryAxis.All.Where(a => a != axis).Select(envelope.Along).ToList();
            // Both other spans must be at least 6 times this one. For example, a 5 × 40 × 30 mm
            // block is a plate thin along the 5 mm axis, while 5 × 40 × 29 is not.
            if (others.All(other => other > 0 && other / span >= FlatAspectRatio))
            {
                return axis;
            }
        }

        return null;
    }

    /// <summary>
    /// The named standard view whose sheet NORMAL is the given envelope axis — the natural face view.
    /// </summary>
    private static string ViewLookingAlong(int axis) => axis switch
    {
        2 => "front",
        1 => "top",
        0 => "right",
        _ => "front",
    };

    /// <summary>The orthographic view that shows edge-on the view whose normal is the thin axis.</summary>
    private static string EdgeViewFor(string faceView) => faceView switch
    {
        "front" => "top",
        "top" => "front",
        _ => "front",
    };

    /// <summary>
    /// Invariant culture keeps the decimal point a period whatever the machine locale, so 2.5 stays
    /// "2.5" and never "2,5".
    /// </summary>
    private static string Format(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
