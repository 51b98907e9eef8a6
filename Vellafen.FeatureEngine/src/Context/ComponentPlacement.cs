using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Where each component sits in the assembly that contains it, and its
/// bounding box.
///
/// <para>The component transform is reported in a form a reader lands
/// correctly without decoding a matrix: a translation, the scale when it is
/// not 1, and for a rotated pose Euler angles in degrees about the assembly
/// axes plus each component axis as a unit vector. The box is the corner pair
/// SolidWorks reports for the component.</para>
///
/// <para>SolidWorks works in meters; the translation and box are converted to
/// millimetres (<see cref="UnitConvert.MetersToMm"/>) and rounded to four
/// places. Only the pose decomposition is angular/dimensionless.</para>
/// </summary>
public static class ComponentPlacement
{
    /// <summary>The pose normalized for a reader, or <see langword="null"/> when
    /// the matrix is missing or too short. An unrotated pose carries only its
    /// translation, the rotation flag and, when not 1, the scale.</summary>
    public static Dictionary<string, object?>? CompactTransform(double[]? matrix)
    {
        var translation = TranslationMm(matrix);
        if (translation is null) return null;

        var placement = new Dictionary<string, object?> { [TranslationMmKey] = translation };
        // The scale sits past the 12 required elements, so a 12-long matrix reports no scale, and
        // a scale of exactly 1 is omitted.
        if (matrix!.Length > ScaleIndex && matrix[ScaleIndex] != 1)
            placement[ScaleKey] = matrix[ScaleIndex];

        var rotationRowMajor = RotationRowMajor(matrix);
        // The rotation is read only after the 12-element check above, so RotationRowMajor's own
        // length check cannot fail here.
        if (rotationRowMajor is null) return placement;
        var euler = EulerXyzDegrees(rotationRowMajor);
        // Rotation is judged on the snapped angles, so drift under 0.001° counts as unrotated and
        // no angles or axes are written.
        var rotated = IsRotated(euler);
        placement[IsRotatedKey] = rotated;
        if (!rotated) return placement;

        placement[EulerAnglesKey] = EulerDictionary(euler);
        placement[ConventionKey] = EulerConvention;
        placement[AxesKey] = AxesUnit(rotationRowMajor);
        return placement;
    }

    /// <summary>A bounding box as {xMin,yMin,zMin,xMax,yMax,zMax} in millimetres,
    /// or <see langword="null"/> when the box is missing or too short.</summary>
    public static Dictionary<string, double>? BoxMm(double[]? box)
        => BoxDictionary(box, meters => Math.Round(UnitConvert.MetersToMm(meters), Decimals));

    /// <summary>Each component axis as a unit vector in the parent assembly&apos;s
    /// space, from the columns of the row-major rotation.
    ///
    /// <para>Reported alongside the Euler angles for a rotation: a unit vector
    /// has exactly one reading, where a bare angle depends on its
    /// convention.</para></summary>
    public static Dictionary<string, double[]> AxesUnit(double[] rotationRowMajor)
        => new()
        {
            ["x"] = MeasurementPrecision.Direction(rotationRowMajor[0], rotationRowMajor[3], rotationRowMajor[6]),
            ["y"] = MeasurementPrecision.Direction(rotationRowMajor[1], rotationRowMajor[4], rotationRowMajor[7]),
            ["z"] = MeasurementPrecision.Direction(rotationRowMajor[2], rotationRowMajor[5], rotationRowMajor[8]),
        };

    /// <summary>Intrinsic XYZ Euler angles in degrees for a row-major rotation,
    /// R = Rz(γ) · Ry(β) · Rx(α).
    ///
    /// <para>Degrees because it is the angular unit a person types an
    /// orientation in, so a value checks against what they see without
    /// converting. At gimbal lock (pitch at ±90°) the Z angle is 0 and the X
    /// angle carries the difference.</para></summary>
    public static double[] EulerXyzDegrees(double[] rotationRowMajor)
    {
        // This is cos β, the length of the first column's X/Y part; near 0 the pose is at gimbal
        // lock and γ cannot be separated from α.
        var pitch = Math.Sqrt((rotationRowMajor[0] * rotationRowMajor[0]) + (rotationRowMajor[3] * rotationRowMajor[3]));
        double roll, beta, gamma;
        if (pitch > 1e-6)
        {
            roll = Math.Atan2(rotationRowMajor[7], rotationRowMajor[8]);
            // With pitch as the cosine, β stays within ±90°, so R[6] = -1 gives β = 90°.
            beta = Math.Atan2(-rotationRowMajor[6], pitch);
            gamma = Math.Atan2(rotationRowMajor[3], rotationRowMajor[0]);
        }
        else
        {
            // At gimbal lock γ is fixed at 0 and α takes the combined turn from the second row.
            roll = Math.Atan2(-rotationRowMajor[5], rotationRowMajor[4]);
            beta = Math.Atan2(-rotationRowMajor[6], pitch);
            gamma = 0;
        }
        // Snapping removes negative zero and sub-0.001° drift so an identity rotation reads as
        // exactly 0, 0, 0.
        return [SnapDegrees(roll * (180 / Math.PI)), SnapDegrees(beta * (180 / Math.PI)), SnapDegrees(gamma * (180 / Math.PI))];
    }

