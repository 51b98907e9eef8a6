using System.Globalization;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Model;

/// <summary>
/// One face the part locates against, and why the rule that chose it chose it.
/// </summary>
/// <param name="Label"><c>"A"</c>, <c>"B"</c> or <c>"C"</c>.</param>
/// <param name="NormalAxis">The axis perpendicular to the face.</param>
/// <param name="AtMinimum">Whether the face sits at the minimum end of that axis.</param>
/// <param name="Reason">Why this face and not any other, as filled in by <see cref="DatumSchemeSolver"/>.</param>
public sealed record DatumFeature(string Label, int NormalAxis, bool AtMinimum, string Reason);

/// <summary>
/// The ordered ABC frame a part is dimensioned from, with the reason it was chosen.
/// </summary>
/// <remarks>
/// The primary datum is the face the part seats on; the secondary and tertiary datums
/// are the faces that stop it from rotating and sliding.
///
/// <para>
/// With no specification there is no face <i>written down</i> as primary, so the
/// solver answers with the axis the part turns about when it is turned, otherwise the
/// axis most of its holes run along, and otherwise the largest face of the part.
/// </para>
/// </remarks>
public sealed record DatumScheme(DatumFeature Primary, DatumFeature Secondary, DatumFeature Tertiary, string Reason)
{
    /// <summary>The three faces in reading order, the order their rows are written in a frame.</summary>
    public IReadOnlyList<DatumFeature> Ordered => new DatumFeature[] { Primary, Secondary, Tertiary };
}

/// <summary>
/// Measures the part rather than following a specification: derives the datum faces a
/// part is located from out of its geometry index, with a recorded reason.
/// </summary>
/// <remarks>
/// The solver picks an axis rather than a position on it: the face is perpendicular to
/// the axis, so picking the axis fixes the face and leaves nothing to round. Which face
/// is chosen is decided by rotation, holes and area — never by a tolerance.
/// </remarks>
public static class DatumSchemeSolver
{
    /// <summary>Label of the primary datum (three points of contact), the row a frame reads first.</summary>
    public const string PrimaryLabel = "A";

    /// <summary>Label of the secondary datum (two points of contact).</summary>
    public const string SecondaryLabel = "B";

    /// <summary>Label of the tertiary datum (one point of contact), the last degree of freedom's own face.</summary>
    public const string TertiaryLabel = "C";

    /// <summary>The number of datum features a scheme tags.</summary>
    public const int MaxTaggedFeatures = 3;

    /// <summary>
    /// The frame this part would be datumed against, or <see langword="null"/> when the
    /// index has no envelope or the envelope has no extent.
    /// </summary>
    public static DatumScheme Solve(ModelGeometryIndex index)
    {
        // A null index and an index with no envelope both end in the same null result.
        ExtentsMm envelope = index?.Envelope ?? null!;

        // A zero or negative largest span means the envelope has no extent, so there are no faces
        // to measure.
        if (envelope is null || envelope.LargestSpan <= 0)
        {
            return null!;
        }

        // First the face everything else is measured from.
        (int primaryAxis, string primaryReason) = PrimaryChoice(index!, envelope);

        // Then the two faces it is pressed against: perpendicular to the first, so the
        // pair cannot double up, and the bigger of them is the one the part seats on.
        List<int> perpendicular = [.. GeometryAxis.All.Where(axis => axis != primaryAxis)];

        // This guards against an axis set with fewer than three entries. Otherwise Single below
        // would throw.
        if (perpendicular.Count < 2)
        {
            return null!;
        }

        // Ties in face area go to the lower axis index, so the same envelope always yields the
        // same secondary and tertiary. A cube gives the secondary to the lowest remaining axis.
        int secondaryAxis = perpendicular
            .OrderByDescending(axis => FaceArea(envelope, axis))
            .ThenBy(axis => axis)
            .First();

        // After the secondary is removed, exactly one perpendicular axis remains for the tertiary.
        int tertiaryAxis = perpendicular.Single(axis => axis != secondaryAxis);

        // All three datums sit at the minimum end of their axis, so the frame's origin is the
        // envelope's minimum corner.
        var primary = new DatumFeature(PrimaryLabel, primaryAxis, AtMinimum: true, primaryReason);

        DatumFeature secondary = new(SecondaryLabel, secondaryAxis, AtMinimum: true,
            $"the {GeometryAxis.PlaneNormalTo(secondaryAxis)} face is the largest face perpendicular to " +
            $"{PrimaryLabel} at {FaceSize(envelope, secondaryAxis)} of the envelope, so it orients the part " +
            "against two points of contact");

        DatumFeature tertiary = new(TertiaryLabel, tertiaryAxis, AtMinimum: true,
            $"the {GeometryAxis.PlaneNormalTo(tertiaryAxis)} face at {FaceSize(envelope, tertiaryAxis)} of the " +
            $"envelope is perpendicular to both {PrimaryLabel} and {SecondaryLabel} and locks the last degree " +
            "of freedom");

        return new DatumScheme(
            primary,
            secondary,
            tertiary,
            "ABC frame measured from the part: every located feature is dimensioned from these faces rather " +
            "than from another feature, so tolerance does not accumulate down a chain");
    }

