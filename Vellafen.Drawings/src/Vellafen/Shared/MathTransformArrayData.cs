/*
 * Reads a 16-entry transform array: nine rotation entries, translation at 9 to 11 and a scale at
 * 12. Project rotates a point, multiplies by the scale, then adds the translation.
 */
namespace Vellafen.Shared;

/// <summary>Shared math-transform array data interpretation.</summary>
public static class MathTransformArrayData
{
    public const int Length = 16;
    public const int RotationLength = 9;
    public const int TranslationIndex = 9;
    public const int PlacementLength = TranslationIndex + 3;
    public const int ScaleIndex = 12;
    public const double UnitScale = 1.0;
    public const double SmallestUsableScale = 1e-9;

    /// <summary>
    /// Returns 1.0 when the array is null, too short, or its scale is zero, negative or at most
    /// 1e-9.
    /// </summary>
    public static double ScaleOf(double[] arrayData)
    {
        if (arrayData is not null && arrayData.Length > ScaleIndex && arrayData[ScaleIndex] > SmallestUsableScale)
        {
            return arrayData[ScaleIndex];
        }
        return UnitScale;
    }

    public static (double X, double Y, double Z) Project(double[] arrayData, double x, double y, double z)
    {
        // Null or fewer than 12 entries returns the point unchanged. Exactly 12 entries has no
        // scale, so 1.0 is used.
        if (arrayData is not { Length: >= PlacementLength })
        {
            return (x, y, z);
        }

        var scale = ScaleOf(arrayData);
        // The translation is not scaled. Identity rotation, scale 2 and translation (1,0,0) map
        // (1,1,1) to (3,2,2).
        return (
            ((arrayData[0] * x) + (arrayData[3] * y) + (arrayData[6] * z)) * scale + arrayData[TranslationIndex],
            ((arrayData[1] * x) + (arrayData[4] * y) + (arrayData[7] * z)) * scale + arrayData[TranslationIndex + 1],
            ((arrayData[2] * x) + (arrayData[5] * y) + (arrayData[8] * z)) * scale + arrayData[TranslationIndex + 2]);
    }
}
