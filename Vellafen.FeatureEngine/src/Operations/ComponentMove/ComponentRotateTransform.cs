using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.ComponentMove;

/// <summary>
/// Composes a component's current rotation with a commanded rotation, in place, about a pivot
/// — the shared mutator behind <c>rotate_component</c>'s relative mode.
/// </summary>
/// <remarks>
/// <para>
/// This is the rotation counterpart to <see cref="ComponentTransformComposer"/>, and it follows
/// the same two rules: it makes no vendor call, and it returns a NEW transform. The transform a
/// relative move is built on should be re-read from the component immediately before — never
/// cached — because a user can rotate a part with the mouse in the middle of a multi-step
/// conversation.
/// </para>
/// <para>
/// <b>Argument order is a correctness decision, not a detail.</b> A relative rotation is
/// <c>R_cmd · R_current</c> — the command applied AFTER the part is already where it is, about
/// the WORLD axes. <c>R_current · R_cmd</c> rotates about the component's own local axes and
/// gets the wrong answer for any part at a non-identity orientation; it appears to work on
/// parts sitting axis-aligned on the origin, and silently does not otherwise.
/// </para>
/// <para>
/// The angle a rotation MEASURES, <c>acos((trace(beforeᵀ·after) − 1)/2)</c>, does not depend
/// on the transpose convention at all, so the value handed back is derivable from the two
/// readbacks and independently checkable against the user's model.
/// </para>
/// </remarks>
public static class ComponentRotateTransform
{
    /// <summary>
    /// Raw-array layout of <c>IMathTransform.ArrayData</c> — the 3×3 rotation at the start, the
    /// translation in the slots after it — isolated here so the one place that unpacks it
    /// matches <see cref="ComponentTransformComposer"/>'s.
    /// </summary>
    private const int RotationLength = 9, TranslationX = 9;

    /// <summary>
    /// Composes <c>command · current</c>, keeping the component's position fixed.
    /// </summary>
    /// <param name="transformArrayData">The component's CURRENT <c>ArrayData</c>, read immediately before this call.</param>
    /// <param name="anglesRad">
    /// Rotations about the world X, Y, Z axes, radians, applied in <c>XYZ</c> order — which
    /// composes to the <c>Rz · Ry · Rx</c> product about the WORLD axes built by
    /// <see cref="FromEulerXyz"/>.
    /// </param>
    /// <param name="pivotMeters">
    /// The point the rotation turns about, in metres — world coordinates in, world coordinates
    /// out. <c>null</c> pivots about the component's own origin, which is what rotates a part IN
    /// PLACE. It must be given in the same units as the translation in
    /// <paramref name="transformArrayData"/>: this primitive performs no unit conversion.
    /// </param>
    /// <returns>
    /// A new <c>double[12]</c> holding the composed rotation and the position <b>re-derived</b>
    /// under it — the translation is overwritten from <c>R · (t − pivot) + pivot</c>, it is not
    /// the input translation with a new rotation bolted on. The input array is left untouched.
    /// </returns>
    public static double[] Rotated(double[] transformArrayData, Vec3 anglesRad, Vec3? pivotMeters = null)
    {
        // Only elements 0 to 11 are read or written; a longer array keeps its extra elements
        // unchanged in the clone.
        if (transformArrayData.Length < 12)
        {
            throw new System.ArgumentException(
                "A component transform carries a 3x3 rotation at elements 0 to 8 and its translation at 9 to 11, " +
                $"so it needs at least 12 elements; got {transformArrayData.Length}.",
                nameof(transformArrayData));
        }

        // Built once and reused for both the rotation product and the pivot turn, so the two
        // always agree on the same command.
        double[,] command = FromEulerXyz(anglesRad);

        // Column-major layout: element (row, col) sits at `row + 3·col`.
        double[] result = (double[])transformArrayData.Clone();
        // Each result column j is command times column j of current, which is exactly command ·
        // current in column-major storage.
        for (int resultCol = 0; resultCol < 3; resultCol++)
        {
            for (int resultRow = 0; resultRow < 3; resultRow++)
            {
                double sum = 0;
                for (int k = 0; k < 3; k++)
                {
                    // command (a rotation about the WORLD axes) LEFT-applied to current —
                    // `command · current`, not `current · command` (which would rotate about the
                    // component's own local axes).
                    sum += command[resultRow, k] * transformArrayData[k + (3 * resultCol)];
                }

                result[resultRow + (3 * resultCol)] = sum;
            }
        }

        // Read from the untouched input, not from result, so the rotation loop above cannot
        // disturb the position used here.
        Vec3 current = new(transformArrayData[TranslationX], transformArrayData[10], transformArrayData[11]);
        // With no pivot the offset below is zero, so the translation comes back unchanged and the
        // part turns in place.
        Vec3 pivot = pivotMeters ?? current;

        // Turn the position about the pivot: t' = pivot + command · (t − pivot).
        Vec3 offset = new(current.X - pivot.X, current.Y - pivot.Y, current.Z - pivot.Z);
        // Example: pivot at origin, t = (1, 0, 0), 90° about Z gives t' = (0, 1, 0).
        result[TranslationX] = pivot.X + (command[0, 0] * offset.X) + (command[0, 1] * offset.Y) + (command[0, 2] * offset.Z);
        result[10] = pivot.Y + (command[1, 0] * offset.X) + (command[1, 1] * offset.Y) + (command[1, 2] * offset.Z);
        result[11] = pivot.Z + (command[2, 0] * offset.X) + (command[2, 1] * offset.Y) + (command[2, 2] * offset.Z);
        return result;
    }

