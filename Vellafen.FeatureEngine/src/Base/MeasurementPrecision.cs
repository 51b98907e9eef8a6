using System;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Decimal places the catalog's readback boundaries round to.
/// </summary>
/// <remarks>
/// Lengths, areas and volumes are converted to millimetre units FIRST and rounded once;
/// directions and angles are rounded as given.
/// </remarks>
public static class MeasurementPrecision
{
    /// <summary>
    /// These apply after conversion: 0.0123456 m becomes 12.3456 mm at four places.
    /// </summary>
    public const int LengthDecimals = 4;
    public const int AreaDecimals = 3;
    public const int VolumeDecimals = 3;
    public const int DirectionDecimals = 6;
    public const int AngleDecimals = 4;

    /// <summary>
    /// Rounds a value already IN millimetres.
    /// </summary>
    public static double LengthMm(double mm) => Math.Round(mm, LengthDecimals);

    /// <summary>
    /// A length crossing the boundary: convert to mm FIRST, round once.
    /// </summary>
    public static double LengthMmFromMeters(double meters) => LengthMm(UnitConvert.MetersToMm(meters));

    public static double[] LengthMmFromMeters(double x, double y, double z) =>
        new[] { LengthMmFromMeters(x), LengthMmFromMeters(y), LengthMmFromMeters(z) };

    /// <summary>
    /// An area in mm², rounded in square millimetres.
    /// </summary>
    public static double AreaMm2(double mm2) => Math.Round(mm2, AreaDecimals);

    /// <summary>
    /// The conversion happens before rounding, so precision is in mm² and not m².
    /// </summary>
    public static double AreaMm2FromSquareMeters(double m2) =>
        AreaMm2(UnitConvert.SquareMetersToMm2(m2));

    /// <summary>
    /// A volume in mm³, converted from cubic metres and rounded once.
    /// </summary>
    public static double VolumeMm3FromCubicMeters(double m3) =>
        Math.Round(UnitConvert.CubicMetersToMm3(m3), VolumeDecimals);

    /// <summary>
    /// One component of a direction vector, rounded.
    /// </summary>
    public static double Direction(double component) => Math.Round(component, DirectionDecimals);

    public static double[] Direction(double x, double y, double z) =>
        new[] { Direction(x), Direction(y), Direction(z) };

    /// <summary>
    /// An angle in degrees, rounded.
    /// </summary>
    public static double AngleDeg(double degrees) => Math.Round(degrees, AngleDecimals);

    public static double AngleDegFromRadians(double radians) =>
        AngleDeg(UnitConvert.RadiansToDegrees(radians));
}