    /// <remarks>
    /// Drafting practice: a part that is symmetrical about an axis is datumed on that
    /// axis; otherwise the axis most holes run along, and otherwise the largest face.
    /// </remarks>
    private static (int Axis, string Reason) PrimaryChoice(ModelGeometryIndex index, ExtentsMm envelope)
    {
        string? revolved = index.Symmetry.RotationalAxis;

        // An empty or unparseable rotational axis falls through to the hole rule rather than
        // failing.
        if (revolved is not null && revolved.Length > 0 && GeometryAxis.TryParse(revolved, out int revolvedAxis))
        {
            return (revolvedAxis,
                $"the part is turned about {GeometryAxis.Name(revolvedAxis)}, so its " +
                $"{GeometryAxis.PlaneNormalTo(revolvedAxis)} end face seats it and establishes three points of " +
                "contact");
        }

        // Holes without an axis are ignored. The axis with the most holes wins, and a tie goes to
        // the lower axis index. With three holes along one axis and three along another, the lower
        // index is chosen.
        IGrouping<int, IndexedHole>? dominant = index.Holes
            .Where(hole => hole.Axis is not null)
            .GroupBy(hole => hole.Axis!.DominantAxis)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key)
            .FirstOrDefault();

        if (dominant is not null)
        {
            // This count is the winning group's size, and it is the same count the ordering above
            // used.
            int holeCount = dominant.Count();

            return (dominant.Key,
                $"{holeCount} hole(s) run along {GeometryAxis.Name(dominant.Key)}, so " +
                $"the {GeometryAxis.PlaneNormalTo(dominant.Key)} face they break through seats the part and " +
                "establishes three points of contact");
        }

        // With no rotation and no holes, the primary is the face with the largest envelope area,
        // and ties go to the lowest axis. A 100 × 50 × 20 mm block gives the face spanning 100 ×
        // 50.
        int largest = GeometryAxis.All.OrderByDescending(axis => FaceArea(envelope, axis)).ThenBy(axis => axis).First();

        return (largest,
            $"the {GeometryAxis.PlaneNormalTo(largest)} face is the largest face of the part at " +
            $"{FaceSize(envelope, largest)} of the envelope, so it seats the part and establishes three points " +
            "of contact");
    }

    /// <summary>The two in-plane sides of a face, in the mm a drawing is read in.</summary>
    private static string FaceSize(ExtentsMm envelope, int normalAxis)
    {
        // The sides are listed in the order of the axis set with the normal left out. The face
        // normal to the first axis reads as its second side × its third side.
        List<string> sides = InPlaneAxes(normalAxis).Select(axis => Format(envelope.Along(axis))).ToList();

        return $"{sides[0]} × {sides[1]} mm";
    }

    /// <summary>
    /// The area is the product of the two in-plane spans. This is the envelope's face, not the area
    /// of a measured face on the part.
    /// </summary>
    private static double FaceArea(ExtentsMm envelope, int normalAxis) =>
        InPlaneAxes(normalAxis).Aggregate(1d, (area, axis) => area * envelope.Along(axis));

    /// <summary>The two axes a face spans, which is every axis the face is not perpendicular to.</summary>
    private static IEnumerable<int> InPlaneAxes(int normalAxis) => GeometryAxis.All.Where(axis => axis != normalAxis);

    /// <summary>
    /// The invariant culture keeps the decimal point as "." on every locale. "0.##" drops trailing
    /// zeros, so 12.50 prints as 12.5 and 40.0 as 40.
    /// </summary>
    private static string Format(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}

