using System.Runtime.InteropServices;

using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.SketchRelation;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Sizes, places and dimensions a finished sketch of holes so that the sketch ends fully defined.
/// </summary>
/// <remarks>
/// <para>
/// Every circle is made equal to the first, and the first carries the diameter dimension.
/// </para>
/// <para>
/// For a ring, the placement is carried by construction lines: one from a common hub to every centre,
/// all equal to the first. The hub is pinned to the datum, the first line's length is the pitch, and
/// the angles between the lines fix where each centre sits about the hub.
/// </para>
/// </remarks>
internal sealed class PlacementSketchDefinition
{
    private static readonly string Coincident = SketchRelationCatalog.ConstraintStringCreating(
        swConstraintType_e.swConstraintType_COINCIDENT);
    private static readonly string EqualSize = SketchRelationCatalog.ConstraintStringCreating(
        swConstraintType_e.swConstraintType_SAMELENGTH);
    /// <summary>Levels the first line, or the hub's horizontal arm when there is one.</summary>
    private static readonly string Horizontal = SketchRelationCatalog.ConstraintStringCreating(
        swConstraintType_e.swConstraintType_HORIZONTAL);
    private static readonly string Collinear = SketchRelationCatalog.ConstraintStringCreating(
        swConstraintType_e.swConstraintType_COLINEAR);
    /// <summary>
    /// Levels the hub with the sketch origin when the datum lies on the horizontal axis — see <see cref="PinHub"/>.
    /// </summary>
    private static readonly string HorizontalPoints = SketchRelationCatalog.ConstraintStringCreating(
        swConstraintType_e.swConstraintType_HORIZPOINTS);
    private static readonly string VerticalPoints = SketchRelationCatalog.ConstraintStringCreating(
        swConstraintType_e.swConstraintType_VERTPOINTS);

    /// <summary>
    /// The fewest holes that make a ring.
    /// </summary>
    private const int SmallestRing = 2;

    /// <summary>Dimension text this far from a circle, in that circle's radii, so the value reads beside it and off the geometry.</summary>
    private const double DiameterTextOffsetInRadii = 1.5;
    /// <summary>Angle text this far from the hub, in units of the pitch.</summary>
    private const double AngleTextRadiusInPitch = 0.6;
    /// <summary>Pitch-text offset from the line midpoint perpendicular to the line, in pitch lengths so the text scales with the geometry.</summary>
    private const double PitchTextOffsetInPitch = 0.2;
    private const double HubTextOffsetInPitch = 1.2;
    /// <summary>An angle below this, in radians, counts as horizontal.</summary>
    private const double HorizontalToleranceRad = 1e-6;
    /// <summary>A datum coordinate within this of zero counts as lying on the axis.</summary>
    private const double AxisTolerance = 1e-9;

    private const string NotDimensioned =
        "The placement sketch's hole diameter and pitch were not dimensioned: ";
    private const string PromptsStayedOn =
        NotDimensioned + "SolidWorks' dimension-entry prompts could not be switched off, so each dimension " +
        "would have opened a dialog.";
    private const string FrameUnreadable =
        NotDimensioned + "the sketch's frame (ISketch.ModelToSketchTransform) could not be read, so no " +
        "dimension text could be placed where it measures the intended angle.";

    private readonly IModelDoc2 _doc;
    private readonly ISketchManager _sketchMgr;
    private readonly SketchDatum.Frame _frame;

    private PlacementSketchDefinition(IModelDoc2 doc, ISketchManager sketchMgr, SketchDatum.Frame frame)
    {
        _doc = doc;
        _sketchMgr = sketchMgr;
        _frame = frame;
    }

