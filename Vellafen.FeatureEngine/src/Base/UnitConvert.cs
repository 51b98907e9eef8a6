/*
 * Converts units with a single multiply or divide, mostly between metres and millimetres, plus
 * inch, centimetre and angle conversions. MillimetreText turns metres into short invariant-culture
 * millimetre text.
 */
using System;
using System.Globalization;

namespace Vellafen.FeatureEngine.Base;

public static class UnitConvert
{
    public const double MmPerInch = 25.4;

    /// <summary>
    /// Shows at most one decimal place and drops a trailing zero: 12.34 mm prints as "12.3", and
    /// 5.0 mm prints as "5".
    /// </summary>
    public const string MillimetreFormat = "0.#";

    public static double MmToMeters(double mm)
        => mm / 1000.0;

    public static double MetersToMicrometres(double m)
        => m * 1_000_000.0;

    public static double MetersToMm(double m)
        => m * 1000.0;

    /// <summary>
    /// Multiplies because the quantity is per unit length; 0.002 per mm is 2 per metre.
    /// </summary>
    public static double PerMmToPerMeter(double perMm)
        => perMm * 1000.0;

    public static double SquareMetersToMm2(double m2)
        => m2 * 1_000_000.0;

    public static double CubicMetersToMm3(double m3)
        => m3 * 1_000_000_000.0;

    /// <summary>
    /// Only the squared length part changes units, so the area factor of one million applies.
    /// </summary>
    public static double KgM2ToKgMm2(double kgM2)
        => SquareMetersToMm2(kgM2);

    public static double InchesToMm(double inches)
        => inches * MmPerInch;

    public static double MmToInches(double mm)
        => mm / MmPerInch;

    public static double CentimetersToMm(double cm)
        => cm * 10.0;

    public static string MillimetreText(double metres)
        => MetersToMm(metres).ToString(MillimetreFormat, CultureInfo.InvariantCulture);

    public static double DegreesToRadians(double deg)
        => deg * Math.PI / 180.0;

    public static double RadiansToDegrees(double rad)
        => rad * 180.0 / Math.PI;
}