    /// <summary>Adds <c>transformMm</c> and <c>boundingBoxMm</c> to a
    /// reader&apos;s properties bag, whichever of the two SolidWorks
    /// answers.</summary>
    public static void Populate(IDictionary<string, object?> properties, IComponent2 component)
    {
        foreach (var entry in Row(component))
            properties[entry.Key] = entry.Value;
    }

    /// <summary>The placement row for one component, read from its transform
    /// and box; empty when SolidWorks reports neither pose nor extents.</summary>
    public static Dictionary<string, object?> Row(IComponent2 component)
        => Row(ComponentTransform.TryGetTransformArray(component), TryReadAssemblyBox(component));

    /// <summary>The component&apos;s box in meters, or null when SolidWorks gives
    /// none or the call fails.</summary>
    private static double[]? TryReadAssemblyBox(IComponent2 component)
    {
        // Own hands the returned array to the release scope; a throwing call and a non-array
        // result both come back as null.
        try { return ComReleaseScope.Own(component.GetBox(false, false)) as double[]; }
        catch { return null; }
    }

    /// <summary>
    /// The pose and extents each in the shape <see cref="CompactTransform"/> and
    /// <see cref="BoxMm"/> return. Either half is absent when SolidWorks
    /// declines to answer, and an empty result means the component had
    /// neither — the caller skips writing the row.
    /// </summary>
    public static Dictionary<string, object?> Row(double[]? transformArrayData, double[]? boxMeters)
    {
        var row = new Dictionary<string, object?>();
        // Each half is added only when it parsed, so a component with neither produces an empty
        // row that callers skip.
        if (CompactTransform(transformArrayData) is { } transform) row[CompactTransformKey] = transform;
        if (BoxMm(boxMeters) is { } box) row[BoxMmKey] = box;
        return row;
    }

    // Where the pose and extents of a row live
    public const string CompactTransformKey = "transformMm";
    public const string TranslationMmKey = "translationMm";
    public const string ScaleKey = "scale";
    public const string EulerAnglesKey = "eulerAnglesDeg";
    public const string IsRotatedKey = "isRotated";
    public const string AxesKey = "axesUnit";
    public const string ConventionKey = "eulerConvention";
    private const string EulerConvention = "degrees about the ASSEMBLY X, Y then Z axes; axesUnit gives the component's own X/Y/Z as unit vectors in assembly space, which needs no decoding";
    public const string BoxMmKey = "boundingBoxMm";

    public const string RowKey = "placement";
    public const string RowsKey = "placements";

    public const string InstanceNameKey = "name";

    // Fixed precision of every millimetre value this module reports.
    public const int Decimals = 4;
    // SolidWorks transform array: the 3x3 rotation at elements 0..8, the
    // translation at 9..11 (meters), and the uniform scale at 12.
    private const int TranslationOffset = 9;
    /// <summary>
    /// Translation needs elements 9..11, hence at least 12; the rotation needs only 9.
    /// </summary>
    private const int MinMatrixLength = 12;
    private const int RotationLength = 9;
    private const int ScaleIndex = 12;
    private const int BoxLength = 6;

    private static double[]? TranslationMm(double[]? matrix)
    {
        if (matrix is null || matrix.Length < MinMatrixLength) return null;
        return [
            Math.Round(UnitConvert.MetersToMm(matrix[TranslationOffset + 0]), Decimals),
            Math.Round(UnitConvert.MetersToMm(matrix[TranslationOffset + 1]), Decimals),
            Math.Round(UnitConvert.MetersToMm(matrix[TranslationOffset + 2]), Decimals),
        ];
    }

    private static double[]? RotationRowMajor(double[] matrix)
    {
        if (matrix.Length < RotationLength) return null;
        // The transform array stores the rotation column by column; transposing gives row-major R
        // so that R[0], R[3], R[6] is the component X axis.
        return [
            matrix[0], matrix[3], matrix[6],
            matrix[1], matrix[4], matrix[7],
            matrix[2], matrix[5], matrix[8],
        ];
    }

    private static Dictionary<string, double> EulerDictionary(double[] euler) => new()
    {
        ["x"] = euler[0],
        ["y"] = euler[1],
        ["z"] = euler[2],
    };

    /// <summary>
    /// Exact comparison is sound only because the angles were already snapped to 0.
    /// </summary>
    private static bool IsRotated(double[] euler) => euler[0] != 0 || euler[1] != 0 || euler[2] != 0;

    private static Dictionary<string, double>? BoxDictionary(double[]? box, Func<double, double> convert)
    {
        // Elements 0..2 are the minimum corner and 3..5 the maximum, both converted with the same
        // function.
        if (box is null || box.Length < BoxLength) return null;
        return new Dictionary<string, double>
        {
            ["xMin"] = convert(box[0]), ["yMin"] = convert(box[1]), ["zMin"] = convert(box[2]),
            ["xMax"] = convert(box[3]), ["yMax"] = convert(box[4]), ["zMax"] = convert(box[5]),
        };
    }

    /// <summary>Rounds to three places and collapses negative zero and drift
    /// below 0.001° to <c>0</c>.</summary>
    private static double SnapDegrees(double degrees)
    {
        var rounded = Math.Round(degrees, 3);
        // Values rounding to ±0.000 collapse to 0, so 0.0004° and -0.0 both report as 0.
        return Math.Abs(rounded) < 0.001 ? 0 : rounded;
    }
}