    /// <summary>
    /// Defines every circle and dimensions them, then reports — if it reports anything — what is still
    /// free.
    /// </summary>
    /// <remarks>
    /// The holes are assumed circles and read nowhere else. A hole that is not one is the caller's to
    /// refuse.
    /// </remarks>
    /// <param name="doc">The sketch's document; every constraint is applied here.</param>
    /// <param name="sketchMgr">The manager of the active sketch.</param>
    /// <param name="holes">The circles, any order.</param>
    /// <param name="layout">The positions are defined <i>only</i> by this — see <see cref="HoleLayout"/>.</param>
    /// <param name="datum">The datum the ring is wrapped about. Unused for a straight run.</param>
    internal static IReadOnlyList<string> DefineHoles(
        IModelDoc2 doc, ISketchManager sketchMgr, IReadOnlyList<ISketchSegment> holes, HoleLayout layout,
        SketchPointM datum)
    {
        List<string> reasons = new();

        // The one sketch-plane pose, read once and shared by every dimension's text position.
        if (SketchDatum.TryReadFrame(sketchMgr.ActiveSketch) is not { } frame)
        {
            reasons.Add(FrameUnreadable);
        }
        else
        {
            using (var scope = SketchDimensionPrompts.Suppress(SwApplicationContext.Current))
            {
                if (scope is null)
                {
                    reasons.Add(PromptsStayedOn);
                }
                else
                {
                    new PlacementSketchDefinition(doc, sketchMgr, frame).Constrain(holes, layout, datum);
                }
            }
        }

        // Deliberately after the scope closes, and also when nothing was dimensioned, so the report
        // says what is still free.
        if (DimensionWhatIsStillFree(sketchMgr) is { } free)
        {
            reasons.Add(free);
        }

        return reasons;
    }

    /// <summary>
    /// Runs the automatic definition on the active sketch and returns an explanation of what remains
    /// free — or <see langword="null"/> when there is nothing to report.
    /// </summary>
    internal static string? DimensionWhatIsStillFree(ISketchManager sketchMgr)
    {
        SketchAutoConstrainOutcome outcome = SketchAutoConstrain.Apply(
            sketchMgr,
            addRelations: false,
            addDimensions: true);

        bool acceptedRelevant = outcome.Result is AutomaticDefinition.FullyDefined or
            AutomaticDefinition.DefinedByAutomaticRelation or AutomaticDefinition.NoRelevantGeometry;
        if (acceptedRelevant)
        {
            // A definition that settled the sketch is silent when nothing needed restoring or the
            // restore completed; only an incomplete restore is reported.
            if (outcome.Restore?.Complete != false)
            {
                return null;
            }
        }

        return $"The placement sketch is not fully defined. " +
               $"{SketchAutoConstrain.DescribeFailure(outcome, SketchSolveStatus.Read(sketchMgr.ActiveSketch))}";
    }

    /// <summary>
    /// Sizing runs for any layout and any count; only a ring of at least two holes gets placement
    /// lines, so a single hole or a straight run is left to the automatic definition that follows.
    /// </summary>
    private void Constrain(IReadOnlyList<ISketchSegment> holes, HoleLayout layout, SketchPointM datum)
    {
        SizeEveryHoleByTheFirst(holes);

        if (layout == HoleLayout.RingAboutDatum && holes.Count >= SmallestRing)
        {
            ConstrainRing(holes, datum);
        }

        _doc.ClearSelection2(true);
    }

    /// <summary>Every circle equal to the first, and the first circle's diameter dimensioned.</summary>
    private void SizeEveryHoleByTheFirst(IReadOnlyList<ISketchSegment> holes)
    {
        foreach (var hole in holes.Skip(1))
        {
            Relate(EqualSize, holes[0], hole);
        }

        if (CentreOf(holes[0]) is not { } centre || RadiusOf(holes[0]) is not { } radius)
        {
            return;
        }

        // The dimension is placed off the circle rather than on the centre, which SolidWorks'
        // auto-position leaves inside the arc.
        Dimension(
            new SketchPointM(
                centre.XM + DiameterTextOffsetInRadii * radius,
                centre.YM + DiameterTextOffsetInRadii * radius),
            holes[0]);
    }

