/*
 * The five linear length units: millimeters, centimeters, meters, inches and feet.
 */
namespace Vellafen.FeatureEngine.Base;

public enum LinearUnit
{
    Millimeters,
    Centimeters,
    Meters,
    Inches,
    Feet,
}
