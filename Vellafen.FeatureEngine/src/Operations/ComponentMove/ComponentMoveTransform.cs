using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.ComponentMove;

/// <summary>
/// Builds the new transform of a moved component from its current <c>ArrayData</c> (a 3×3 rotation,
/// column-major, at 0..8 and the translation at 9..11). Makes no host call and returns new arrays.
/// </summary>
public static class ComponentMoveTransform
{
    private const int TranslationX = 9;

    public static Vec3 OriginOf(double[] transform) =>
        new(transform[TranslationX], transform[TranslationX + 1], transform[TranslationX + 2]);

    /// <summary>The transform turned by <paramref name="radians"/> about <paramref name="axis"/> through <paramref name="pivot"/> (world axes, right-hand rule).</summary>
    public static double[] Rotated(double[] transform, Vec3 axis, double radians, Vec3 pivot)
    {
        var u = axis.Normalized();
        double c = Math.Cos(radians), s = Math.Sin(radians), t = 1 - c;
        var r = new double[3, 3]
        {
            { t * u.X * u.X + c,       t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y },
            { t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c,       t * u.Y * u.Z - s * u.X },
            { t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c },
        };
        var result = (double[])transform.Clone();
        for (int col = 0; col < 3; col++)
            for (int row = 0; row < 3; row++)
                result[row + 3 * col] = r[row, 0] * transform[3 * col] + r[row, 1] * transform[1 + 3 * col] + r[row, 2] * transform[2 + 3 * col];
        var offset = OriginOf(transform) - pivot;
        result[TranslationX] = pivot.X + r[0, 0] * offset.X + r[0, 1] * offset.Y + r[0, 2] * offset.Z;
        result[TranslationX + 1] = pivot.Y + r[1, 0] * offset.X + r[1, 1] * offset.Y + r[1, 2] * offset.Z;
        result[TranslationX + 2] = pivot.Z + r[2, 0] * offset.X + r[2, 1] * offset.Y + r[2, 2] * offset.Z;
        return result;
    }

    public static double[] Translated(double[] transform, Vec3 delta) => PlacedAt(transform, OriginOf(transform) + delta);

    public static double[] PlacedAt(double[] transform, Vec3 origin)
    {
        var result = (double[])transform.Clone();
        result[TranslationX] = origin.X;
        result[TranslationX + 1] = origin.Y;
        result[TranslationX + 2] = origin.Z;
        return result;
    }
}