    /// <summary>
    /// Ties an N-hole ring to the datum:
    /// <br/>1. orders the centres by their angle about the datum and takes the datum-to-first distance as the pitch;
    /// <br/>2. draws a construction line from the datum to every centre, joins their start points into one hub, makes each equal to the first and ends each on its circle's centre;
    /// <br/>3. levels the first line — or, when the first centre is off the horizontal, a horizontal arm of the same length from the hub, dimensioned by its angle to the first line;
    /// <br/>4. makes two lines collinear, or dimensions the angle between every consecutive pair of lines; and
    /// <br/>5. dimensions the first line's length (the pitch) and pins the hub to the datum.
    /// </summary>
    /// <param name="holes">At least two holes.</param>
    /// <param name="datum">The point the ring is wrapped about.</param>
    private void ConstrainRing(IReadOnlyList<ISketchSegment> holes, SketchPointM datum)
    {
        List<(ISketchSegment hole, SketchPointM centre, double theta)> ordered = new(holes.Count);
        foreach (var hole in holes)
        {
            if (CentreOf(hole) is not { } centre)
            {
                return;
            }

            ordered.Add((hole, centre, AngleAbout(datum, centre)));
        }

        // Sorting by bearing makes consecutive entries neighbours about the datum, so each angle
        // dimension spans one gap; ordered[0] is the smallest bearing, the one nearest the +X axis
        // counted anticlockwise.
        ordered.Sort((a, b) => a.theta.CompareTo(b.theta));

        // The pitch is the datum-to-first distance; the first line's length dimension carries it.
        double pitch = datum.DistanceTo(ordered[0].centre);
        List<ISketchSegment> construction = new(ordered.Count);
        ISketchSegment? hubArm = null;
        // Every line is created at exact coordinates.
        using (SketchDbCapture.AtExactCoordinates(SwApplicationContext.Current, _sketchMgr))
        {
            foreach (var (_, centre, _) in ordered)
            {
                construction.Add(ConstructionLine(datum, centre));
            }

            // A first bearing of zero (or within tolerance of it, including one just short of a
            // full turn) lets the first line itself be horizontal; any larger bearing needs the
            // extra arm so the rotation of the whole ring is dimensioned. For example, a first
            // centre at 30° gets an arm along +X and a 30° angle dimension.
            if (ordered[0].theta > HorizontalToleranceRad)
            {
                hubArm = ConstructionLine(datum, new SketchPointM(datum.XM + pitch, datum.YM));
            }
        }

        // The lines meet at a common hub, are equal to the first and end on their circles' centres.
        var hub = StartOf(construction[0])!;
        for (int i = 0; i < construction.Count; i++)
        {
            if (i > 0)
            {
                Relate(Coincident, StartOf(construction[i])!, hub);
                Relate(EqualSize, construction[0], construction[i]);
            }

            // ordered and construction share one index, since the lines were created in the sorted
            // order; this pairs each line with its own circle.
            Relate(Coincident, EndOf(construction[i])!, CentrePointOf(ordered[i].hole)!);
        }

        // Without an arm the first line is levelled; otherwise the arm is, and its angle to the first
        // line is dimensioned.
        if (hubArm is null)
        {
            Relate(Horizontal, construction[0]);
        }
        else
        {
            Relate(Coincident, StartOf(hubArm)!, hub);
            Relate(EqualSize, construction[0], hubArm);
            Relate(Horizontal, hubArm);
            // The text sits at 0.6 pitch from the hub on the bisector of the measured angle, so it
            // lands inside that angle rather than its supplement.
            Dimension(Polar(datum, AngleTextRadiusInPitch * pitch, ordered[0].theta / 2), hubArm, construction[0]);
        }

        // Two holes have a single gap, and an angle between them is left to collinearity; this
        // places two holes diametrically opposite about the hub.
        if (construction.Count == 2)
        {
            // Two holes lie on one line through the hub; more are spaced by the angles between
            // consecutive lines.
            Relate(Collinear, construction[0], construction[1]);
        }
        else
        {
            // N holes get N−1 angle dimensions; the gap from the last back to the first follows
            // from the full turn, and dimensioning it too would over-define the sketch.
            for (int i = 1; i < construction.Count; i++)
            {
                Dimension(
                    Polar(datum, AngleTextRadiusInPitch * pitch, (ordered[i - 1].theta + ordered[i].theta) / 2),
                    construction[i - 1],
                    construction[i]);
            }
        }

        // The pitch, with its text set off the first line's midpoint, perpendicular to the line.
        SketchPointM midpoint = Polar(datum, pitch / 2, ordered[0].theta);
        Dimension(Polar(midpoint, PitchTextOffsetInPitch * pitch, ordered[0].theta + Math.PI / 2), construction[0]);

        PinHub(hub, datum, pitch);
    }

