/*
 * Builds a short text suffix describing a just-committed mate for the add_mate response. It
 * fetches the mate's definition, picks a phrase by which mate-data interface the definition
 * implements, and appends an alignment tag. Lengths and angles are converted to millimetres and
 * degrees and rounded. The spec only decides whether limit ranges are shown, and any failure
 * collapses to Unread.
 */
using System;
using System.Globalization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.EditMate;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>
/// Reads a just-created mate's applied settings back out of the committed mate's definition,
/// for the add_mate response. Returns the values for the definition's mate kind followed by its
/// alignment; returns Unread when the definition cannot be obtained or read - the caller's
/// explicit "unread" signal, never a bare omission.
/// </summary>
internal static class AppliedMateSettings
{
    /// <summary>
    /// The leading space lets this concatenate after the mate description exactly like the normal
    /// suffixes do.
    /// </summary>
    public const string Unread = " (its settings could not be read back from the committed mate)";

    /// <summary>
    /// Rounding to six places hides floating-point noise from the unit conversions, so a value like
    /// 9.999999999 prints as 10.
    /// </summary>
    private const int MateReadbackDecimals = 6;

    public static string Describe(IFeature mateFeature, AddMateSpec spec)
    {
        object definition;
        // A null mateFeature yields a null definition through the null-conditional call, which
        // then reports Unread instead of throwing.
        try { definition = mateFeature?.GetDefinition(); }
        catch { return Unread; }
        if (definition is null) return Unread;
        try
        {
            // Both reads share one try, so a throw from either returns Unread rather than
            // half-built text.
            return Values(definition, spec) + Alignment(MateDefinitionValues.AlignmentOf(definition));
        }
        catch
        {
            return Unread;
        }
    }

    /// <summary>
    /// The first matching arm wins. Whether a range is shown follows the spec: a non-null
    /// MaxDistanceMm prints the read-back minimum and maximum, while a null one prints only the
    /// gap.
    /// </summary>
    private static string Values(object definition, AddMateSpec spec) => definition switch
    {
        IDistanceMateFeatureData distance =>
            spec.MaxDistanceMm is null
                ? Text($" ({Mm(distance.Distance)} mm gap)")
                : Text($" ({Mm(distance.Distance)} mm, free between {Mm(distance.MinimumDistance)} and {Mm(distance.MaximumDistance)} mm)"),
        IAngleMateFeatureData angleMate =>
            spec.MaxAngleDeg is null
                ? Text($" ({Deg(angleMate.Angle)}°)")
                : Text($" ({Deg(angleMate.Angle)}°, free between {Deg(angleMate.MinimumAngle)}° and {Deg(angleMate.MaximumAngle)}°)"),
        IHingeMateFeatureData hinge =>
            hinge.AngleSelection ? Text($" (swing limited to {Deg(hinge.MinVal)}°–{Deg(hinge.MaxVal)}°)") : string.Empty,
        IWidthMateFeatureData width => " (" + AddMateInputNormalizer.WidthConstraintName((swMateWidthOptions_e)width.ConstraintType) + ")",
        ISlotMateFeatureData slot => " (" + AddMateInputNormalizer.SlotConstraintName((swSlotMateConstraintOptions_e)slot.Constraint) + ")",
        IGearMateFeatureData gear => Text($" (ratio {gear.GearRatioNumerator:G}:{gear.GearRatioDenominator:G})"),
        ILinearCouplerMateFeatureData coupler => Text($" (ratio {coupler.CouplerRatioNumerator:G}:{coupler.CouplerRatioDenominator:G})"),
        IRackPinionMateFeatureData rackPinion => rackPinion.DiameterType == 0
            ? Text($" (pinion pitch Ø{Mm(rackPinion.DiameterVal)} mm)")
            : Text($" ({Mm(rackPinion.DiameterVal)} mm of travel per turn)"),
        IScrewMateFeatureData screw => screw.RevolutionType == 0
            ? Text($" ({screw.RevolutionVal / UnitConvert.PerMmToPerMeter(1.0):G} turns per mm)")
            : Text($" ({Mm(screw.RevolutionVal)} mm per turn)"),
        _ => string.Empty,
    };

    /// <summary>
    /// Only 0 and 1 produce a tag; null or any other value adds nothing.
    /// </summary>
    private static string Alignment(int? alignment) => alignment switch
    {
        0 => " [aligned]",
        1 => " [anti-aligned]",
        _ => string.Empty,
    };

    /// <summary>
    /// Invariant culture keeps the decimal point a dot whatever the thread culture is.
    /// </summary>
    private static string Text(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// For example, 0.0125 m becomes 12.5 mm.
    /// </summary>
    private static double Mm(double metres) => Math.Round(UnitConvert.MetersToMm(metres), MateReadbackDecimals);

    private static double Deg(double radians) => Math.Round(UnitConvert.RadiansToDegrees(radians), MateReadbackDecimals);
}