    /// <summary>
    /// The total angle, in radians, between two component rotations — the single number a
    /// relative rotation result is reported in and guarded on, derivable with no sign-convention
    /// assumption: <c>acos((trace(beforeᵀ · after) − 1) / 2)</c>.
    /// </summary>
    /// <remarks>
    /// The trace of <c>beforeᵀ · after</c> equals the trace of <c>after · beforeᵀ</c>, so the
    /// transpose convention cannot change this value — which is the whole point of reporting it.
    /// The <c>clamp</c> before <c>acos</c> absorbs floating-point drift past ±1; without it a
    /// genuinely zero rotation can come back as a NaN angle.
    /// </remarks>
    public static double RotationAngleRad(double[] before, double[] after)
    {
        // A too-short array reports zero rotation rather than throwing; callers cannot tell that
        // apart from a real zero angle.
        if (before.Length < RotationLength || after.Length < RotationLength)
        {
            return 0;
        }

        // Rᵀ·R's trace is the same under COLUMN-major as row-major (both are sum_i a[k][i]·b[k][i]).
        double trace = 0;
        for (int k = 0; k < 3; k++)
        {
            double sum = 0;
            for (int i = 0; i < 3; i++)
            {
                // Summing element-wise products of the two full 3×3 blocks gives
                // trace(beforeᵀ·after); for identical rotations it is 3 and the angle is acos(1) =
                // 0.
                sum += (after[k + (3 * i)] * before[k + (3 * i)]);
            }

            trace += sum;
        }

        // Example: a 90° turn has trace 1, so (1 − 1)/2 = 0 and acos gives π/2.
        return System.Math.Acos(System.Math.Clamp((trace - 1) / 2, -1, 1));
    }

    /// <summary>
    /// Builds the world-axis rotation <c>Rz · Ry · Rx</c> from angles about X, Y, Z in radians.
    /// </summary>
    private static double[,] FromEulerXyz(Vec3 anglesRad)
    {
        double sinX = System.Math.Sin(anglesRad.X), cosX = System.Math.Cos(anglesRad.X);
        double sinY = System.Math.Sin(anglesRad.Y), cosY = System.Math.Cos(anglesRad.Y);
        double sinZ = System.Math.Sin(anglesRad.Z), cosZ = System.Math.Cos(anglesRad.Z);

        // Row-major 2D array indexed [row, col]; Rotated reads it that way while reading the
        // component array column-major.
        return new double[,]
        {
            { cosZ * cosY, (cosZ * sinY * sinX) - (sinZ * cosX), (cosZ * sinY * cosX) + (sinZ * sinX) },
            { sinZ * cosY, (sinZ * sinY * sinX) + (cosZ * cosX), (sinZ * sinY * cosX) - (cosZ * sinX) },
            { -sinY, cosY * sinX, cosY * cosX },
        };
    }
}