    /// <summary>
    /// When the datum is the sketch origin, makes the hub coincident with it; otherwise, per axis, levels
    /// the hub with the origin when the datum lies on that axis, or dimensions the hub's distance from
    /// the origin along it.
    /// </summary>
    /// <remarks>
    /// The dimensions' text positions are mapped through the sketch's own frame, so they land on the
    /// sketch plane.
    /// </remarks>
    private void PinHub(ISketchPoint hub, SketchPointM datum, double pitch)
    {
        // Each branch selects again because a constraint or dimension consumes whatever is
        // selected when it is applied.
        if (datum.IsOrigin)
        {
            if (SelectWithOrigin(hub))
            {
                _doc.SketchAddConstraints(Coincident);
            }

            return;
        }

        // A datum on the vertical axis (X≈0) shares the origin's X, which a vertical-points
        // relation holds without a dimension; otherwise the X offset is dimensioned with its text
        // at half that offset and above the hub.
        if (Math.Abs(datum.XM) <= AxisTolerance)
        {
            if (SelectWithOrigin(hub))
            {
                _doc.SketchAddConstraints(VerticalPoints);
            }
        }
        else if (SelectWithOrigin(hub))
        {
            Vec3 textAt = SketchDatum.SketchToModel(
                _frame,
                new SketchPointM(datum.XM / 2, datum.YM + HubTextOffsetInPitch * pitch));
            _doc.AddHorizontalDimension2(textAt.X, textAt.Y, textAt.Z);
        }

        // Likewise a datum on the horizontal axis (Y≈0) is levelled with the origin; otherwise the
        // Y offset is dimensioned.
        if (Math.Abs(datum.YM) <= AxisTolerance)
        {
            if (SelectWithOrigin(hub))
            {
                _doc.SketchAddConstraints(HorizontalPoints);
            }
        }
        else if (SelectWithOrigin(hub))
        {
            Vec3 textAt = SketchDatum.SketchToModel(
                _frame,
                new SketchPointM(datum.XM + HubTextOffsetInPitch * pitch, datum.YM / 2));
            _doc.AddVerticalDimension2(textAt.X, textAt.Y, textAt.Z);
        }
    }

    /// <summary>Selects <paramref name="hub"/>, then the sketch origin; false if either is refused.</summary>
    private bool SelectWithOrigin(ISketchPoint hub)
    {
        return SelectAll(new object[] { hub }) && SketchAutoConstrain.SelectOrigin(_doc, true, 0);
    }

    /// <summary>
    /// A construction line from <paramref name="from"/> to <paramref name="to"/>.
    /// </summary>
    private ISketchSegment ConstructionLine(SketchPointM from, SketchPointM to)
    {
        // The Z values are 0 because the line is drawn in sketch coordinates.
        var line = (SketchSegment)_sketchMgr.CreateLine(from.XM, from.YM, 0, to.XM, to.YM, 0);
        ((ISketchSegment)line).ConstructionGeometry = true;
        return line;
    }

