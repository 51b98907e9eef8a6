using Vellafen.FeatureEngine.Base;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Helpers for component transforms: building an <c>IMathTransform</c> from
/// array data, measuring how far a move displaced or turned a component, and
/// mapping points, directions and boxes between frames.
/// </summary>
public static class ComponentTransform
{
    /// <summary>
    /// The position agreement between two readings of a placement, in metres.
    /// </summary>
    public const double PlacementToleranceMeters = 1.0e-6;

    /// <summary>
    /// How far each entry of the rotation block may sit from the identity
    /// matrix before <see cref="RotatesGeometry"/> reports a rotation.
    /// </summary>
    public const double IdentityRotationTolerance = 1.0e-9;

    /// <summary>
    /// The element count of the full transform array the SDK exchanges.
    /// The first twelve elements carry the rotation and the translation;
    /// element 12 carries the scale.
    /// </summary>
    public const int ArrayDataLength = MathTransformArrayData.Length;

    /// <summary>
    /// The length below which the antisymmetric turn vector, and the angle
    /// below which a turn, count as degenerate.
    /// </summary>
    private const double DegenerateTurnVectorLength = 1e-6;

    /// <summary>
    /// Builds an SDK transform in <paramref name="mathUtility"/> from
    /// <paramref name="arrayData"/>, extended to the full length by
    /// <see cref="FullArrayData"/>.
    /// </summary>
    /// <param name="mathUtility">The math utility that creates the transform.</param>
    /// <param name="arrayData">The transform's data, at least 12 elements.</param>
    /// <returns>The <c>IMathTransform</c>, or <c>null</c> when the SDK returns
    /// something else.</returns>
    /// <exception cref="ArgumentException">Thrown when
    /// <paramref name="arrayData"/> is shorter than the 12 elements that carry
    /// the rotation and the translation.</exception>
    public static IMathTransform? CreateTransform(IMathUtility mathUtility, double[] arrayData)
    {
        // FullArrayData runs first, so a short array throws here before the math utility is
        // called; the cast yields null for any result that is not an IMathTransform.
        return mathUtility.CreateTransform(FullArrayData(arrayData)) as IMathTransform;
    }

    /// <summary>
    /// Extends <paramref name="arrayData"/> to the SDK's 16-element transform.
    /// A 16-element block passes through untouched; a 12-element block gets a
    /// unit scale.
    /// </summary>
    public static double[] FullArrayData(double[] arrayData)
    {
        // Fewer than twelve elements cannot hold both the nine rotation entries and the three
        // translation entries, so no padding is attempted.
        if (arrayData.Length < MathTransformArrayData.PlacementLength)
            throw new ArgumentException($"A component transform needs at least {ArrayDataLength - 4} elements to carry " +
                $"rotation and translation; got {arrayData.Length}.", nameof(arrayData));
        // A full-length array is returned as the same instance, not a copy, so a caller that
        // changes the result changes its argument too.
        if (arrayData.Length == ArrayDataLength)
            return arrayData;

        // A 12-element transform names no scale, so it gets a unit one.
        var full = new double[ArrayDataLength];
        // Lengths 12 to 15 are copied as far as they go; anything longer than 16 is cut to the
        // first sixteen elements.
        Array.Copy(arrayData, full, Math.Min(arrayData.Length, ArrayDataLength));
        // Only a block of exactly twelve gets the unit scale; for 13 to 15 elements, element 12
        // keeps whatever the caller supplied.
        if (arrayData.Length <= MathTransformArrayData.PlacementLength)
            full[MathTransformArrayData.ScaleIndex] = 1.0;
        return full;
    }

    /// <summary>
    /// Whether <paramref name="comp"/>'s transform can be read as an array of
    /// at least 12 elements. A missing component counts as readable.
    /// </summary>
    public static bool TransformIsReadable(IComponent2? comp)
    {
        // A missing component is reported as readable, so this only rejects a component that is
        // present and whose transform cannot be read.
        return comp is null || TryGetTransformArray(comp) is not null;
    }

