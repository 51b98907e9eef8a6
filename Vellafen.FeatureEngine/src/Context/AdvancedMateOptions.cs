using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Everything a SolidWorks mate needs from the caller that is not the two
/// selected entities.
/// </summary>
/// <remarks>
/// The fields are the full option surface, not the subset that applies to
/// a given mate type; options that do not apply are ignored.
/// </remarks>
public readonly record struct AdvancedMateOptions(
    // Alignment and flip
    swMateAlign_e Alignment,
    bool FlipDimension,
    // Lock rotation / Reverse
    bool LockRotation,
    bool Reverse,
    // Distance mate distance (m)
    double DistanceM,
    // Percent mate percent
    double Percent,
    // Angle mate angle and its limits, in radians
    double AngleRad,
    double AngleUpperRad,
    double AngleLowerRad,
    bool AngleIsLimited,
    // Width / Slot constraint
    swMateWidthOptions_e WidthConstraint,
    swSlotMateConstraintOptions_e SlotConstraint,
    // Gear ratio as numerator:denominator
    double RatioNumerator,
    double RatioDenominator,
    // Rack-and-pinion distance type and its value (m)
    swRackPinionMateDistanceOptions_e RackPinionDistanceType,
    double RackPinionDistanceM,
    // Screw distance type and its value
    swScrewMateDistanceOptions_e ScrewDistanceType,
    double ScrewDistanceValue
);