    /// <summary>Relates the given entities; a refused relation leaves the others applied, and what stays free is what the report names.</summary>
    private void Relate(string constraint, params object[] entities)
    {
        if (SelectAll(entities))
        {
            _doc.SketchAddConstraints(constraint);
        }
    }

    /// <summary>Dimensions the given entities with the text at <paramref name="textAt"/>.</summary>
    private void Dimension(SketchPointM textAt, params object[] entities)
    {
        if (!SelectAll(entities))
        {
            return;
        }

        // The value is positioned to read beside its dimension instead of where SolidWorks' own
        // auto-position would put it.
        Vec3 at = SketchDatum.SketchToModel(_frame, textAt);
        _doc.AddDimension2(at.X, at.Y, at.Z);
    }

    /// <summary>Selected left to right, in the given order. A dimension takes what is selected at the time.</summary>
    private bool SelectAll(object[] entities)
    {
        _doc.ClearSelection2(true);
        for (int i = 0; i < entities.Length; i++)
        {
            // The first entity replaces the selection and each later one is appended, so the order
            // passed in is the selection order a relation or dimension reads.
            bool selected = entities[i] switch
            {
                ISketchSegment segment => segment.Select4(i > 0, null),
                ISketchPoint point => point.Select4(i > 0, null),
                _ => false
            };
            if (!selected)
            {
                return false;
            }
        }

        // An empty list selects nothing, so it reports false and no constraint is applied to a
        // stale selection.
        return entities.Length > 0;
    }

    /// <summary>
    /// A hole's centre point, or <c>null</c> when the hole is not an arc or its centre cannot be read.
    /// </summary>
    private static ISketchPoint? CentrePointOf(ISketchSegment hole) =>
        Read(() => (hole as ISketchArc)?.GetCenterPoint2() as ISketchPoint);

    /// <summary>
    /// A hole's centre, or <c>null</c> when its centre point cannot be read.
    /// </summary>
    private static SketchPointM? CentreOf(ISketchSegment hole)
    {
        return CentrePointOf(hole) is { } point ? new SketchPointM(point.X, point.Y) : null;
    }

    /// <summary>A hole's radius, or <c>null</c> when it cannot be read.</summary>
    private static double? RadiusOf(ISketchSegment hole) =>
        Read(() => (hole as ISketchArc)?.GetRadius());

    private static ISketchPoint? StartOf(ISketchSegment line) =>
        Read(() => (line as ISketchLine)?.GetStartPoint2() as ISketchPoint);

    private static ISketchPoint? EndOf(ISketchSegment line) =>
        Read(() => (line as ISketchLine)?.GetEndPoint2() as ISketchPoint);

    /// <summary>A read that fails with a COM exception yields the default value.</summary>
    private static T? Read<T>(Func<T?> read)
    {
        try
        {
            return read();
        }
        catch (ExternalException)
        {
            return default;
        }
        catch (InvalidComObjectException)
        {
            return default;
        }
    }

    /// <summary>
    /// Bearing [0, 2π) of <paramref name="point"/> from <paramref name="datum"/> about +Z; a bearing just
    /// short of a full turn counts as zero.
    /// </summary>
    private static double AngleAbout(SketchPointM datum, SketchPointM point)
    {
        double angle = Math.Atan2(point.YM - datum.YM, point.XM - datum.XM);
        // Atan2 gives (−π, π]; adding a full turn maps negative bearings into [0, 2π), e.g. −90°
        // becomes 270°.
        double positive = angle < 0 ? angle + 2 * Math.PI : angle;
        // A bearing within tolerance of 2π is folded to zero so a centre on the +X axis sorts
        // first instead of last.
        return positive > 2 * Math.PI - HorizontalToleranceRad ? 0 : positive;
    }

    /// <summary>A point <paramref name="radius"/> from <paramref name="origin"/> at <paramref name="angle"/> about +Z.</summary>
    private static SketchPointM Polar(SketchPointM origin, double radius, double angle) =>
        new(origin.XM + radius * Math.Cos(angle), origin.YM + radius * Math.Sin(angle));
}
