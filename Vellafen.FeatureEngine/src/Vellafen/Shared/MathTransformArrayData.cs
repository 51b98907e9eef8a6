namespace Vellafen.Shared;

/// <summary>
/// The layout of a transform's array data — a 3×3 rotation, a translation and a scale — and the
/// placement of a point through it.
/// </summary>
public static class MathTransformArrayData
{
    /// <summary>
    /// Layout: 0–8 rotation, 9–11 translation, 12 scale, 13–15 are never read here.
    /// </summary>
    public const int Length = 16;
    public const int RotationLength = 9;
    public const int TranslationIndex = 9;
    public const int PlacementLength = 12;
    public const int ScaleIndex = 12;
    public const double UnitScale = 1d;
    public const double SmallestUsableScale = 1e-09;

    /// <summary>
    /// The transform's scale, or <see cref="UnitScale"/> when the data carries none or one too small
    /// to use.
    /// </summary>
    public static double ScaleOf(double[]? arrayData)
    {
        // A scale at or below 1e-9, including zero or a negative value, falls back to 1 so a
        // degenerate scale cannot collapse points.
        if (arrayData is not null && arrayData.Length > ScaleIndex && arrayData[ScaleIndex] > SmallestUsableScale)
            return arrayData[ScaleIndex];

        return UnitScale;
    }

    /// <summary>
    /// The point placed through the transform: rotated, scaled and translated. Data too short to hold
    /// a placement leaves the point as it is.
    /// </summary>
    public static (double X, double Y, double Z) Project(double[]? arrayData, double x, double y, double z)
    {
        // At least 12 values are needed for rotation and translation; the scale at index 12 is
        // optional.
        if (arrayData is null || arrayData.Length < PlacementLength)
            return (x, y, z);

        var scale = ScaleOf(arrayData);
        // Rotation is read column-wise, with x from elements 0,3,6. For example, identity
        // rotation, scale 2 and translation (1,0,0) place (1,1,1) at (3,2,2).
        return (
            (arrayData[0] * x + arrayData[3] * y + arrayData[6] * z) * scale + arrayData[TranslationIndex],
            (arrayData[1] * x + arrayData[4] * y + arrayData[7] * z) * scale + arrayData[TranslationIndex + 1],
            (arrayData[2] * x + arrayData[5] * y + arrayData[8] * z) * scale + arrayData[TranslationIndex + 2]);
    }
}