    public static double[]? TryGetTransformArray(IComponent2 comp)
    {
        try
        {
            // Both the transform and its array are registered with the open scope when there is
            // one, and are released when that scope ends.
            var xf = ComReleaseScope.Own(comp.Transform2);
            // The length check matches FullArrayData's minimum, so any array returned here can be
            // passed straight to CreateTransform.
            if (xf is not null && ComReleaseScope.Own(xf.ArrayData) is double[] arr && arr.Length >= MathTransformArrayData.PlacementLength)
                return arr;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// How far a move took a component, split along and across the direction
    /// <paramref name="RequestedMeters"/> asked for, so a caller can judge
    /// whether the asked-for motion happened whatever its direction.
    /// </summary>
    /// <remarks>
    /// Positive <see cref="AlongRequestMeters"/> is progression along what was
    /// asked. With no requested motion, all movement counts as perpendicular.
    /// </remarks>
    public readonly record struct MoveDisplacement(
        double AlongRequestMeters,
        double PerpendicularMeters,
        double RequestedMeters)
    {
    }

    /// <summary>
    /// Compares the translations of two transforms read before and after a move.
    /// </summary>
    public static MoveDisplacement MeasureDisplacement(double[] before, double[] after, Vec3 requestedMeters)
    {
        // With too little data to compare, no movement is reported, but the requested length is
        // kept so a caller still sees that motion was asked for.
        if (before.Length < MathTransformArrayData.PlacementLength || after.Length < MathTransformArrayData.PlacementLength)
            return new MoveDisplacement(0, 0, requestedMeters.Length);
        // Elements 9 to 11 carry the translation, so only position is compared here and any change
        // in rotation is ignored.
        var translation = new Vec3(
            after[9] - before[9],
            after[10] - before[10],
            after[11] - before[11]);
        double requested = requestedMeters.Length;
        // A near-zero request has no direction to project onto, so the whole displacement counts
        // as perpendicular.
        if (requested <= 1e-12)
            return new MoveDisplacement(0, translation.Length, 0);
        Vec3 along = requestedMeters.Normalized();
        // This is signed: a move of 3 mm backwards against a 5 mm request gives along = -0.003 m
        // with no perpendicular part.
        double alongMeters = translation.Dot(along);
        var across = new Vec3(
            translation.X - alongMeters * along.X,
            translation.Y - alongMeters * along.Y,
            translation.Z - alongMeters * along.Z);
        return new MoveDisplacement(alongMeters, across.Length, requested);
    }

    /// <summary>
    /// How far a move's rotation block turned between two transforms.
    /// </summary>
    /// <remarks>
    /// The angle comes from the trace of the relative rotation. Its sense and
    /// its alignment with the requested axis come from the antisymmetric part;
    /// where that vanishes near a half-turn, the axis is read off the
    /// symmetric part instead and the direction is reported as ambiguous.
    /// </remarks>
    public readonly record struct RelativeTurn(
        double AngleRadians,
        double AboutAxisRadians,
        double AxisAlignment,
        bool DirectionIsAmbiguous)
    {
    }

    public static RelativeTurn MeasureTurn(double[] before, double[] after, Vec3 aboutAxis)
    {
        // Each rotation block needs nine entries; a short array is reported as no turn, perfectly
        // aligned with the requested axis.
        if (before.Length < MathTransformArrayData.RotationLength || after.Length < MathTransformArrayData.RotationLength)
            return new RelativeTurn(0, 0, 1, false);

        // One entry of the relative rotation between the two rotation blocks.
        static double Relative(double[] after, double[] before, int row, int column)
        {
            var sum = 0.0;
            for (var k = 0; k < 3; k++)
                sum += after[k * 3 + row] * before[k * 3 + column];
            return sum;
        }

        var trace = 0.0;
        // The element-wise sum of the two blocks' products equals the trace of the relative
        // rotation. A quarter turn gives trace 1, so acos(0) = π/2.
        for (var k = 0; k < MathTransformArrayData.RotationLength; k++)
            trace += after[k] * before[k];
        // The clamp keeps rounding from pushing the cosine past ±1, which would make Acos return
        // NaN for turns near 0 or π.
        var angle = Math.Acos(Math.Clamp((trace - 1.0) / 2.0, -1.0, 1.0));

        // A zero requested axis normalises to whatever Vec3 gives for zero length, and that value
        // feeds into the alignment below.
        var requested = aboutAxis.Normalized();
        var antisymmetric = new Vec3(
            Relative(after, before, 2, 1) - Relative(after, before, 1, 2),
            Relative(after, before, 0, 2) - Relative(after, before, 2, 0),
            Relative(after, before, 1, 0) - Relative(after, before, 0, 1));
        // The antisymmetric vector has length 2·sin(angle), so it vanishes both at no turn and at
        // a half-turn, and only then is the fallback needed.
        if (antisymmetric.Length > DegenerateTurnVectorLength)
        {
            // The antisymmetric part points along the turn's axis, so its
            // direction against the request gives both sense and alignment.
            var alignment = antisymmetric.Normalized().Dot(requested);
            // The sign of the alignment gives the turn's sense about the requested axis; its
            // absolute value shows how closely the two axes agree.
            return new RelativeTurn(angle, angle * Math.Sign(alignment), Math.Abs(alignment), false);
        }

        // No usable antisymmetric part: either no turn at all, or a half-turn
        // whose axis is read off the symmetric part.
        if (angle < DegenerateTurnVectorLength)
            return new RelativeTurn(0, 0, 1, false);
        // At a half-turn, turning +π and turning −π look the same, so the angle is reported as
        // positive and flagged as ambiguous.
        var turnAxis = HalfTurnAxis((row, column) => Relative(after, before, row, column));
        return new RelativeTurn(angle, angle, Math.Abs(turnAxis.Dot(requested)), true);
    }

    /// <summary>
    /// The turn axis of a rotation of about π, read from the relative
    /// rotation's symmetric part with the largest diagonal entry fixing the
    /// leading component. Returns the zero vector when no axis can be read.
    /// </summary>
    private static Vec3 HalfTurnAxis(Func<int, int, double> relative)
    {
        // Starting from the largest diagonal entry keeps the square root furthest from zero, so
        // dividing by it stays well conditioned.
        var axis = 0;
        for (var d = 1; d < 3; d++)
            if (relative(d, d) > relative(axis, axis))
                axis = d;
        // Max(0, …) guards against rounding pushing a diagonal entry just below −1, which would
        // make the square root NaN.
        var root = Math.Sqrt(Math.Max(0.0, (relative(axis, axis) + 1.0) / 2.0));
        if (root < DegenerateTurnVectorLength)
            return new Vec3(0, 0, 0);
        var turnAxis = new double[3];
        for (var d = 0; d < 3; d++)
            turnAxis[d] = d == axis ? root : relative(axis, d) / (2.0 * root);
        return new Vec3(turnAxis[0], turnAxis[1], turnAxis[2]).Normalized();
    }

    /// <summary>
    /// Reduces an angle to (−π, π]: a reduced value of −π is reported as π.
    /// </summary>
    public static double NormalizedTurnRadians(double radians)
    {
        // IEEERemainder returns a value in [−π, π], so only the −π end needs to be moved to π.
        var reduced = Math.IEEERemainder(radians, 2 * Math.PI);
        return reduced <= -Math.PI ? Math.PI : reduced;
    }

    /// <summary>
    /// Transforms a point through <paramref name="xf"/>, metres to metres.
    /// </summary>
    public static Vec3 TransformPointMeters(double[] xf, Vec3 pM)
    {
        var (x, y, z) = MathTransformArrayData.Project(xf, pM.X, pM.Y, pM.Z);
        return new Vec3(x, y, z);
    }

    /// <summary>
    /// Maps a point back through <paramref name="xf"/>, metres to metres: the
    /// translation is removed and the scale divided out before the rotation
    /// block is applied. A missing or short transform leaves the point as is.
    /// </summary>
    public static Vec3 InverseTransformPointMeters(double[] xf, Vec3 pM)
    {
        // The inverse only works this way because the rotation block is orthonormal: transposing
        // it undoes it.
        if (xf is null || xf.Length < MathTransformArrayData.PlacementLength) return pM;
        // Translation sits at [9..12); the scale is divided back out.
        var scale = MathTransformArrayData.ScaleOf(xf);
        var dx = (pM.X - xf[9]) / scale;
        var dy = (pM.Y - xf[10]) / scale;
        var dz = (pM.Z - xf[11]) / scale;
        // Rows are read here where TransformDirection reads columns, which applies the transpose,
        // the inverse of a pure rotation.
        return new Vec3(
            xf[0] * dx + xf[1] * dy + xf[2] * dz,
            xf[3] * dx + xf[4] * dy + xf[5] * dz,
            xf[6] * dx + xf[7] * dy + xf[8] * dz);
    }

    /// <summary>
    /// Maps a direction back through <paramref name="xf"/>'s rotation block:
    /// rotate only, never translate or scale. A missing or short transform
    /// leaves the direction as is.
    /// </summary>
    public static Vec3 InverseTransformDirection(double[] xf, Vec3 d)
    {
        if (xf is null || xf.Length < MathTransformArrayData.RotationLength) return d;
        return new Vec3(
            xf[0] * d.X + xf[1] * d.Y + xf[2] * d.Z,
            xf[3] * d.X + xf[4] * d.Y + xf[5] * d.Z,
            xf[6] * d.X + xf[7] * d.Y + xf[8] * d.Z);
    }

    /// <summary>
    /// Transforms a point given in metres through <paramref name="xf"/> and
    /// returns it in millimetres.
    /// </summary>
    public static Vec3 TransformPoint(double[] xf, Vec3 pM)
    {
        var m = TransformPointMeters(xf, pM);
        return new Vec3(
            UnitConvert.MetersToMm(m.X),
            UnitConvert.MetersToMm(m.Y),
            UnitConvert.MetersToMm(m.Z));
    }

    /// <summary>
    /// Maps a direction through <paramref name="xf"/>'s rotation block: rotate
    /// only, never translate or scale. A missing or short transform leaves the
    /// direction as is.
    /// </summary>
    public static Vec3 TransformDirection(double[] xf, Vec3 d)
    {
        if (xf is null || xf.Length < MathTransformArrayData.RotationLength) return d;
        // This reads the block column-wise, the transpose of InverseTransformDirection, so the two
        // functions undo each other.
        return new Vec3(
            xf[0] * d.X + xf[3] * d.Y + xf[6] * d.Z,
            xf[1] * d.X + xf[4] * d.Y + xf[7] * d.Z,
            xf[2] * d.X + xf[5] * d.Y + xf[8] * d.Z);
    }

    /// <summary>
    /// Transforms a millimetre point through <paramref name="xf"/> and returns
    /// it in millimetres at measurement precision. A point with fewer than
    /// three elements is returned unchanged.
    /// </summary>
    public static double[] PointMm(double[] xf, double[] pointMm)
    {
        if (pointMm.Length < 3) return pointMm;
        var m = TransformPointMeters(xf,
            new Vec3(UnitConvert.MmToMeters(pointMm[0]),
                      UnitConvert.MmToMeters(pointMm[1]),
                      UnitConvert.MmToMeters(pointMm[2])));
        return MeasurementPrecision.LengthMmFromMeters(m.X, m.Y, m.Z);
    }

    /// <summary>Transforms a millimetre point as <see cref="PointMm"/> does, or returns
    /// <c>null</c> when the point is missing or has fewer than three elements.</summary>
    public static double[]? PointMmOrNull(double[] xf, double[] pointMm)
        => pointMm is { Length: >= 3 } ? PointMm(xf, pointMm) : null;

    /// <summary>Maps a unit direction into assembly space by the transform's rotation,
    /// re-normalised; <c>null</c> when the direction is missing or short.</summary>
    public static double[]? DirectionOrNull(double[] xf, double[] unit)
    {
        if (unit is not { Length: >= 3 }) return null;
        // A missing transform still rounds the direction to measurement precision, but without
        // normalising it.
        if (xf is null)
            return MeasurementPrecision.Direction(unit[0], unit[1], unit[2]);
        var v = TransformDirection(xf, new Vec3(unit[0], unit[1], unit[2])).Normalized();
        return MeasurementPrecision.Direction(v.X, v.Y, v.Z);
    }

    /// <summary>
    /// Whether <paramref name="xf"/>'s rotation block differs from the identity
    /// by more than <see cref="IdentityRotationTolerance"/> in any entry.
    /// </summary>
    public static bool RotatesGeometry(double[]? xf)
    {
        if (xf is null || xf.Length < MathTransformArrayData.RotationLength) return false;
        for (var row = 0; row < 3; row++)
        for (var col = 0; col < 3; col++)
        {
            var expected = row == col ? 1.0 : 0.0;
            // Entries are checked one by one, so a turn small enough that every entry stays within
            // 1e-9 of the identity counts as no rotation.
            if (Math.Abs(xf[row * 3 + col] - expected) > IdentityRotationTolerance)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A metre box ([min xyz, max xyz]) carried through the transform: the
    /// transform is affine, so its eight corners bound the box's image.
    /// </summary>
    public static double[]? BoxMetersFromMeters(double[]? xf, double[]? boxMeters)
    {
        // A box needs six values, min xyz then max xyz; anything shorter gives null.
        if (boxMeters is not { Length: >= 6 }) return null;
        double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue;
        double xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue;
        // Bits 0, 1 and 2 of the corner index choose min or max for x, y and z, so the eight
        // values cover all eight corners once each.
        for (var corner = 0; corner < 8; corner++)
        {
            // xf is passed on unchecked; a null transform goes straight to
            // MathTransformArrayData.Project.
            var image = TransformPointMeters(xf!, new Vec3(
                boxMeters[(corner & 1) == 0 ? 0 : 3],
                boxMeters[(corner & 2) == 0 ? 1 : 4],
                boxMeters[(corner & 4) == 0 ? 2 : 5]));
            xMin = Math.Min(xMin, image.X); xMax = Math.Max(xMax, image.X);
            yMin = Math.Min(yMin, image.Y); yMax = Math.Max(yMax, image.Y);
            zMin = Math.Min(zMin, image.Z); zMax = Math.Max(zMax, image.Z);
        }
        return new[] { xMin, yMin, zMin, xMax, yMax, zMax };
    }

    /// <summary>
    /// A metre box carried through the transform, returned in millimetres at
    /// measurement precision.
    /// </summary>
    public static double[]? BoxMmFromMeters(double[]? xf, double[]? boxMeters)
    {
        var boxM = BoxMetersFromMeters(xf, boxMeters);
        if (boxM is not { Length: >= 6 }) return null;
        return new[]
        {
            MeasurementPrecision.LengthMmFromMeters(boxM[0]),
            MeasurementPrecision.LengthMmFromMeters(boxM[1]),
            MeasurementPrecision.LengthMmFromMeters(boxM[2]),
            MeasurementPrecision.LengthMmFromMeters(boxM[3]),
            MeasurementPrecision.LengthMmFromMeters(boxM[4]),
            MeasurementPrecision.LengthMmFromMeters(boxM[5]),
        };
    }


    /// <summary>
    /// The assembly-level PID of the entity corresponding to
    /// <paramref name="partFace"/> in <paramref name="comp"/>, or <c>null</c>
    /// when there is no corresponding entity or no PID.
    /// </summary>
    public static string? TryGetAssemblyPid(IModelDoc2 assemblyDoc, IComponent2 comp, object? partFace)
    {
        var partEntity = TryGetCorrespondingEntity(comp, partFace);
        if (partEntity is null) return null;
        var pid = BodyTopologyHelper.TryGetEntityPid(assemblyDoc, partEntity);
        // An empty PID is treated the same as a missing one.
        if (!string.IsNullOrEmpty(pid))
            return pid;
        return null;
    }

    /// <summary>
    /// The corresponding entity of <paramref name="partEntity"/> inside this
    /// component occurrence, looked up on the component itself; <c>null</c>
    /// when the lookup fails.
    /// </summary>
    public static object? TryGetCorrespondingEntity(IComponent2 comp, object? partEntity)
    {
        // Any COM failure during the lookup is reported as no corresponding entity rather than
        // being thrown.
        try { return comp.GetCorresponding(partEntity); }
        catch { return null; }
    }
}