/// <summary>Where a detail circle sits on its parent view.</summary>
/// <param name="CenterOffsetModelMetres">
/// From the centre of the part's envelope to the circle's centre, along the parent
/// view's horizontal and vertical axes, in model metres.
/// </param>
/// <param name="RadiusModelMetres">The circle's radius in model metres.</param>
public sealed record DetailCirclePlacement(double[] CenterOffsetModelMetres, double RadiusModelMetres);

/// <summary>
/// The geometry a derived view is placed against: a detail circle's position and size,
/// and the fold an auxiliary view reads.
/// </summary>
/// <remarks>
/// Unit conversion and axis mapping only, with no tolerance and no grouping.
/// </remarks>
public static class DerivedViewPlacer
{
    private const double MillimetresPerMetre = 1000d;

    /// <summary>
    /// Where a detail circle lies inside its parent view, in that view's own axes, or
    /// <see langword="null"/> when there is no envelope or the parent view has no axis frame.
    /// </summary>
    public static DetailCirclePlacement? PlaceDetail(PointMm centerMm, double radiusMm, ExtentsMm envelope, string parentViewKind)
        => PlaceDetail(centerMm, radiusMm, envelope, StandardViewAxes.For(parentViewKind));

    public static DetailCirclePlacement? PlaceDetail(PointMm centerMm, double radiusMm, ExtentsMm envelope, ViewAxisFrame frame)
    {
        if (envelope is null || frame is null)
        {
            return null;
        }

        // The sign flips the model axis to match the direction the view draws it in. The offset is
        // taken from the envelope's centre, not its minimum corner.
        double horizontal = frame.HorizontalSign * (centerMm.Along(frame.HorizontalAxis) - envelope.CenterAlong(frame.HorizontalAxis));
        double vertical = frame.VerticalSign * (centerMm.Along(frame.VerticalAxis) - envelope.CenterAlong(frame.VerticalAxis));

        // Millimetres are divided by 1000 for model metres. A 25 mm offset becomes 0.025, and a
        // radius of 5 mm becomes 0.005.
        return new DetailCirclePlacement(
            [horizontal / MillimetresPerMetre, vertical / MillimetresPerMetre],
            radiusMm / MillimetresPerMetre);
    }

    /// <summary>
    /// The angle, in degrees, to apply to an auxiliary view before inserting it, read
    /// from the inclined face's normal; or <see langword="null"/> when there is no target
    /// or axis frame, or the face is seen face-on in the parent view.
    /// </summary>
    public static double? FoldAngleDegrees(AuxiliaryViewTarget target, string parentViewKind)
        => FoldAngleDegrees(target, StandardViewAxes.For(parentViewKind));

    public static double? FoldAngleDegrees(AuxiliaryViewTarget target, ViewAxisFrame frame)
    {
        if (target is null || frame is null)
        {
            return null;
        }

        double horizontal = frame.HorizontalSign * target.FaceNormal.Along(frame.HorizontalAxis);
        double vertical = frame.VerticalSign * target.FaceNormal.Along(frame.VerticalAxis);

        // A face whose normal points straight out of this view is seen face-on and has
        // no fold to apply.
        if (horizontal == 0 && vertical == 0)
        {
            return null;
        }

        // Atan2(horizontal, -vertical) measures the angle from straight down in the view, positive
        // towards the view's horizontal axis. A normal of (1, 0) gives 90 degrees, (0, -1) gives
        // 0, and (0, 1) gives 180.
        return System.Math.Atan2(horizontal, -vertical) * 180d / System.Math.PI;
    }
}
